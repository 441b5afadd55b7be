/*
 * Runs the real Program.Main end to end and checks boot.log, the windows it opens and the settings
 * file it leaves. RunMain resets both files, hooks Application.Idle so each newly shown window
 * gets the test's action queued on its message loop, calls the private Main by reflection, and
 * then releases the single-instance mutex.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace TokenHubDesktop
{
    public sealed class ProgramTests
    {
        private static readonly string dir = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string settingsPath = Path.Combine(dir, "settings.json");
        /// <summary>
        /// This field is static so that PressLogin can pass the label text out of the window
        /// callback.
        /// </summary>
        private static string status;

        // Runs Main as the program starts, handing each window to act once it is up; returns boot.log.
        private static string RunMain(string settings, Action<Form> act)
        {
            File.Delete(Path.Combine(dir, "boot.log"));
            File.Delete(settingsPath);
            if (settings != null) File.WriteAllText(settingsPath, settings);
            var seen = new System.Collections.Generic.HashSet<Form>();
            EventHandler idle = (sender, e) =>
            {
                // BeginInvoke needs a window handle, which is why the IsHandleCreated check is
                // there. Queuing also lets act close the form or open a modal dialog without
                // blocking the Idle handler.
                foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.IsHandleCreated && seen.Add(f)).ToList())
                    form.BeginInvoke(new Action(() => act(form)));
            };
            Application.Idle += idle;
            try
            {
                // Invoke returns only once Main does, after its windows have closed.
                typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            }
            finally
            {
                Application.Idle -= idle;
                // Mono keeps a disposed named mutex while its owning thread lives; release it so the next start is fresh.
                Mutex mutex;
                if (Mutex.TryOpenExisting("TokenHubDesktop_2_0", out mutex)) using (mutex) mutex.ReleaseMutex();
            }
            return File.ReadAllText(Path.Combine(dir, "boot.log"));
        }

        // Presses 登录 on the main window, keeps what its label then shows, and closes it.
        private static void PressLogin(Form main)
        {
            // CreateAsync in the stub returns a completed task, so LoginAsync runs synchronously
            // through the modal dialog and the file write. PerformClick therefore returns only
            // after the label is updated.
            main.Controls.OfType<Button>().Single().PerformClick();
            status = main.Controls.OfType<Label>().Single().Text;
            main.Close();
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the OS pick an unused port, and the listener is then stopped so that the
            // port is left free.
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void StartOpensMainWindow()
        {
            string title = null;
            var log = RunMain(null, f => { title = (f as MainForm)?.Text; f.Close(); });
            Assert.Equal("TokenHub Desktop", title);
            Assert.Contains("main start", log);
            Assert.Contains("mutex created=True", log);
        }

        [Fact]
        public void SecondInstanceOnlyShowsMessage()
        {
            bool created;
            // The test holds the named mutex itself, so Main finds that it already exists.
            using (new Mutex(true, "TokenHubDesktop_2_0", out created))
            {
                var opened = false;
                var log = RunMain(null, f => { opened |= f is MainForm; f.Close(); });
                Assert.False(opened);
                Assert.Contains("mutex created=False", log);
            }
        }

        [Fact]
        public void UnparsableSettingsReachFatalPath()
        {
            var opened = false;
            // Deserializing this text throws inside the MainForm constructor, before any window is
            // shown.
            var log = RunMain("not json", f => { opened |= f is MainForm; f.Close(); });
            Assert.False(opened);
            Assert.Contains("application fatal", log);
        }

        [Fact]
        public void SignInStoresEncryptedSession()
        {
            var port = FreePort();
            var script = Path.Combine(dir, "../../../../stubs/hub_server.py");
            using (var server = Process.Start(new ProcessStartInfo("python3", script + " " + port) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                try
                {
                    // Polls up to 50 times at 100 ms, about five seconds, for the server to
                    // listen, and then goes on regardless.
                    for (var i = 0; i < 50 && !IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port); i++) Thread.Sleep(100);
                    RunMain("{\"endpoint\":\"http://127.0.0.1:" + port + "\",\"model\":\"m1\"}", f => { if (f is MainForm) PressLogin(f); });
                    var settings = new JavaScriptSerializer().Deserialize<DesktopSettings>(File.ReadAllText(settingsPath));
                    var session = ProtectedData.Unprotect(Convert.FromBase64String(settings.sessionEnc), null, DataProtectionScope.CurrentUser);
                    // The decrypted stored cookie must equal the first line that the server
                    // prints.
                    Assert.Equal(server.StandardOutput.ReadLine(), Encoding.UTF8.GetString(session));
                    Assert.Equal("已登录", status);
                    Assert.Equal("m1", settings.model);
                }
                finally
                {
                    server.Kill();
                }
            }
        }

        [Fact]
        public void ClosedDialogStoresNothing()
        {
            var settings = "{\"endpoint\":\"http://127.0.0.1:" + FreePort() + "\"}";
            RunMain(settings, f =>
            {
                if (f is MainForm) PressLogin(f);
                else
                {
                    // 让轮询对着没人监听的端口空转几轮后再关
                    var timer = new System.Windows.Forms.Timer { Interval = 2500, Enabled = true };
                    // Stopping the timer first makes it fire only once. Closing the dialog without
                    // OK makes LoginAsync return before it saves anything.
                    timer.Tick += (sender, e) => { timer.Stop(); f.Close(); };
                }
            });
            Assert.Equal("未登录", status);
            // An unchanged file shows that nothing was written.
            Assert.Equal(settings, File.ReadAllText(settingsPath));
        }
    }
}
