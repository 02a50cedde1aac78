using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Pribevel.PribevelPlugin.Properties;
using Maptek.Libraries.DataManager;
using Maptek.Libraries.DependencyInjection;
using Maptek.Workbench.Client;
using Maptek.Workbench.DataAction;
using Maptek.Workbench.DataBrowser;
using Maptek.Workbench.Message;
using System.Diagnostics;
using System.Windows;
using Microsoft.Win32;

namespace Pribevel.PribevelPlugin
{
    [ClientPlugin("Pribevel.PribevelPlugin.ClientPlugin", 1, Version = AssemblyVersionInfo.Version, PackageName = "Pribevel.PribevelPlugin", VersionLabel = AssemblyVersionInfo.VersionLabel)]
    public class WelriTec : WorkbenchPluginBase
    {
        BrowserViewModel MainBrowserViewModel;
        private const string PribevelURL = "PribevelURL";

        [ImportInterface("Maptek.Workbench.Message.Interfaces.MessageBoxHelper", 1)]
        public IMessageBoxHelper MessageBoxHelper { get; set; }

        [ImportInterface("Maptek.Workbench.DataAction.Interfaces.DataActionManager", 1)]
        public IDataActionManager DataActionManager { get; set; }

        [ImportInterface("Maptek.Workbench.DataBrowser.Interfaces.DataBrowser", 1)]
        public IDataBrowser DataBrowser { get; set; }

        private AppSettings Settings { get; set; }

        public override bool InitializeAttributes()
        {
            //Override the display name for the ie-plugin
            Attributes["Maptek.Workbench.PluginName"] = "WelriTec:Resources:Attribute_Name";
            //Override the display description for the ie-plugin
            Attributes["Maptek.Workbench.PluginDescription"] = "WelriTec:Resources:Attribute_Description";
            //No validation is required
            return true;
        }

        public override bool Initialize()
        {
            Log.Info("Load Pribevel Plugin");
            bool result = true;
            try
            {
                // code to load the IE Plugin
                result &= CommandManager.AddFromMarkup(this, "Menus/Commands.xml");
                result &= MenuManager.AddFromMarkup(this, "Menus/Menus.xml");
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                Log.Error(e, $"PribevelPlugin Initialization Error: {e}");
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Called when the plugin has been successfully initialized and all other plugins have been
        /// initialized.  This is to ensure that the plugin won't attempt to interact with other
        /// plugins as they may not be initialized at the time of this plugin being initialized.
        /// (e.g. Caps configuration reading)
        /// </summary>
        public override void NotifyAfterInitialization()
        {
            Log.Info("Load Pribevel Plugin has been loaded.");
            base.NotifyAfterInitialization();
        }

        /// <summary>
        /// Checks that a Vulcan project is open, locates the integration script and runs its default action.
        /// </summary>
        public void PribevelVulcanSelect()
        {
            if (ProjectManager?.CurrentProjectDirectory?.FirstPathElement.Path == null)
            {
                MessageBoxHelper.DisplayMessage(new MessageDialogData(MessageType.Warning, "Vulcan project not detected", "Please ensure Vulcan is running and a project has been opened before using this tool."));
                return;
            }

            // The integration script is looked up beside the plugin DLL, preferring pribevel.clava
            // and falling back to pribevel.lava, so a ".clava" file always wins when both exist.
            string pathToIntegration = Path.GetFullPath(Path.Combine(WorkbenchHelpers.DllPath, "Scripts", "pribevel.clava"));
            if (!File.Exists(pathToIntegration))
            {
                pathToIntegration = Path.GetFullPath(Path.Combine(WorkbenchHelpers.DllPath, "Scripts", "pribevel.lava"));

                if (!File.Exists(pathToIntegration))
                {
                    MessageBoxHelper.DisplayMessage(new MessageDialogData(MessageType.Warning, "Install issue", "The Pribevel plugin couldn't locate a component for communicating with Vulcan. Please re-install the plugin."));
                    return;
                }
            }

            Moniker vulcanAnalysisScript = new Moniker(
                    new Moniker.PathElement(pathToIntegration)
                );
            // Peek retrieval is passed so the moniker is normalised without loading the item;
            // HasDefaultAction and ExecuteDefaultAction both use the normalised form.
            Moniker normalisedMoniker = DataBrowser.NormalizeMoniker(vulcanAnalysisScript, DataItemRetrievalOptions.Peek);
            if (DataActionManager.HasDefaultAction(normalisedMoniker, true))
            {
                // The default action runs on a thread-pool task, so this method returns before the
                // script finishes and its bool result is not observed here.
                Task<bool>.Factory.StartNew(() => DataActionManager.ExecuteDefaultAction(normalisedMoniker, true));
            }
            else
            {
                MessageBoxHelper.DisplayMessage(new MessageDialogData(MessageType.Warning, "Install issue", "The Pribevel plugin detected a compatibility issue. Please ensure Vulcan is installed to use it."));
            }
        }

        /// <summary>
        /// Opens Pribevel Support Webpage
        /// </summary>
        public void PribevelSupportMessage()
        {
            string uri = "https://support.example/hc/en-us";
            string title = "Pribevel Support Page";
            WebExplorerClientCommand(uri, title);
        }

        /// <summary>
        /// Raise a settings view model.
        /// </summary>
        /// <param name="waitToClose">Should the method block until the ViewModel is closed</param>
        public void RaiseSettings(bool waitToClose = true)
        {
            // A fresh AppSettings loads current registry values before the view is shown; on
            // cancel nothing is written back.
            Settings = new AppSettings();
            var viewModel = new SettingsViewModel(this, Settings);
            ViewManager.OpenViewModel(this, viewModel, waitToClose);
            if (viewModel.Cancelled)
                return;

            Settings = viewModel.ViewModelAsAppSettings();
            Settings.Save();
        }

        private bool IsUriValidHttp(string uriName)
        {
            // Only absolute http or https addresses pass; relative paths and other schemes such as
            // file return false.
            return Uri.TryCreate(uriName, UriKind.Absolute, out Uri uriResult)
                && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Allows other classes to pop Workbench YesNo question message boxes.
        ///
        /// Because this class is all for a standalone plugin not shared with other plugins we've kept it here.
        /// If it were to be shared, it would be a good idea to make this a separate service i.e. use the DependencyInjection library
        /// or add a singleton reference to the class here.
        /// </summary>
        /// <param name="title">Title of the dialog</param>
        /// <param name="question">Displayed question on the dialog</param>
        /// <param name="cancelButton">Should the yes/no buttons have a cancel button</param>
        /// <returns>The user selection from the question dialog</returns>
        public ResponseValue YesNoQuestion(string title, string question, bool cancelButton = true)
        {
            return MessageBoxHelper.DisplayQuestion(
                cancelButton ? ResponseType.YesNoCancel : ResponseType.YesNo,
                new QuestionDialogData(MessageType.Question, title, question));
        }

        /// <summary>
        /// Raise a message dialog box under the Workbench.
        /// </summary>
        /// <param name="title">The title of the message dialog</param>
        /// <param name="text">The text displayed in the message dialog</param>
        /// <param name="messageType">The Urgency of the message.  Colours the dialog to suit.</param>
        public void RaiseMessage(string title, string text, MessageType messageType = MessageType.Information)
        {
            MessageBoxHelper.DisplayMessageAsync(new MessageDialogData(messageType, title, text));
        }

        /// <summary>
        /// This will run the command that will open the browser view tied to the URL specified in Settings
        /// </summary>
        public void RunPribevelHomePage()
        {
            string uri = (string)Properties.Settings.Default[PribevelURL];
            string title = "Pribevel";
            WebExplorerClientCommand(uri, title);
        }

        /// <summary>
        /// Opens the last URL sent by a selection
        /// </summary>
        public void PribevelOpenLastSelectionUrl()
        {
            // An empty or missing "lastSelection" value, which the registry reader returns as an
            // empty string, falls back to the home page.
            string uri = AppSettingsRegistry.ReadRegistryValue("lastSelection");
            if (String.IsNullOrEmpty(uri))
            {
                RunPribevelHomePage();
                return;
            }
            WebExplorerClientCommand(uri);
        }

        /// <summary>
        /// Run the client command to host the Webexplorer View
        /// </summary>
        public void WebExplorerClientCommand(string address = null, string title = null)
        {
            try
            {
                // OpenViewModel is called with waitToClose true, so the field is set only while
                // the view is open; it is reset to null afterwards so the next call builds a fresh
                // view.
                if (MainBrowserViewModel == null)
                {
                    MainBrowserViewModel = new BrowserViewModel(this);
                    // A null address falls back to the PribevelURL application setting, and a null
                    // title falls back to "Pribevel".
                    MainBrowserViewModel.UrlString = address ?? (string)Properties.Settings.Default[PribevelURL];
                    MainBrowserViewModel.Title = title ?? "Pribevel";
                    ViewManager.OpenViewModel(this, MainBrowserViewModel, true);
                    MainBrowserViewModel = null;
                }
                else
                {
                    // A repeat call while the view is open reuses it: it changes the address and
                    // title and brings the existing view to the front instead of opening a second
                    // one.
                    MainBrowserViewModel.UrlString = address ?? (string)Properties.Settings.Default[PribevelURL];
                    MainBrowserViewModel.Title = title ?? "Pribevel";
                    ViewManager.BringViewModelToFront(MainBrowserViewModel);
                }
            }
            catch // Not found BrowserView CEF Client
            {
                // The view model is still null when its constructor threw.
                string url = MainBrowserViewModel?.UrlString ?? address ?? (string)Properties.Settings.Default[PribevelURL];
                try
                {
                    // The first fallback hands the URL to the Workbench web explorer command as a
                    // moniker.
                    Moniker address_moniker = new Moniker(new Moniker.PathElement(url));
                    CommandManager.ExecuteCommand("Maptek.Workbench.WebExplorer.Commands.WebBrowserView", parameters: address_moniker);
                }
                catch (Exception)
                {
                    try
                    {
                        // The second fallback asks the shell to open the URL with the default
                        // handler.
                        Process.Start(url);
                    }
                    catch
                    {
                        // Each cmd metacharacter is prefixed with a caret so "start" receives the
                        // URL literally; for example "a&b" becomes "a^&b".
                        foreach (char special in "^&|<>()%\"")
                        {
                            url = url.Replace(special.ToString(), "^" + special);
                        }
                        ProcessStartInfo newProcessInfo = new ProcessStartInfo("cmd", ("/c start " + url))
                        {
                            CreateNoWindow = true
                        };
                        Process.Start(newProcessInfo);
                    }
                }
            }
        }

        /// <summary>
        /// The type itself and every interface it implements are searched, matched by exact,
        /// case-sensitive method name.
        /// </summary>
        bool HasMethod(Type type, string methodName)
        {
            var lst = new List<Type> { type };
            lst.AddRange(type.GetInterfaces());

            foreach (Type tpe in lst)
            {
                if (tpe.GetMethods(System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Static
                    | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.FlattenHierarchy)
                    .Any(x => String.Equals(x.Name, methodName, StringComparison.Ordinal)))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
