/*
 * Drives the main window only through its controls: each test writes or deletes the settings file
 * beside the assembly, shows a new window under a WinForms synchronization context, and pumps
 * messages with WaitFor until the status label or page text matches. Pages come from a python3
 * http.server child process on a loopback port, serving either the planner-service folder or a
 * temporary folder. The page is the first TextBox found, the status is the label docked at the
 * bottom, and buttons, including the stub's new-window link buttons, are found and clicked by
 * their text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// WinForms and the one settings file beside the assembly do not bear parallel tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DranoTra.Load360.Tests
{
    public class Load360WindowTests
    {
        /// <summary>
        /// Both status texts are compared exactly, so any change to the window's wording must be
        /// copied here.
        /// </summary>
        const string Connected = "Connected securely | Updates are delivered automatically";
        const string Offline = "Load 360 is offline. Check the local service or internet connection.";
        static readonly string Settings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Load360.settings");
        /// <summary>
        /// BaseDirectory is tests/Load360.Tests/bin/&lt;configuration&gt;/&lt;framework&gt;/, so
        /// five steps up reach the repository root: framework to configuration, to bin, to
        /// Load360.Tests, to tests, to the root.
        /// </summary>
        static readonly string Pages = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/planner-service"));

        static Load360WindowTests()
        {
            // An exception in a handler then fails the test instead of opening a modal dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
        }

        [Fact]
        public void StartShowsThePlannerFromAnAddressWithTrailingSlashes()
        {
            using (PlannerService service = new PlannerService(Pages))
            using (Load360Window window = Open(service.Address + "//"))
            {
                WaitFor(() => Status(window) == Connected);
                Assert.Contains("service: Planner", Page(window));
                // The stub starts AreDevToolsEnabled false, so this passes only if the window
                // turns it on itself.
                Assert.True(Find<WebView2>(window, view => true).CoreWebView2.Settings.AreDevToolsEnabled);
            }
        }

        [Fact]
        public void ButtonsShowTheirPages()
        {
            using (PlannerService service = new PlannerService(Pages))
            using (Load360Window window = Open(service.Address))
            {
                WaitFor(() => Status(window) == Connected);
                foreach (string name in new[] { "Dashboard", "Support", "Planner" })
                {
                    Click(window, name);
                    // Waiting on the status as well keeps the next click from landing while the
                    // previous load is still pending.
                    WaitFor(() => Page(window).Contains("service: " + name) && Status(window) == Connected);
                }
            }
        }

        [Fact]
        public void RefreshShowsThePageAsTheServiceNowServesIt()
        {
            // A unique folder lets the test rewrite the served file between loads; the page the
            // window shows is served from app/index.html.
            string pages = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(pages, "app"));
            File.WriteAllText(Path.Combine(pages, "app", "index.html"), "first version");
            using (PlannerService service = new PlannerService(pages))
            using (Load360Window window = Open(service.Address))
            {
                WaitFor(() => Page(window) == "first version");
                File.WriteAllText(Path.Combine(pages, "app", "index.html"), "second version");
                Click(window, "Refresh");
                WaitFor(() => Page(window) == "second version" && Status(window) == Connected);
            }
            // Runs after the server process has been killed and waited for, so nothing is still
            // serving the folder.
            Directory.Delete(pages, true);
        }

        [Fact]
        public void NewWindowLinksOpenTheSameHostInsideAndIgnoreOtherSchemes()
        {
            using (PlannerService service = new PlannerService(Pages))
            using (Load360Window window = Open(service.Address))
            {
                WaitFor(() => Status(window) == Connected);
                // The mailto button comes from a new-window link on the planner page; the stub
                // raises NewWindowRequested inside the click, so the status can be checked at
                // once, without waiting.
                Click(window, "mailto:support@planner-service.example");
                Assert.Equal(Connected, Status(window));
                // The button text is the absolute URI that the stub resolved against the page
                // address, here a page on the same host.
                Click(window, service.Address + "/support/");
                WaitFor(() => Page(window).Contains("service: Support"));
            }
        }

        [Fact]
        public void FailedNavigationShowsTheOfflinePage()
        {
            // The port was released just before, so nothing listens on it and the fetch fails with
            // a refused connection.
            using (Load360Window window = Open("http://127.0.0.1:" + FreePort()))
            {
                WaitFor(() => Status(window) == Offline);
                Assert.Contains("Load 360 cannot connect", Page(window));
                Click(window, "Refresh");
                // Checked without waiting: reloading the offline page reruns its navigation events
                // inside the click.
                Assert.Equal(Offline, Status(window));
                Assert.Contains("Load 360 cannot connect", Page(window));
            }
        }

        [Fact]
        public void ProfileFolderThatCannotBeCreatedGivesTheStartupError()
        {
            // GetTempFileName creates an empty file, so any folder below it cannot be created; on
            // Unix, .NET derives the local application data folder from XDG_DATA_HOME.
            string file = Path.GetTempFileName();
            string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(file, "data"));
            int closed = 0;
            try
            {
                // A null argument deletes the settings file, so the window falls back to its
                // default address.
                using (Load360Window window = Open(null))
                using (System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer())
                {
                    closer.Interval = 200;
                    closer.Tick += delegate
                    {
                        // Every 200 ms, each form other than the window, such as the error message
                        // box, is closed; the timer still ticks while a modal box runs its own
                        // message loop.
                        foreach (Form box in Application.OpenForms.Cast<Form>().Where(form => form != window).ToArray()) { box.Close(); closed++; }
                    };
                    closer.Start();
                    WaitFor(() => closed > 0 && Status(window) == "The desktop component could not start.");
                    // With no browser, the buttons do nothing.
                    Click(window, "Planner");
                    // Under the ThrowException mode set above, an exception from either click
                    // fails the test.
                    Click(window, "Refresh");
                }
            }
            finally
            {
                // A null value here removes the variable again when it was unset before.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
                File.Delete(file);
            }
        }

        [Fact]
        public void SettingsWithoutAnHttpAddressFailConstruction()
        {
            File.WriteAllText(Settings, "ftp://planner-service.example");
            // The address scheme is checked in the constructor itself, before the window is shown.
            Assert.Throws<InvalidOperationException>(() => new Load360Window());
        }

        [Fact]
        public void RefreshStaysAtTheRightEdgeAfterShowAndResize()
        {
            using (Load360Window window = Open("http://127.0.0.1:" + FreePort()))
            {
                Button refresh = Find<Button>(window, button => button.Text == "Refresh");
                // The right edge stays 18 pixels in from the client area's edge, both at the first
                // layout and after the width changes to 1300.
                Assert.Equal(window.ClientSize.Width - 18, refresh.Right);
                window.Width = 1300;
                Assert.Equal(window.ClientSize.Width - 18, refresh.Right);
                // Lets the failed navigation finish before the window is disposed.
                WaitFor(() => Status(window) == Offline);
            }
        }

        static Load360Window Open(string settings)
        {
            if (settings == null) File.Delete(Settings);
            else File.WriteAllText(Settings, settings);
            // The window's awaits then resume on this thread, and those continuations run only
            // while WaitFor pumps messages.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Load360Window window = new Load360Window();
            window.Show();
            return window;
        }

        static void WaitFor(Func<bool> condition)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // Polls for up to ten seconds with 20 ms pauses; the closing assertion checks once
            // more, so a condition that turns true at the deadline still passes.
            while (!condition() && clock.Elapsed < TimeSpan.FromSeconds(10)) { Application.DoEvents(); Thread.Sleep(20); }
            Assert.True(condition());
        }

        /// <summary>
        /// Searches depth-first in Controls order; a child that matches returns before its
        /// descendants are searched, and one that does not is searched inside.
        /// </summary>
        static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                T found = child as T;
                if (found == null || !match(found)) found = Find(child, match);
                if (found != null) return found;
            }
            return null;
        }

        static void Click(Form window, string text)
        {
            // A missing button makes Find return null, so the test fails with a
            // NullReferenceException.
            Find<Button>(window, button => button.Text == text).PerformClick();
        }

        static string Page(Form window)
        {
            return Find<TextBox>(window, box => true).Text;
        }

        static string Status(Form window)
        {
            return Find<Label>(window, label => label.Dock == DockStyle.Bottom).Text;
        }

        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the system pick a free port, which the listener reports once started.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // The stand-in planner service, served by python3 on a free loopback port.
        sealed class PlannerService : IDisposable
        {
            readonly Process process;
            internal readonly string Address;

            internal PlannerService(string directory)
            {
                int port = FreePort();
                // Needs python3 on the PATH; the directory is quoted so paths with spaces work.
                process = Process.Start(new ProcessStartInfo("python3", "-m http.server --bind 127.0.0.1 --directory \"" + directory + "\" " + port) { UseShellExecute = false });
                Address = "http://127.0.0.1:" + port;
                // Tries to connect up to 100 times, 100 ms apart, about ten seconds in all; if the
                // server never answers, the constructor returns anyway and the test fails later,
                // in WaitFor.
                for (int tries = 0; tries < 100; tries++)
                {
                    try { new TcpClient("127.0.0.1", port).Close(); return; }
                    catch (SocketException) { Thread.Sleep(100); }
                }
            }

            public void Dispose()
            {
                process.Kill();
                // Waiting for the exit ensures the process has ended before the test goes on.
                process.WaitForExit();
            }
        }
    }
}
