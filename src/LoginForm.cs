/*
 * Shows a fixed-size dialog hosting a WebView2 control that opens the server's chat login route.
 * It then polls the control's cookie store once per second until a non-empty th_session cookie
 * exists for the endpoint. That value is stored in SessionCookie, the dialog result becomes OK and
 * the form closes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TokenHubDesktop
{
    // 弹层登录窗口：由系统 WebView2 加载服务端 /chat#/login，
    // 用户登录后，轮询 WebView2 的 CookieManager 直到 th_session 出现，
    // 然后读取它抛回主窗体。
    // 本窗口不接触／不存储用户密码，仅把 cookie 交给主窗体。
    internal sealed class LoginForm : Form
    {
        private readonly WebView2 webView;
        private readonly System.Windows.Forms.Timer timer;
        private readonly CoreWebView2Environment env;
        private readonly string endpoint;

        internal string SessionCookie { get; private set; }

        internal LoginForm(CoreWebView2Environment environment, string baseUrl)
        {
            env = environment;
            endpoint = baseUrl.TrimEnd('/');
            Text = "登录 TokenHub";
            Width = 480;
            Height = 760;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            webView = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(webView);

            timer = new System.Windows.Forms.Timer { Interval = 1000 };
            timer.Tick += async (sender, e) => await PollCookieAsync();

            Shown += async (sender, e) =>
            {
                // Core initialization must complete before Settings, Navigate or the cookie
                // manager can be used, which is why the timer starts only at the end of this
                // handler.
                await webView.EnsureCoreWebView2Async(env);
                // 禁用开发者工具和默认右键菜单，然后导航到登录页
                webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                webView.CoreWebView2.Navigate(endpoint + "/chat#/login");
                timer.Start();
            };

            // Stopping the timer on close keeps ticks from polling after the dialog is gone.
            FormClosed += (sender, e) => timer.Stop();
        }

        private async Task PollCookieAsync()
        {
            try
            {
                // Guards against a tick that arrives before the core object exists.
                if (webView.CoreWebView2 == null) return;
                var cookies = await webView.CoreWebView2.CookieManager.GetCookiesAsync(endpoint);
                // Ordinal comparison requires an exact, case-sensitive name match.
                var session = cookies.FirstOrDefault(c => string.Equals(c.Name, "th_session", StringComparison.Ordinal));
                // A cookie that exists but has an empty value does not end polling.
                if (session != null && !string.IsNullOrEmpty(session.Value))
                {
                    SessionCookie = session.Value;
                    // The timer is stopped before closing, so no further tick reads cookies after
                    // success.
                    timer.Stop();
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
            catch
            {
                // 初始导航/登出阶段可能暂时抛错，下一轮 Tick 再试无害
            }
        }
    }
}
