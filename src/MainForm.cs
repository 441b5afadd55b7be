/*
 * Shows a window with a sign-in button and a label saying whether a session is stored. Pressing
 * the button opens LoginForm modally on a WebView2 environment that is built on first use. When
 * the dialog returns OK, the session cookie is encrypted for the current Windows user and saved
 * with the other settings to settings.json, and the label is refreshed.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace TokenHubDesktop
{
    // 主窗体：启动时读取 settings.json，登录后把 th_session 按当前用户加密保存。
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// This path is resolved against the executable's folder, not the working directory, so
        /// loading and saving reach the same file however the program is started.
        /// </summary>
        private readonly string settingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");
        private readonly DesktopSettings settings;
        private readonly Label status;
        private CoreWebView2Environment env;

        internal MainForm()
        {
            Text = "TokenHub Desktop";
            // 文件或字段缺失时取默认值；无法解析的文件交给 Main 的 catch
            settings = File.Exists(settingsPath)
                ? new JavaScriptSerializer().Deserialize<DesktopSettings>(File.ReadAllText(settingsPath))
                : new DesktopSettings();
            status = new Label { Dock = DockStyle.Top };
            var login = new Button { Text = "登录", Dock = DockStyle.Top };
            login.Click += async (sender, e) => await LoginAsync();
            Controls.Add(login);
            Controls.Add(status);
            ShowStatus();
        }

        private void ShowStatus()
        {
            status.Text = string.IsNullOrEmpty(settings.sessionEnc) ? "未登录" : "已登录";
        }

        private async Task LoginAsync()
        {
            // The environment is created once and reused, so later dialogs share its cookie store.
            if (env == null) env = await CoreWebView2Environment.CreateAsync();
            using (var dialog = new LoginForm(env, settings.endpoint))
            {
                // 未拿到 cookie 就关闭的对话框什么都不存
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Because of the CurrentUser scope, only the same Windows account can decrypt this
                // Base64 value.
                settings.sessionEnc = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(dialog.SessionCookie), null, DataProtectionScope.CurrentUser));
            }
            // Every settings field is serialized back, so fields other than sessionEnc keep their
            // loaded values.
            File.WriteAllText(settingsPath, new JavaScriptSerializer().Serialize(settings));
            ShowStatus();
        }
    }
}
