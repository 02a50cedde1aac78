/*
 * Extension methods on the Workbench application instance find the host's install root from the
 * folder of the assembly that defines its application type. PythonPathForVulcan builds on that
 * root to find bin\exe\python.exe. Other helpers return assembly folders and file version data,
 * and NotepadHelper shows text in a new Notepad window through Win32 calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

namespace Pribevel.PribevelPlugin
{
    public static class WorkbenchHelpers
    {
        /// <summary>
        /// Any exception yields the literal string "ERROR" instead of a path, so callers must not
        /// assume a real folder.
        /// </summary>
        public static string ActiveAppPath(this Maptek.Workbench.Client.IWorkbenchApplicationInstance ActiveApplication)
        {
            try
            {
                var fullpath = DllPathOfType(ActiveApplication.Application.GetType());
                if (fullpath.Contains("Plugins"))
                {
                    // The substring test is case-sensitive and matches "Plugins" anywhere in the
                    // path; those assemblies sit one level deeper, so four folders are climbed.
                    fullpath = Path.GetFullPath(Path.Combine(fullpath, @"..\..\..\..\"));
                }
                else
                {
                    // Climbs three folders, e.g. C:\R\x\y\z becomes C:\R\ with a trailing
                    // separator.
                    fullpath = Path.GetFullPath(Path.Combine(fullpath, @"..\..\..\"));
                }
                return fullpath;
            }
            catch
            {
                return "ERROR";
            }
        }

        public static string PythonPathForVulcan(this Maptek.Workbench.Client.IWorkbenchApplicationInstance ActiveApplication)
        {
            try
            {
                // If ActiveAppPath returned "ERROR", this builds a relative path that normally
                // does not exist, so null results.
                var fullpath = Path.Combine(ActiveAppPath(ActiveApplication), @"bin\exe\python.exe");
                if (File.Exists(fullpath))
                    return fullpath;
            }
            catch { }
            return null;
        }

        public static FileVersionInfo FileVersion(string pathToExe)
        {
            return FileVersionInfo.GetVersionInfo(pathToExe);
        }

        public static string DllPath
        {
            get
            {
                // CodeBase is a file URI whose Path is percent-escaped, so unescaping restores
                // characters such as spaces before the directory is taken.
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }
        }

        public static string DllPathOfType(Type type)
        {
            // Uses the location of the assembly that declares the given type, not this assembly's.
            return Path.GetDirectoryName(Path.GetFullPath(Assembly.GetAssembly(type).Location));
        }

        public static string ActiveAppName (this Maptek.Workbench.Client.IWorkbenchApplicationInstance ActiveApplication)
        {
            return ActiveApplication.Application.Name;
        }

        public static Version ActiveAppVersion(this Maptek.Workbench.Client.IWorkbenchApplicationInstance ActiveApplication)
        {
            return ActiveApplication.Application.Version;
        }


    }

    public static class NotepadHelper
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int SetWindowText(IntPtr hWnd, string text);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        [DllImport("User32.dll", CharSet = CharSet.Unicode)]
        private static extern int SendMessage(IntPtr hWnd, int uMsg, int wParam, string lParam);

        /// <summary>
        /// Starts Notepad and waits until it accepts input, then sets the title and sends the
        /// message to its first Edit child. Nothing happens if the process object is null, and
        /// empty arguments are skipped.
        /// </summary>
        public static void ShowMessage(string message = null, string title = null)
        {
            const uint WM_SETTEXT = 0x000C;
            //start notepad.exe
            var p = Process.Start(new ProcessStartInfo("notepad.exe"));
            //ensure the process is not null.
            if (p != null)
            {
                // let us wait the for input idle...
                p.WaitForInputIdle();

                //now we can set the notepad title text.
                if (!string.IsNullOrEmpty(title))
                    SetWindowText(p.MainWindowHandle, title);

                // finding the handle to the EDIT child is a bit more complicated...
                var child = FindWindowEx(p.MainWindowHandle, IntPtr.Zero, "Edit", null);
                //now we can modify the message => send WM_SETTEXT to the child window
                if (!string.IsNullOrEmpty(message))
                    SendMessage(child, (int)WM_SETTEXT, 0, message);
            }
        }
    }
}
