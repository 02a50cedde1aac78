/*
 * Stops the embedded browser from navigating to links for a few data file types and hands those
 * links to the view model to download instead. The constructor stores the view model that the
 * browse handler later calls. The handler matches on the URL path only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Maptek.Libraries.WPFPlatformControls;
using Maptek.Workbench.Client;
using System.Windows;
using BrowseEventArgs = Maptek.Libraries.WPFPlatformControls.MaptekWebBrowser.BrowseEventArgs;

namespace Pribevel.PribevelPlugin
{
    /// <summary>
    /// Interaction logic for BrowserView.xaml
    /// </summary>
    internal partial class BrowserView : WorkbenchViewBase
    {
        public BrowserViewModel ViewModel { get; set; }

        /// <summary>
        /// Entries have no leading dot and are compared case-insensitively, so "Plan.BMF" matches
        /// "bmf".
        /// </summary>
        private readonly List<string> HandledFileExtensions = new List<string> { "bmf", "evbm", "00t" };

        public BrowserView(BrowserViewModel viewModel, Window parentWindow)
        {
            DataContext = ViewModel = viewModel;

            InitializeComponent();

            DockableInitialLocation = Maptek.Workbench.Client.DockableLocation.DockedBottom;
        }

        private void HandleUrlBrowse(object sender, BrowseEventArgs args)
        {
            try
            {
                string address = args.Url;
                if (args.Url.Contains("?"))
                {
                    address = args.Url.Split('?')[0];
                }

                if (address.Contains("#"))
                {
                    address = address.Split('#')[0];
                }

                // An address without an extension yields an empty string, which matches no entry,
                // so browsing continues normally.
                var extensionFromUrl = Path.GetExtension(address)?.TrimStart('.');
                bool isUrlInExtensions = HandledFileExtensions.Any((extension) => extension.Equals(extensionFromUrl, StringComparison.OrdinalIgnoreCase));

                if (!isUrlInExtensions)
                {
                    return;
                }

                args.PreventNavigation = true;
                // The download receives the full original URL, query included, not the trimmed
                // address.
                ViewModel.DownloadFromUrlWithTempExtension(args.Url);
                args.Handled = true;
            }
            catch (Exception e)
            {
                // Errors are logged rather than rethrown.
                Maptek.Libraries.BindingSupport.SafeInvoke.InvokeErrorLogger.Error(e, "Error handling browse event for URL: " + args.Url);
            }
        }
    }
}
