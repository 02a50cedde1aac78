using Maptek.Workbench.Client;
using System.Windows.Input;
using Maptek.Libraries.WPFSupport;
using System.Windows;

namespace Pribevel.PribevelPlugin
{
    internal partial class SettingsView : WorkbenchViewBase
    {
        public SettingsViewModel ViewModel { get; set; }

        public ICommand SaveCommand { get; set; }

        public ICommand CloseCommand { get; set; }

        /// <summary>
        /// Both commands close the hosting window through its DialogResult, which is only valid
        /// when the window was shown as a dialog.
        /// </summary>
        public SettingsView(SettingsViewModel viewModel, Window parentWindow)
        {
            this.DataContext = ViewModel = viewModel;

            // Save is created with the true flag while Close is not; they otherwise differ only in
            // the result they set, and Close also marks the view model cancelled.
            SaveCommand = new DelegateCommand<DependencyObject>(true, (param) =>
            {
                Window window = Window.GetWindow(param);
                if (window != null)
                {
                    window.DialogResult = true;
                }
            });

            CloseCommand = new DelegateCommand<DependencyObject>((param) =>
            {
                ViewModel.Cancelled = true;
                Window window = Window.GetWindow(param);
                if (window != null)
                {
                    window.DialogResult = false;
                }
            });
            // The commands are set before InitializeComponent so the bindings see them when the
            // XAML loads.
            InitializeComponent();


        }
    }
}
