// Stand-in for the Edge WebView2 runtime, a browser engine that does not run under Mono: only the
// members the project calls. Navigate really fetches the page over HTTP with the environment's
// cookies; no page is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    internal sealed class CoreWebView2Environment
    {
        internal readonly CookieContainer cookies = new CookieContainer();

        internal static Task<CoreWebView2Environment> CreateAsync()
        {
            // Each call gives a new, empty in-memory cookie store that is lost when the process
            // exits, unlike WebView2, which keeps cookies in its user data folder.
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    internal sealed class CoreWebView2
    {
        private readonly CoreWebView2Environment env;

        internal CoreWebView2(CoreWebView2Environment environment)
        {
            env = environment;
            CookieManager = new CoreWebView2CookieManager(environment);
        }

        internal CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        internal CoreWebView2CookieManager CookieManager { get; }

        /// <summary>
        /// Unlike WebView2, which renders the page and runs its scripts, this sends one HTTP GET,
        /// so cookies arrive only through response headers.
        /// </summary>
        internal async void Navigate(string uri)
        {
            // 片段留在浏览器里，不发给服务端
            var request = (HttpWebRequest)WebRequest.Create(uri.Split('#')[0]);
            request.CookieContainer = env.cookies;
            try
            {
                using (await request.GetResponseAsync()) { }
            }
            catch (WebException)
            {
                // 浏览器此时只显示错误页
            }
        }
    }

    internal sealed class CoreWebView2Settings
    {
        internal bool AreDevToolsEnabled { get; set; } = true;
        internal bool AreDefaultContextMenusEnabled { get; set; } = true;
    }

    internal sealed class CoreWebView2CookieManager
    {
        private readonly CoreWebView2Environment env;

        internal CoreWebView2CookieManager(CoreWebView2Environment environment)
        {
            env = environment;
        }

        internal Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            return Task.FromResult(env.cookies.GetCookies(new Uri(uri)).Cast<Cookie>().Select(c => new CoreWebView2Cookie { Name = c.Name, Value = c.Value }).ToList());
        }
    }

    internal sealed class CoreWebView2Cookie
    {
        internal string Name { get; set; }
        internal string Value { get; set; }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    internal sealed class WebView2 : Control
    {
        internal Core.CoreWebView2 CoreWebView2 { get; private set; }

        internal Task EnsureCoreWebView2Async(Core.CoreWebView2Environment environment)
        {
            CoreWebView2 = new Core.CoreWebView2(environment);
            return Task.CompletedTask;
        }
    }
}
