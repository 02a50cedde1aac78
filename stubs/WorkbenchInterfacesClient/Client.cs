// Stand-in for the Maptek Workbench, the host program that loads WelriTec (Maptek.Workbench.Client).
// Only the members WelriTec calls: the plug-in base and the host's managers, reading the plug-in's
// command and menu markup and running its commands, and the WPF view side. Not the real Workbench.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using Maptek.Libraries.BindingSupport;
using Maptek.Libraries.DataManager;

namespace Maptek.Workbench.Client
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ClientPluginAttribute : Attribute
    {
        public ClientPluginAttribute(string name, int version)
        {
        }

        public string Version { get; set; }
        public string PackageName { get; set; }
        public string VersionLabel { get; set; }
    }

    public abstract class WorkbenchPluginBase
    {
        public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();
        public Logger Log { get; } = new Logger();
        public CommandManager CommandManager { get; } = new CommandManager();
        public MenuManager MenuManager { get; } = new MenuManager();
        public ViewManager ViewManager { get; } = new ViewManager();
        public ProjectManager ProjectManager { get; } = new ProjectManager();
        public ApplicationManager ApplicationManager { get; } = new ApplicationManager();
        public SettingsManager SettingsManager { get; } = new SettingsManager();

        public virtual bool InitializeAttributes() => true;

        public virtual bool Initialize() => true;

        public virtual void NotifyAfterInitialization()
        {
        }

        /// <summary>A markup path is relative to the folder of the plug-in's assembly.</summary>
        internal string BesidePlugin(string path) =>
            Path.Combine(Path.GetDirectoryName(new Uri(GetType().Assembly.CodeBase).LocalPath), path);
    }

    public class Logger
    {
        public void Info(string message) => Console.WriteLine($"[Info] {message}");

        public void Warning(string message) => Console.WriteLine($"[Warning] {message}");

        public void Debug(string message) => Console.WriteLine($"[Debug] {message}");

        public void Error(Exception exception, string message) => Console.WriteLine($"[Error] {message}: {exception.Message}");
    }

    public class CommandManager
    {
        /// <summary>Registered commands by name: the plug-in and method each runs, and its title.</summary>
        public Dictionary<string, (WorkbenchPluginBase Plugin, string Method, string Title)> Commands { get; } =
            new Dictionary<string, (WorkbenchPluginBase, string, string)>();

        /// <summary>Registers each &lt;Command Name Method Title/&gt; of the markup file.</summary>
        public bool AddFromMarkup(WorkbenchPluginBase plugin, string path)
        {
            foreach (XElement command in XDocument.Load(plugin.BesidePlugin(path)).Root.Elements("Command"))
            {
                Commands[(string)command.Attribute("Name")] = (plugin, (string)command.Attribute("Method"), (string)command.Attribute("Title"));
            }
            return true;
        }

        /// <summary>Runs the command's method, its optional parameters taking their defaults.</summary>
        public void ExecuteCommand(string name, object parameters = null)
        {
            if (!Commands.TryGetValue(name, out var command))
            {
                throw new KeyNotFoundException($"No command named \"{name}\" is registered.");
            }
            var method = command.Plugin.GetType().GetMethod(command.Method);
            method.Invoke(command.Plugin, method.GetParameters().Select(p => p.DefaultValue).ToArray());
        }
    }

    public class MenuManager
    {
        /// <summary>Each menu item as "Menu > Command title".</summary>
        public List<string> Items { get; } = new List<string>();

        /// <summary>Reads each &lt;Menu Title&gt; and its &lt;Item Command/&gt;; fails on an unregistered command.</summary>
        public bool AddFromMarkup(WorkbenchPluginBase plugin, string path)
        {
            foreach (XElement menu in XDocument.Load(plugin.BesidePlugin(path)).Root.Elements("Menu"))
            {
                foreach (XElement item in menu.Elements("Item"))
                {
                    if (!plugin.CommandManager.Commands.TryGetValue((string)item.Attribute("Command"), out var command))
                    {
                        return false;
                    }
                    Items.Add($"{(string)menu.Attribute("Title")} > {command.Title}");
                }
            }
            return true;
        }
    }

    public class ViewManager
    {
        /// <summary>Shows the view model's view in a window: a dialog when waitToClose, else modeless.</summary>
        public void OpenViewModel(WorkbenchPluginBase plugin, WorkbenchViewModelBase viewModel, bool waitToClose)
        {
            Window owner = Application.Current?.MainWindow;
            var view = (WorkbenchViewBase)viewModel.CreateViewFor(owner);
            viewModel.HostWindow = new Window
            {
                Owner = owner,
                Content = view,
                Title = view.WindowTitle,
                Icon = view.WindowIcon == null ? null : new BitmapImage(view.WindowIcon)
            };
            if (waitToClose)
                viewModel.HostWindow.ShowDialog();
            else
                viewModel.HostWindow.Show();
        }

        public void BringViewModelToFront(WorkbenchViewModelBase viewModel) => viewModel.HostWindow?.Activate();
    }

    public class ProjectManager
    {
        /// <summary>The project folder the host was given; null when no project is open.</summary>
        public Moniker CurrentProjectDirectory { get; set; }
    }

    public interface IWorkbenchApplication
    {
        string Name { get; }
        Version Version { get; }
    }

    public interface IWorkbenchApplicationInstance
    {
        IWorkbenchApplication Application { get; }
    }

    public class ApplicationManager
    {
        public IWorkbenchApplicationInstance ActiveApplication { get; set; }

        public List<IWorkbenchApplicationInstance> RunningApplicationInstances { get; } = new List<IWorkbenchApplicationInstance>();

        public IEnumerable<IWorkbenchApplicationInstance> GetRunningApplicationInstances() => RunningApplicationInstances;
    }

    public class SettingsManager
    {
        public Dictionary<string, object> Settings { get; } = new Dictionary<string, object>();

        public T GetSettingValue<T>(string name, T defaultValue) =>
            Settings.TryGetValue(name, out var value) ? (T)value : defaultValue;
    }

    public interface IWorkbenchView
    {
    }

    public enum DockableLocation
    {
        DockedBottom
    }

    public class WorkbenchViewBase : UserControl, IWorkbenchView
    {
        public Uri WindowIcon { get; set; }
        public string WindowTitle { get; set; }
        public DockableLocation DockableInitialLocation { get; set; }
    }

    public abstract class WorkbenchViewModelBase : AutoNotifyPropertyChangeDependencyBase
    {
        /// <summary>The window ViewManager shows this view model in.</summary>
        internal Window HostWindow;

        protected abstract IWorkbenchView CreateView(Window parentWindow);

        internal IWorkbenchView CreateViewFor(Window parentWindow) => CreateView(parentWindow);
    }
}
