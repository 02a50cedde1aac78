/*
 * Lets the user open a portal URL through the plugin and downloads files from URLs into the
 * current project directory, or the temp folder when there is none, on background threads. A
 * download first writes to a temp path ending in ".incomplete" and is tracked in two places under
 * that path: FileDownloadProgress for the last percentage and FileDownloadProgressUI for the bound
 * progress rows. The WebClient progress handler updates both while the download runs. When it
 * finishes, the completion handler moves or replaces the file under its final name, then drops the
 * tracking entries. GetSafeSaveName picks free names for temp and final files, so existing files
 * are not clobbered unless the user asked for an overwrite.
 */
using Maptek.Libraries.BindingSupport;
using Maptek.Libraries.WPFSupport;
using Maptek.Workbench.Client;
using Maptek.Workbench.Message;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Input;

namespace Pribevel.PribevelPlugin
{
    public class BrowserViewModel : WorkbenchViewModelBase
    {
        /// <summary>
        /// Set once in the constructor; supplies logging, project and application managers,
        /// settings, dialogs and messages to every method below.
        /// </summary>
        private readonly WelriTec _plugin;

        [AutoNotifyPropertyChange]
        public ICommand HandleUrlBrowse
        {
            get => _handleUrlBrowse;

            set
            {
                // Notifies only when a different command object is assigned; reassigning the same
                // instance raises nothing.
                if (_handleUrlBrowse != value)
                {
                    _handleUrlBrowse = value;
                    this.NotifyPropertyChanged(nameof(HandleUrlBrowse));
                }
            }
        }

        [AutoNotifyPropertyChange]
        public string UrlString
        {
            get => _urlstring;

            set
            {
                // Ordinal comparison, so a change in letter case alone still counts as a change
                // and notifies.
                if (!string.Equals(_urlstring, value, StringComparison.Ordinal))
                {
                    _urlstring = value;
                    this.NotifyPropertyChanged(nameof(UrlString));
                }
            }
        }
        private ICommand _handleUrlBrowse;
        private string _urlstring;
        private string _title;
        /// <summary>
        /// Backing list of progress rows, one per tracked download, matched by the temp file path
        /// stored in each row's FileName.
        /// </summary>
        private BindableCollection<DownloadInfo> _downloadlist;

        [AutoNotifyPropertyChange]
        public string Title
        {
            get => _title;

            set
            {
                if (!string.Equals(_title, value, StringComparison.Ordinal))
                {
                    _title = value;
                    this.NotifyPropertyChanged(nameof(Title));
                }
            }
        }

        [AutoNotifyPropertyChange]
        public BindableCollection<DownloadInfo> FileDownloadProgressUI
        {
            get => _downloadlist;

            set
            {
                if (_downloadlist != value)
                {
                    _downloadlist = value;
                    this.NotifyPropertyChanged(nameof(FileDownloadProgressUI));
                }
            }
        }

        /// <summary>
        /// Re-evaluated when rows are added or removed as well as when the list is replaced, so the
        /// progress area shows while any download is tracked; the constructor assigns the list
        /// before a view can read this.
        /// </summary>
        [AutoNotifyPropertyChangeDependency(nameof(FileDownloadProgressUI), NotifyOnCollectionItemsChange = true)]
        public bool DisplayDownloadProgressUI => FileDownloadProgressUI.Any();

        /// <summary>
        /// One progress row per download. FileName holds the temp path with its ".incomplete"
        /// suffix, not the final name, because the completion handler finds rows by that path.
        /// </summary>
        public class DownloadInfo : AutoNotifyPropertyChangeDependencyBase
        {
            private string _filename = string.Empty;
            /// <summary>
            /// True when the user chose to overwrite at the start; the completion handler then uses
            /// File.Replace instead of moving to a unique name.
            /// </summary>
            public bool AttemptOverwrite { get; set; }

            [AutoNotifyPropertyChange]
            public string FileName
            {
                get => _filename;

                set
                {
                    if (!string.Equals(_filename, value, StringComparison.Ordinal))
                    {
                        _filename = value;
                        NotifyPropertyChanged(nameof(FileName));
                    }
                }
            }

            /// <summary>
            /// -1 means no progress has been reported yet; real values come from
            /// DownloadProgressChangedEventArgs.ProgressPercentage.
            /// </summary>
            private int _progress = -1;

            [AutoNotifyPropertyChange]
            public int Progress
            {
                get => _progress;

                set
                {
                    if (_progress != value)
                    {
                        _progress = value;
                        NotifyPropertyChanged(nameof(Progress));
                    }
                }
            }

            private string _progressText = string.Empty;

            [AutoNotifyPropertyChange]
            public string ProgressText
            {
                get => _progressText;

                set
                {
                    if (!string.Equals(_progressText, value, StringComparison.Ordinal))
                    {
                        _progressText = value;
                        NotifyPropertyChanged(nameof(ProgressText));
                    }
                }
            }
        }

        /// <summary>
        /// Last reported percentage per temp path, -1 until the first report; always accessed under
        /// a lock on the dictionary itself because WebClient events arrive on other threads.
        /// </summary>
        public Dictionary<string, int> FileDownloadProgress { get; set; }

        public BrowserViewModel(WelriTec plugin)
        {
            Title = "Pribevel";
            UrlString = "https://www.portal.example";
            _plugin = plugin;
            // Both tracking collections are created here, before any download can start and write
            // to them.
            FileDownloadProgress = new Dictionary<string, int>();
            FileDownloadProgressUI = new BindableCollection<DownloadInfo>();

            // Handle click event for browse button.
            HandleUrlBrowse = new DelegateCommand(true, () => UserClickedUrl());
        }

        /// <summary>
        /// The window title is copied from Title when the view is built, so later Title changes do
        /// not reach an open window.
        /// </summary>
        protected override IWorkbenchView CreateView(Window parentWindow)
        {
            return new BrowserView(this, parentWindow)
            {
                WindowIcon = new Uri("/WelriTec;component/Resources/Icons/MainIcon.ico", UriKind.RelativeOrAbsolute),
                WindowTitle = Title,
                SnapsToDevicePixels = true
            };
        }

        internal void UserClickedUrl()
        {
            var urlToOpen = UrlString;
            // A blank or whitespace-only URL is ignored rather than passed to the plugin.
            if (string.IsNullOrWhiteSpace(urlToOpen))
                return;

            _plugin.WebExplorerClientCommand(urlToOpen, null);
        }

        /// <summary>
        /// Starts a background thread that derives a file name, chooses a folder, asks about
        /// overwriting when needed, then starts an asynchronous download to a temp ".incomplete"
        /// path; the completion handler finishes the job.
        /// </summary>
        internal void DownloadFromUrlWithTempExtension(string url)
        {
            SafeThread.Start(() =>
            {
                var filename = url;
                if (filename.Contains("?")) 
                    filename = filename.Split('?')[0];
                if (filename.Contains("#"))
                    filename = filename.Split('#')[0];

                filename = Path.GetFileName(filename);

                if (string.IsNullOrEmpty(filename))
                {
                    _plugin.Log.Warning($"Attempted to download from \"{url}\" but target file name was empty.");
                    return;
                }
                
                // For a name such as "a|b.csv" the name is replaced by a random file name followed
                // by ".csv", keeping only the extension.
                if (filename.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    _plugin.Log.Debug($"Target file name \"{filename}\" has illegal characters.");
                    var ext = Path.GetExtension(filename);
                    filename = Path.GetRandomFileName() + ext ;
                } 

                // Default folder; the .evbm branch below may change it to a recent Evolution
                // project folder.
                string path = _plugin.ProjectManager?.CurrentProjectDirectory?.FirstPathElement.Path ?? Path.GetTempPath();

                var forceOverwrite = false;
                // see if its a subsurface block model, if so notify user block model is large and may take a while to download
                // and prompt for confirmation.
                if (Path.GetExtension(filename).ToLowerInvariant() == ".evbm")
                {
                    try
                    {
                        // see if evolution is running, if so check project location of recent evolution project to see if its open.
                        // Else save it to workbench project path

                        var runningApps = _plugin.ApplicationManager?.GetRunningApplicationInstances();
                        // The Evolution project lookup is only tried when Evolution is the active
                        // application or appears among the running instances.
                        if (_plugin.ApplicationManager?.ActiveApplication?.ActiveAppName() == "Maptek.Evolution" ||
                            runningApps != null && runningApps.Any(x => x.ActiveAppName() == "Maptek.Evolution"))
                        {
                            // The setting is split into lines after removing carriage returns and
                            // outer whitespace; an unset value yields one empty line.
                            var recentprojectList = Convert.ToString(_plugin.SettingsManager?.GetSettingValue<string>("Maptek.Evolution.RecentProjects", string.Empty)).Replace("\r", "").Trim().Split(new[] { "\n" }, StringSplitOptions.None);
                            if (recentprojectList?.Length > 0)
                            {
                                // list is in 2 pairs of lines: project\ntimeopened
                                if (recentprojectList.Any(x => x.EndsWith("evpx")))
                                {
                                    var projPathsAndOpenTimes = new List<(string projDir, long openTime)>();
                                    // Lines come in pairs of project file then open time, so i
                                    // steps by 2 and stops before the last line; a trailing
                                    // unpaired line is skipped.
                                    for (var i = 0; i < recentprojectList.Length - 1; i += 2)
                                    {
                                        if (recentprojectList[i].EndsWith("evpx"))
                                        {
                                            // Pairs whose time does not parse as a long, or whose
                                            // project folder no longer exists, are left out.
                                            if (long.TryParse(recentprojectList[i + 1], out var pathOpenTime))
                                            {
                                                var projectDir = Path.GetDirectoryName(recentprojectList[i]);
                                                if (Directory.Exists(projectDir))
                                                    projPathsAndOpenTimes.Add((projectDir, pathOpenTime));
                                            }
                                        }
                                    }
                                    if (projPathsAndOpenTimes.Count > 0)
                                    {
                                        // get project path most recently opened
                                        path = projPathsAndOpenTimes.FirstOrDefault(y => y.openTime == projPathsAndOpenTimes.Max(x => x.openTime)).projDir;
                                        // form subsurface block model name (file extension becomes .evbm)
                                        var subsurfaceName = Path.ChangeExtension(Path.ChangeExtension(filename, null), null) + ".evbm";
                                        var fullPath = Path.Combine(path ?? string.Empty, subsurfaceName);
                                        if (File.Exists(fullPath))
                                        {
                                            // ask to overwrite or save as no
                                            var res = _plugin.YesNoQuestion("Overwrite existing file?", $"When download completes, overwrite existing file (Yes):\n\t{fullPath}\n\nOr save as unique new name (No):\n\t{filename}\n\nNote: You will need to ensure the file is unloaded/unlocked when the download completes to update it.", true);
                                            // Ok switches to the Evolution name and marks the
                                            // overwrite; Help abandons the download; any other
                                            // answer keeps the current name, and the completion
                                            // step later gives it a free name.
                                            if (res == ResponseValue.Ok)
                                            {
                                                filename = subsurfaceName; // UPDATE FILENAME TO BE OVERWRITTEN
                                                forceOverwrite = true;
                                            }
                                            else if (res == ResponseValue.Help)
                                                return;
                                        }

                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure in the Evolution lookup is logged and the download still
                        // proceeds with whatever folder path holds at that point.
                        _plugin.Log.Error(ex, "Error locating Evolution project directory. Saving to Workbench project directory.");
                    }
                }
                else
                {
                    var fullPath = Path.Combine(path ?? string.Empty, filename);
                    if (File.Exists(fullPath))
                    {
                        // ask to overwrite or save as no
                        var res = _plugin.YesNoQuestion("Overwrite existing file?", $"The file already exists. Do you want to try to overwrite the existing file (Yes):\n\t{fullPath}\n\nOr save as unique new name (No):\n\t{GetSafeSaveName(fullPath)}\n\nNote: You will need to ensure the file is unloaded/unlocked when the download completes to update it.", true);

                        // Same mapping as above: Ok marks the overwrite, Help abandons, anything
                        // else continues and saves under a free name later.
                        if (res == ResponseValue.Ok)
                            forceOverwrite = true;
                        else if (res == ResponseValue.Help)
                            return;
                    }
                }

                using (var wc = new WebClient())
                {
                    var fullPath = Path.Combine(path ?? string.Empty, filename);

                    // The temp path gets a number appended if taken: "pit.csv.incomplete" becomes
                    // "pit.csv.incomplete1", and so on.
                    var safeFullPath = GetSafeSaveName(fullPath + ".incomplete", true);

                    // Handlers are attached before the download starts so no early events are
                    // missed.
                    wc.DownloadFileCompleted += WebClient_DownloadFileCompleted;
                    // The entry is registered at -1 before the download starts, so the progress
                    // handler always finds a baseline to compare against.
                    lock (FileDownloadProgress)
                        FileDownloadProgress[safeFullPath] = -1;
                    // Adds the row with no progress and records the overwrite choice, which the
                    // completion handler reads later.
                    AddOrUpdateDownloadProgressList(safeFullPath, null, forceOverwrite);

                    wc.DownloadProgressChanged += WebClient_DownloadProgressChanged;
                    // The temp path is carried as the download's user state so the shared event
                    // handlers can tell which download raised them.
                    wc.DownloadFileAsync(new Uri(url), safeFullPath, safeFullPath);
                    _plugin.Log.Info($"Downloaded file to \"{safeFullPath}\".");
                }
            });
        }

        private void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage % 1 != 0) return;

            // The user state is the temp path passed to DownloadFileAsync.
            var filename = (string)e.UserState;
            // Progress of concurrent downloads arrives on different pool threads.
            lock (FileDownloadProgress)
            {
                // Logs only at multiples of 10 that exceed the stored value: stored 29 and new 30
                // logs once; a repeated 30 does not.
                if (e.ProgressPercentage % 10 == 0 && FileDownloadProgress.ContainsKey(filename) && e.ProgressPercentage > FileDownloadProgress[filename])
                    _plugin.Log.Info($"Download progress: {e.ProgressPercentage}% [{ConvertBtoMB(e.BytesReceived)}mb/{ConvertBtoMB(e.TotalBytesToReceive)}mb] for {Path.GetFileNameWithoutExtension(filename)}.");

                FileDownloadProgress[filename] = e.ProgressPercentage;
            }
            // The UI row is updated outside the lock; only the dictionary is guarded.
            AddOrUpdateDownloadProgressList(filename, e);
        }

        /// <summary>
        /// Updates the row for filename when progress is given and a row exists; otherwise adds a
        /// new row. A null progress always adds, even if a row already exists.
        /// </summary>
        internal void AddOrUpdateDownloadProgressList(string filename, DownloadProgressChangedEventArgs progress, bool? attemptOverwrite = null)
        {
            // Text shows received and total megabytes, for example "1.5mb / 10mb"; it is empty
            // when no progress is given.
            var fileMbPerc = progress != null ? $"{ConvertBtoMB(progress.BytesReceived)}mb / {ConvertBtoMB(progress.TotalBytesToReceive)}mb" : string.Empty;
            if (progress != null && FileDownloadProgressUI.Any(x=>x.FileName == filename))
            {
                var item = FileDownloadProgressUI.First(x => x.FileName == filename);
                // Rows change only when the percentage moves, so repeated events at the same
                // percent leave the text as it was.
                if (item.Progress != progress.ProgressPercentage)
                {
                    item.Progress = progress.ProgressPercentage;
                    item.ProgressText = fileMbPerc;
                }
            }
            else
            {
                if (progress == null)
                {
                    FileDownloadProgressUI.Add(new DownloadInfo { FileName = filename, Progress = -1, ProgressText = fileMbPerc, AttemptOverwrite = attemptOverwrite ?? false });
                }
                else
                {
                    FileDownloadProgressUI.Add(new DownloadInfo { FileName = filename, Progress = progress.ProgressPercentage, ProgressText = fileMbPerc, AttemptOverwrite = attemptOverwrite ?? false });
                }
            }
        }

        /// <summary>
        /// Divides by 1024 twice and rounds to one decimal: 1,572,864 bytes gives 1.5.
        /// </summary>
        private static double ConvertBtoMB(long bytes) => Math.Round(bytes / 1024f / 1024f, 1);

        /// <summary>
        /// Runs on a background thread: moves the finished temp file to its final name, or deletes
        /// it if cancelled or failed, then drops its tracking entry and progress row.
        /// </summary>
        private void WebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Runs the file moves and any dialogs on a separate thread rather than on the
            // WebClient event thread.
            SafeThread.Start(() =>
            {
                //filename should have ".incomplete" extension added by Pribevel plugin if its to be processed after.
                var filename = e.UserState as string ?? string.Empty;
                var fileExt = Path.GetExtension(filename);

                // StartsWith also accepts numbered temp extensions such as ".incomplete1"; files
                // that do not match skip straight to the cleanup below.
                if (!string.IsNullOrEmpty(filename) && File.Exists(filename) && !string.IsNullOrEmpty(fileExt) && fileExt.StartsWith(".incomplete"))
                {
                    // A failed download leaves a partial file, which is discarded like a cancelled one.
                    if (e.Cancelled || e.Error != null)
                    {
                        // The partial file is removed and the log shows the name without its temp
                        // suffix.
                        File.Delete(filename);
                        _plugin.Log.Info((e.Cancelled ? "Download cancelled: " : "Download failed: ") + Path.ChangeExtension(filename, null));
                    }
                    else
                    {
                        // if file exists, see if option to delete orig existing file or save as new name
                        var safeSaveName = GetSafeSaveName(Path.ChangeExtension(filename, null));

                        // see if AttemptOverwrite 
                        var item = FileDownloadProgressUI.FirstOrDefault(x =>x.FileName == filename);
                        if (item != null)
                        {
                            if (item.AttemptOverwrite)
                            {
                                if (File.Exists(filename))
                                {
                                    // For temp "C:\p\pit.csv.incomplete" this gives
                                    // "C:\p\pit.csv", and the backup name becomes
                                    // "C:\p\pit.old.csv", numbered if taken.
                                    var tmpname = Path.ChangeExtension(filename, null); // removes the temp extension
                                    var oldNameWithOldExt = Path.ChangeExtension(tmpname, "old" + Path.GetExtension(tmpname));
                                    var safeOldName = GetSafeSaveName(oldNameWithOldExt);
                                    var attemptOverwrite = true;
                                    // Loops until File.Replace succeeds or the user chooses No;
                                    // any other answer retries the replace.
                                    while (attemptOverwrite)
                                    {
                                        var newFileName = Path.ChangeExtension(filename, null);
                                        try
                                        {
                                            // File.Replace puts the new file at the destination
                                            // and moves the old one to the backup name; it throws
                                            // if the destination is missing or locked.
                                            File.Replace(filename, newFileName, safeOldName);
                                            _plugin.RaiseMessage("File updated", $"File has been updated: \n\t{newFileName}.\n\nA copy of the old version has been kept in: \n\t{safeOldName}", MessageType.Information);
                                            _plugin.Log.Info($"File has been updated: \n\t{newFileName}.\nA copy of the old version has been kept in: \n\t{safeOldName}");

                                            attemptOverwrite = false;
                                        }
                                        catch (Exception x)
                                        {
                                            Console.WriteLine(x);
                                            // Recomputed on each failure, since files in the
                                            // folder may have changed while the dialog was open.
                                            safeSaveName = GetSafeSaveName(Path.ChangeExtension(filename, null));
                                            var res = _plugin.YesNoQuestion("Overwrite failed", $"Could not overwrite existing file:\n\t{newFileName}\n\t(It is probably opened/in use by application)\n\nWould you like to close the file and try again (press Yes once ready) or save as (No):\n\t{safeSaveName}", false);
                                            if (res == ResponseValue.No)
                                            {
                                                attemptOverwrite = false;
                                                File.Move(filename, safeSaveName);
                                                _plugin.RaiseMessage("File saved", $"The file has been saved to: \n\t{safeSaveName}", MessageType.Information);
                                                _plugin.Log.Warning($"Could not overwrite existing file {newFileName} (probably in use by application).\nThe file has been saved to here instead: {safeSaveName}");
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // No overwrite requested: the file is moved to the free name
                                // worked out above.
                                File.Move(filename, safeSaveName);
                                _plugin.Log.Info($"Download complete: {safeSaveName}");
                                _plugin.RaiseMessage("Download complete", $"Download complete: \n\t{safeSaveName}", MessageType.Information);
                            }
                        }
                        else
                        {
                            // Without a progress row there is no overwrite choice, so the file
                            // takes the free name.
                            File.Move(filename, safeSaveName);
                            _plugin.Log.Info($"Download complete: {safeSaveName}");
                            _plugin.RaiseMessage("Download complete", $"Download complete: \n\t{safeSaveName}", MessageType.Information);
                        }
                    }
                }
                // Cleanup runs on every path, including cancelled, failed and unmatched downloads.
                lock (FileDownloadProgress)
                {
                    if (FileDownloadProgress.ContainsKey(filename))
                        FileDownloadProgress.Remove(filename);
                }

                // Loops because a name can have several rows when AddOrUpdateDownloadProgressList
                // added more than one.
                while (FileDownloadProgressUI.Any(x => x.FileName == filename))
                    FileDownloadProgressUI.Remove(FileDownloadProgressUI.Find(x => x.FileName == filename));
            });
        }

        /// <summary>
        /// Returns fullPath unchanged if no file exists there; otherwise tries numbered names until
        /// one is free. The counter rises across attempts and each try is built from the original
        /// name.
        /// </summary>
        private string GetSafeSaveName(string fullPath, bool isForTempPath = false)
        {
            var filename = Path.GetFileNameWithoutExtension(fullPath);
            var ext = Path.GetExtension(fullPath);
            try
            {
                var num = 1;
                var directory = Path.GetDirectoryName(fullPath);
                var safeSaveName = fullPath;
                while (File.Exists(safeSaveName))
                {
                    if (isForTempPath)
                    {
                        // Temp mode appends the number to the whole path: "x.incomplete" becomes
                        // "x.incomplete1", then "x.incomplete2".
                        safeSaveName = string.Format("{0}{1}", fullPath, num++);
                    }
                    else
                    {
                        // Normal mode puts the number in brackets before the extension:
                        // "C:\p\pit.csv" becomes "C:\p\pit(1).csv", then "pit(2).csv".
                        var fileNameWithBrackets = string.Format("{0}({1})", filename, num++);
                        safeSaveName = Path.Combine(directory, fileNameWithBrackets + ext);
                    }
                }

                return safeSaveName;
            }
            catch (Exception)
            {
                // On any exception the result is a random file name with the original extension
                // and no directory part.
                var newName = Path.GetRandomFileName() + ext;

                _plugin.Log.Warning($"Duplicate file detected {fullPath} - renamed to: " + newName);

                return newName;
            }
        }

        /// <summary>
        /// Simpler download: no temp suffix, no progress rows, no overwrite prompt; the file is
        /// written straight to its final path on a background thread.
        /// </summary>
        internal void DownloadFromUrl(string url)
        {
            SafeThread.Start(() =>
            {
                // Query and fragment are stripped first, as for downloads with a temp extension.
                var filename = Path.GetFileName(url.Split('?', '#')[0]);

                if (string.IsNullOrEmpty(filename))
                {
                    _plugin.Log.Warning($"Attempted to download from \"{url}\" but target file name was empty.");
                    return;
                }

                if (filename.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    _plugin.Log.Debug($"Target file name \"{filename}\" has illegal characters.");
                    var ext = Path.GetExtension(filename);
                    filename = Path.GetRandomFileName() + ext ;
                }
                using (var wc = new WebClient())
                {
                    var fullPath = Path.Combine(_plugin.ProjectManager?.CurrentProjectDirectory?.FirstPathElement.Path ?? Path.GetTempPath(), filename);

                    // Blocks this background thread until the download finishes, so the log line
                    // below follows completion.
                    wc.DownloadFile(url, fullPath);
                    _plugin.Log.Info($"Downloaded file to \"{fullPath}\".");
                }
            });
        }
    }
}
