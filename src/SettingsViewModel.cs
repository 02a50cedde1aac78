/*
 * Holds the plugin settings edited in the settings dialog, namely four strings, along with help
 * and close commands and a Cancelled flag. Values enter from an AppSettings object through
 * SetupFromAppSettings when the view model is built. ViewModelAsAppSettings copies the current
 * values into a fresh AppSettings. Both directions use PropertyMerge, so the settings properties
 * here pair with AppSettings by property. CreateView hands this instance to SettingsView, which
 * binds to it.
 */
using Maptek.Libraries.BindingSupport;
using Maptek.Libraries.WPFSupport;
using Maptek.Workbench.Client;
using System;
using System.Windows;
using System.Windows.Input;

namespace Pribevel.PribevelPlugin
{
    internal class SettingsViewModel : WorkbenchViewModelBase
    {
        private WelriTec _plugin;

        [AutoNotifyPropertyChange]
        public WelriTec Plugin
        {
            get => _plugin;

            // The setter is private, so the plugin is fixed once the constructor assigns it.
            private set
            {
                if (_plugin != value)
                {
                    _plugin = value;
                    this.NotifyPropertyChanged(nameof(Plugin));
                }
            }
        }

        private string _workspace;
        private string _dataset;
        private string _dataSeriesType;
        private string _imageryType;

        [AutoNotifyPropertyChange]
        public string Workspace
        {
            get => _workspace;

            set
            {
                // Ordinal comparison, so a change in letter case alone still notifies the view.
                if (!string.Equals(_workspace, value, StringComparison.Ordinal))
                {
                    _workspace = value;
                    this.NotifyPropertyChanged(nameof(Workspace));
                }
            }
        }

        [AutoNotifyPropertyChange]
        public string Dataset
        {
            get => _dataset;

            set
            {
                if (!string.Equals(_dataset, value, StringComparison.Ordinal))
                {
                    _dataset = value;
                    this.NotifyPropertyChanged(nameof(Dataset));
                }
            }
        }

        [AutoNotifyPropertyChange]
        public string DataSeriesType
        {
            get => _dataSeriesType;

            set
            {
                if (!string.Equals(_dataSeriesType, value, StringComparison.Ordinal))
                {
                    _dataSeriesType = value;
                    this.NotifyPropertyChanged(nameof(DataSeriesType));
                }
            }
        }

        [AutoNotifyPropertyChange]
        public string ImageryType
        {
            get => _imageryType;

            set
            {
                if (!string.Equals(_imageryType, value, StringComparison.Ordinal))
                {
                    _imageryType = value;
                    this.NotifyPropertyChanged(nameof(ImageryType));
                }
            }
        }

        private ICommand _helpbutton;

        [AutoNotifyPropertyChange]
        public ICommand HelpButton
        {
            get => _helpbutton;

            set
            {
                if (_helpbutton != value)
                {
                    _helpbutton = value;
                    this.NotifyPropertyChanged(nameof(HelpButton));
                }
            }
        }

        private ICommand _closecommand;

        [AutoNotifyPropertyChange]
        public ICommand CloseCommand
        {
            get => _closecommand;

            set
            {
                if (_closecommand != value)
                {
                    _closecommand = value;
                    this.NotifyPropertyChanged(nameof(CloseCommand));
                }
            }
        }

        /// <summary>
        /// Set when the user closes the dialog with Close, so that nothing is written back.
        /// </summary>
        public bool Cancelled { get; set; }

        /// <summary>
        /// A null appsettings leaves the settings empty.
        /// </summary>
        public SettingsViewModel(WelriTec plugin, AppSettings appsettings = null)
        {
            Plugin = plugin;
            // Starts each dialog as not cancelled; only the Close command sets it.
            Cancelled = false;
            // The command parameter is an element inside the dialog; its window gets a false
            // DialogResult, and if none is found only Cancelled is set.
            CloseCommand = new DelegateCommand<DependencyObject>((param) =>
            {
                Cancelled = true;
                Window window = Window.GetWindow(param);
                if (window != null)
                {
                    window.DialogResult = false;
                }
            });
            // Runs after the commands exist; a null argument leaves every setting at its default.
            SetupFromAppSettings(appsettings);
            // Captures the constructor argument, which is the same object stored in Plugin.
            HelpButton = new DelegateCommand(true, () => plugin.PribevelSupportMessage());
        }

        protected override IWorkbenchView CreateView(Window parentWindow)
        {
            return new SettingsView(this, parentWindow);
        }

        public AppSettings ViewModelAsAppSettings()
        {
            var appsettings = new AppSettings();
            // Writes into a new instance each time, so changing the result does not affect this
            // view model.
            PropertyMerge.Merge<AppSettings>(this, appsettings); // for each get/try same Id and set
            return appsettings;
        }

        public void SetupFromAppSettings(AppSettings appsettings)
        {
            // A null argument leaves the current values untouched instead of clearing them.
            if (appsettings != null)
                PropertyMerge.Merge<SettingsViewModel>(appsettings, this);
        }
    }
}
