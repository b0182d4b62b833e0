using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BrowserAuth
{
    /// <summary>
    /// Sign-in in the default browser: the authorization URL is opened with a loopback redirect
    /// URI that this class listens on, and the redirect's query is the result.
    /// </summary>
    public class DefaultBrowserAuthentication
    {
        private static readonly TimeSpan Wait = TimeSpan.FromMinutes(5);

        public DefaultBrowserAuthentication(IWin32Window owner, CultureInfo culture)
        {
        }

        /// <summary>
        /// http://127.0.0.1:&lt;free port&gt;/, set when Authentication starts.
        /// </summary>
        public string RedirectUri { get; private set; }

        /// <summary>
        /// The query the browser is redirected with, or null when none came within five minutes.
        /// </summary>
        public async Task<NameValueCollection> Authentication(string authUrl)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            RedirectUri = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();

            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(RedirectUri);
                listener.Start();
                OpenBrowser(authUrl + (authUrl.EndsWith("&") ? "" : "&") + "redirect_uri=" + Uri.EscapeDataString(RedirectUri));

                Task<HttpListenerContext> redirect = listener.GetContextAsync();
                if (await Task.WhenAny(redirect, Task.Delay(Wait)) != redirect)
                    return null;
                HttpListenerContext context = redirect.Result;
                byte[] page = Encoding.UTF8.GetBytes("<html><body>You can close this window.</body></html>");
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.OutputStream.Write(page, 0, page.Length);
                context.Response.Close();
                return context.Request.QueryString;
            }
        }

        /// <summary>
        /// The command named by the BROWSER environment variable (its %s replaced by the URL, as
        /// xdg-open reads it), else the system's default browser.
        /// </summary>
        private static void OpenBrowser(string url)
        {
            string browser = Environment.GetEnvironmentVariable("BROWSER");
            if (string.IsNullOrEmpty(browser))
            {
                Process.Start(url);
                return;
            }
            string command = browser.Contains("%s") ? browser.Replace("%s", "\"" + url + "\"") : browser + " \"" + url + "\"";
            int space = command.IndexOf(' ');
            Process.Start(command.Substring(0, space), command.Substring(space + 1));
        }
    }
}
