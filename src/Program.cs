/*
 * Hosts a web-based loading planner in a desktop window: a WebView2 control fills the form between
 * a top bar of navigation buttons and a bottom status line. The service address is read once at
 * construction, and every navigation joins it with a path. The browser starts only after the
 * window is shown; until then, and if it fails to start, the buttons do nothing because Navigate
 * and Refresh return while CoreWebView2 is null. A shared offline flag links the navigation
 * handlers: a failed navigation swaps in a local error page and holds the status text until the
 * next http or https navigation clears the flag.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DranoTra.Load360
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Load360Window());
        }
    }

    sealed class Load360Window : Form
    {
        readonly Microsoft.Web.WebView2.WinForms.WebView2 planner;
        readonly Label status;
        readonly string appUrl;
        bool offline;

        internal Load360Window()
        {
            // ReadAppUrl runs before anything else, so a settings file with a non-http address
            // throws here and the window is never created.
            appUrl = ReadAppUrl();
            Text = "Load 360 Loading Planner";
            BackColor = Color.FromArgb(237, 241, 238);
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            MinimumSize = new Size(1024, 700);
            Size = new Size(1440, 900);
            StartPosition = FormStartPosition.CenterScreen;

            Panel top = new Panel();
            top.BackColor = Color.FromArgb(27, 75, 52);
            top.Dock = DockStyle.Top;
            top.Height = 58;

            Label title = new Label();
            title.AutoSize = false;
            title.Font = new Font("Segoe UI", 15F, FontStyle.Bold);
            title.ForeColor = Color.White;
            title.Location = new Point(18, 8);
            title.Size = new Size(155, 42);
            title.Text = "LOAD 360";
            title.TextAlign = ContentAlignment.MiddleLeft;
            top.Controls.Add(title);

            // Each button is 86 pixels wide. Planner sits at 185, Dashboard at 279 (185 + 94) and
            // Support at 391 (279 + 112), leaving gaps of 8 and 26 pixels.
            int x = 185;
            top.Controls.Add(MakeButton("Planner", x, delegate { Navigate("/app/"); })); x += 94;
            top.Controls.Add(MakeButton("Dashboard", x, delegate { Navigate("/app/dashboard/"); })); x += 112;
            top.Controls.Add(MakeButton("Support", x, delegate { Navigate("/support/"); }));

            // Reload also repeats the offline page when it is showing, so the user stays on it
            // until a later http navigation succeeds.
            Button refresh = MakeButton("Refresh", 0, delegate { if (planner.CoreWebView2 != null) planner.CoreWebView2.Reload(); });
            refresh.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // 104 leaves the 86-pixel button plus an 18-pixel right margin; Resize keeps this
            // offset. It is measured from the panel, whose docking later widens it and carries
            // the anchored button along.
            refresh.Location = new Point(top.Width - 104, 13);
            top.Controls.Add(refresh);

            status = new Label();
            status.AutoSize = false;
            status.BackColor = Color.FromArgb(232, 245, 237);
            status.Dock = DockStyle.Bottom;
            status.Font = new Font("Segoe UI", 8.5F, FontStyle.Regular);
            status.ForeColor = Color.FromArgb(45, 91, 65);
            status.Height = 24;
            status.Padding = new Padding(12, 4, 0, 0);
            status.Text = "Starting Load 360...";

            planner = new Microsoft.Web.WebView2.WinForms.WebView2();
            planner.BackColor = Color.White;
            planner.Dock = DockStyle.Fill;
            planner.CreationProperties = new Microsoft.Web.WebView2.WinForms.CoreWebView2CreationProperties();
            // Browser profile data such as cookies and storage is kept under the user's local
            // application data folder. This property only takes effect if it is set before
            // EnsureCoreWebView2Async runs.
            planner.CreationProperties.UserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DranoTra", "Load360");

            // Docking is laid out from the last-added control backwards, so the top bar and status
            // line claim their edges first and the fill control takes the space that remains.
            Controls.Add(planner);
            Controls.Add(status);
            Controls.Add(top);
            // Browser startup waits until the window is visible. Any startup exception is caught
            // inside StartPlanner, so none escapes this async handler.
            Shown += async delegate { await StartPlanner(); };
            // Example: a client width of 1200 puts the button at 1096, so its right edge is at
            // 1182, 18 pixels from the edge.
            Resize += delegate { refresh.Left = ClientSize.Width - 104; };
        }

        /// <summary>
        /// All buttons share one size and the y position 13, which centres the 32-pixel height in
        /// the 58-pixel bar (13 above, 13 below).
        /// </summary>
        Button MakeButton(string label, int x, EventHandler action)
        {
            Button button = new Button();
            button.BackColor = Color.FromArgb(39, 98, 68);
            button.FlatAppearance.BorderColor = Color.FromArgb(93, 145, 113);
            button.FlatStyle = FlatStyle.Flat;
            button.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            button.ForeColor = Color.White;
            button.Location = new Point(x, 13);
            button.Size = new Size(86, 32);
            button.Text = label;
            button.UseVisualStyleBackColor = false;
            button.Click += action;
            return button;
        }

        async Task StartPlanner()
        {
            try
            {
                // This throws when the WebView2 runtime is missing. The settings and handlers
                // below are attached only after it succeeds and before the first navigation.
                await planner.EnsureCoreWebView2Async();
                planner.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = true;
                planner.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                planner.CoreWebView2.Settings.AreDevToolsEnabled = IsLocalAddress(appUrl);
                planner.CoreWebView2.Settings.IsStatusBarEnabled = false;
                planner.CoreWebView2.Settings.IsZoomControlEnabled = true;
                planner.CoreWebView2.NewWindowRequested += OpenNewWindow;
                planner.CoreWebView2.NavigationStarting += delegate(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs eventArgs)
                {
                    // The offline page, and Refresh's reload of it, start from a string rather than
                    // an http or https address and keep the offline status.
                    if (eventArgs.Uri.StartsWith("http", StringComparison.OrdinalIgnoreCase)) offline = false;
                    if (!offline) status.Text = "Loading...";
                };
                planner.CoreWebView2.NavigationCompleted += NavigationCompleted;
                Navigate("/app/");
            }
            catch (Exception error)
            {
                ShowStartupError(error);
            }
        }

        void Navigate(string path)
        {
            if (planner.CoreWebView2 == null) return;
            planner.CoreWebView2.Navigate(appUrl.TrimEnd('/') + path);
        }

        void NavigationCompleted(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs eventArgs)
        {
            // While offline, the completion of the offline page itself is ignored; otherwise its
            // successful load would report the service as connected.
            if (offline) return;
            if (eventArgs.IsSuccess)
            {
                status.Text = "Connected securely | Updates are delivered automatically";
            }
            else
            {
                status.Text = "Load 360 is offline. Check the local service or internet connection.";
                string page = "<html><body style='font-family:Segoe UI;background:#edf1ee;color:#173e2b;display:grid;place-items:center;height:100vh;margin:0'><main style='max-width:560px;background:white;padding:38px;border-radius:18px;box-shadow:0 18px 60px #173e2b22'><h1>Load 360 cannot connect</h1><p>Check the internet connection, then choose Refresh.</p><p>If the problem continues, send a support ticket from planner-service.example.</p></main></body></html>";
                // The flag is set before NavigateToString so that the start and completion events
                // for the offline page already see it.
                offline = true;
                planner.NavigateToString(page);
            }
        }

        void OpenNewWindow(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs eventArgs)
        {
            // Marking every request handled stops any popup window from opening; addresses that
            // cannot be parsed are dropped.
            eventArgs.Handled = true;
            Uri target;
            Uri home;
            if (!Uri.TryCreate(eventArgs.Uri, UriKind.Absolute, out target)) return;
            // Links to the service's own host open in the same view. The comparison ignores scheme
            // and port.
            if (Uri.TryCreate(appUrl, UriKind.Absolute, out home) && string.Equals(target.Host, home.Host, StringComparison.OrdinalIgnoreCase))
            {
                planner.CoreWebView2.Navigate(eventArgs.Uri);
            }
            else if (string.Equals(target.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                || string.Equals(target.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                ProcessStartInfo start = new ProcessStartInfo(target.AbsoluteUri);
                start.UseShellExecute = true;
                Process.Start(start);
            }
        }

        /// <summary>
        /// The window stays open with an empty browser area. The exception message is appended so
        /// the cause can be reported.
        /// </summary>
        void ShowStartupError(Exception error)
        {
            status.Text = "The desktop component could not start.";
            MessageBox.Show(
                "Load 360 needs the Microsoft Edge WebView2 Runtime.\n\nMost Windows 10 and Windows 11 computers already include it. Ask workplace IT to install or update WebView2, then try again.\n\nDetails: " + error.Message,
                "Load 360",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );
        }

        static bool IsLocalAddress(string value)
        {
            Uri address;
            // The explicit host-name check also accepts "localhost" alongside loopback IP
            // addresses.
            return Uri.TryCreate(value, UriKind.Absolute, out address)
                && (address.IsLoopback || string.Equals(address.Host, "localhost", StringComparison.OrdinalIgnoreCase));
        }

        static string ReadAppUrl()
        {
            string settings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Load360.settings");
            if (!File.Exists(settings)) return "https://planner-service.example";
            string value = File.ReadAllText(settings).Trim();
            if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Load360.settings does not contain a valid service address.");
            }
            return value.TrimEnd('/');
        }
    }
}
