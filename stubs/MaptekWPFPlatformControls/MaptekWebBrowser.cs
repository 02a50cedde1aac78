// Stand-in for Maptek's web browser control (a renderer, not rebuilt here). Each address it is sent
// to raises UrlBrowse first; unless a handler prevents navigation, it "navigates" by showing the address.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Maptek.Libraries.WPFPlatformControls
{
    public class MaptekWebBrowser : ContentControl
    {
        public static readonly DependencyProperty AddressProperty = DependencyProperty.Register(
            nameof(Address), typeof(string), typeof(MaptekWebBrowser),
            new PropertyMetadata(null, (browser, e) => ((MaptekWebBrowser)browser).Browse((string)e.NewValue)));

        public string Address
        {
            get => (string)GetValue(AddressProperty);
            set => SetValue(AddressProperty, value);
        }

        public event EventHandler<BrowseEventArgs> UrlBrowse;

        private void Browse(string url)
        {
            var args = new BrowseEventArgs { Url = url };
            UrlBrowse?.Invoke(this, args);
            if (!args.PreventNavigation)
                Content = url;
        }

        public class BrowseEventArgs : EventArgs
        {
            public string Url { get; set; }
            public bool PreventNavigation { get; set; }
            public bool Handled { get; set; }
        }
    }
}
