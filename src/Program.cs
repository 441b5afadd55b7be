/*
 * Boots a single-instance Windows Forms app: it adds TLS 1.2 to the enabled protocols, logs
 * unhandled domain and UI-thread exceptions through Trace, and runs MainForm only when this
 * process owns a named mutex. Trace appends timestamped lines to boot.log in the application's
 * base directory. DesktopSettings is a plain holder of public fields with their default values.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace TokenHubDesktop
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Trace("main start");
            try {
                // OR-ing keeps whichever protocols are already enabled and adds TLS 1.2. Any
                // failure here is ignored so that startup continues.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = false;
            } catch {}
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => Trace("domain exception " + e.ExceptionObject);
            Application.ThreadException += (sender, e) => Trace("thread exception " + e.Exception);
            bool created;
            // The mutex stays owned until the using block ends. A second launch therefore sees
            // created as false, shows a notice and exits.
            using (new Mutex(true, "TokenHubDesktop_2_0", out created))
            {
                Trace("mutex created=" + created);
                if (!created)
                {
                    MessageBox.Show("TokenHub Desktop 已在运行。", "TokenHub Desktop", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Exceptions escaping Application.Run are logged and shown in a message box rather
                // than ending the process unhandled.
                try {
                    Application.Run(new MainForm());
                }
                catch (Exception ex)
                {
                    Trace("application fatal " + ex);
                    MessageBox.Show("TokenHub Desktop 启动失败：\n\n" + ex.Message, "TokenHub Desktop", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        internal static void Trace(string message)
        {
            try {
                // Any I/O failure is swallowed, so a logging problem never interrupts startup.
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "boot.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
            } catch {}
        }
    }

    internal sealed class DesktopSettings
    {
        public string endpoint = "https://hub-server.example";
        public string model = "deepseek-flash";
        public string workspace = "";
        public string apiKeyEnc = "";
        public string sessionEnc = "";
        public string userName = "";
        public string feedback = "standard";
        public string permission = "view";
        public string superagentRepo = "";
        public string superagentAgent = "";
        public string superagentAllowed = "";
        public string superagentTokenEnc = "";
        public bool superagentAutoStart;
        public bool superagentEnabled;
        public string superagentLastSeen = "";
        public int superagentInterval = 120;
    }
}
