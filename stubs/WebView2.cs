// Stand-in for the Microsoft.Web.WebView2 SDK and its Edge runtime, which run only on Windows.
// It holds just what src/Program.cs uses: pages are fetched with the framework's WebClient and
// shown as text, and each link that opens a new window becomes a button.
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>
    /// Behaves like the WebView2 control only once EnsureCoreWebView2Async has run, since that call
    /// creates the CoreWebView2 that NavigateToString, the link buttons and every event go through;
    /// the view and its core object call each other, the core handing fetched or given HTML to Show
    /// and each button calling back into RequestNewWindow.
    /// </summary>
    public class CoreWebView2CreationProperties
    {
        public string UserDataFolder { get; set; }
    }

    public class WebView2 : Control
    {
        readonly TextBox page = new TextBox();
        readonly FlowLayoutPanel links = new FlowLayoutPanel();

        public WebView2()
        {
            page.Multiline = true;
            page.Dock = DockStyle.Fill;
            page.ReadOnly = true;
            page.ScrollBars = ScrollBars.Vertical;
            links.AutoSize = true;
            links.Dock = DockStyle.Top;
            Controls.Add(page);
            Controls.Add(links);
        }

        public CoreWebView2CreationProperties CreationProperties { get; set; }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async()
        {
            // A null CreationProperties makes this throw here, whereas the real control falls back
            // to a default environment.
            await Task.Run(delegate { Directory.CreateDirectory(CreationProperties.UserDataFolder); });
            CoreWebView2 = new CoreWebView2(this);
        }

        public void NavigateToString(string htmlContent)
        {
            CoreWebView2.ShowString(htmlContent);
        }

        internal void Show(string html, Uri address)
        {
            page.Text = html;
            links.Controls.Clear();
            foreach (Match link in Regex.Matches(html, "<a\\s(?=[^>]*target=\"_blank\")[^>]*href=\"([^\"]*)\""))
            {
                Uri target;
                if (!Uri.TryCreate(address, link.Groups[1].Value, out target)) continue;
                string uri = target.AbsoluteUri;
                Button button = new Button();
                button.AutoSize = true;
                button.Text = uri;
                button.Click += delegate { CoreWebView2.RequestNewWindow(uri); };
                links.Controls.Add(button);
            }
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Each flag starts false here and none changes the stub's behaviour, while the real runtime
    /// starts them all true and applies them.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }

        public string Uri { get; private set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) { IsSuccess = isSuccess; }

        public bool IsSuccess { get; private set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }

        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        readonly WinForms.WebView2 view;
        readonly CoreWebView2Settings settings = new CoreWebView2Settings();
        string lastUri;
        string lastString;

        internal CoreWebView2(WinForms.WebView2 view) { this.view = view; }

        public CoreWebView2Settings Settings { get { return settings; } }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        public async void Navigate(string uri)
        {
            lastUri = uri;
            lastString = null;
            if (NavigationStarting != null) NavigationStarting(this, new CoreWebView2NavigationStartingEventArgs(uri));
            bool success = true;
            try
            {
                using (WebClient client = new WebClient())
                {
                    view.Show(await client.DownloadStringTaskAsync(uri), new Uri(uri));
                }
            }
            catch (WebException)
            {
                // Refused connections, unknown names and HTTP error statuses all land here.
                success = false;
            }
            if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs(success));
        }

        public void Reload()
        {
            if (lastString != null) ShowString(lastString);
            else if (lastUri != null) Navigate(lastUri);
        }

        // Like the runtime's, a page loaded from a string raises the navigation events and succeeds.
        internal void ShowString(string html)
        {
            lastString = html;
            if (NavigationStarting != null) NavigationStarting(this, new CoreWebView2NavigationStartingEventArgs("about:blank"));
            view.Show(html, new Uri("about:blank"));
            if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs(true));
        }

        internal void RequestNewWindow(string uri)
        {
            // Handled is never read afterwards, so an unhandled request opens nothing here,
            // whereas the real runtime opens a popup window.
            if (NewWindowRequested != null) NewWindowRequested(this, new CoreWebView2NewWindowRequestedEventArgs(uri));
        }
    }
}
