// Stand-in for Microsoft.Web.WebView2.Core, the WebView2 runtime's browser core, which only Windows
// has: the members ELLANIA uses. Pages are fetched, not rendered; their links are shown instead.
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message)
        {
        }
    }

    public class CoreWebView2BrowserProcessExitedEventArgs : EventArgs
    {
    }

    public class CoreWebView2Environment
    {
        public event EventHandler<CoreWebView2BrowserProcessExitedEventArgs> BrowserProcessExited;

        /// <summary>
        /// A named browser folder (the argument, else WEBVIEW2_BROWSER_EXECUTABLE_FOLDER) that does
        /// not exist means no runtime.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            string browser = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (!string.IsNullOrEmpty(browser) && !Directory.Exists(browser))
                return Task.FromException<CoreWebView2Environment>(new WebView2RuntimeNotFoundException("No WebView2 runtime in " + browser));
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        internal void Exited()
        {
            if (BrowserProcessExited != null) BrowserProcessExited(this, new CoreWebView2BrowserProcessExitedEventArgs());
        }
    }

    public class CoreWebView2Settings
    {
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/130.0.0.0 Safari/537.36 Edg/130.0.0.0";
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        private readonly Action<Uri, string> show;

        internal CoreWebView2(CoreWebView2Environment environment, Action<Uri, string> show)
        {
            Environment = environment;
            this.show = show;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Environment Environment { get; private set; }
        public string DocumentTitle { get; private set; }
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        /// <summary>
        /// Here Navigate runs synchronously: NavigationStarting, the fetch, the view update and
        /// DocumentTitleChanged all happen before it returns, whereas the real Navigate returns at
        /// once and raises its events later.
        /// </summary>
        public void Navigate(string uri)
        {
            Uri address = new Uri(uri);
            CoreWebView2NavigationStartingEventArgs e = new CoreWebView2NavigationStartingEventArgs(address.AbsoluteUri);
            if (NavigationStarting != null) NavigationStarting(this, e);
            if (e.Cancel) return;
            string html = "";
            string title = address.AbsoluteUri;
            if (address.Scheme == "http" || address.Scheme == "https" || address.Scheme == "file")
            {
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.Encoding = System.Text.Encoding.UTF8;
                        client.Headers[HttpRequestHeader.UserAgent] = Settings.UserAgent;
                        html = client.DownloadString(Fetched(address));
                    }
                    Match match = Regex.Match(html, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    if (match.Success) title = WebUtility.HtmlDecode(match.Groups[1].Value).Trim();
                }
                catch (WebException ex)
                {
                    // A browser's error page: the message, with the host as its title.
                    html = WebUtility.HtmlEncode(ex.Message);
                    title = address.Host;
                }
            }
            show(address, html);
            if (title == DocumentTitle) return;
            DocumentTitle = title;
            if (DocumentTitleChanged != null) DocumentTitleChanged(this, null);
        }

        /// <summary>
        /// Handlers get only Uri and nothing follows whatever they set; the real event opens a
        /// popup window when no handler sets Handled.
        /// </summary>
        internal void RequestNewWindow(string uri)
        {
            if (NewWindowRequested != null) NewWindowRequested(this, new CoreWebView2NewWindowRequestedEventArgs(uri));
        }

        /// <summary>
        /// WEBVIEW2_STANDIN_SITE, when set, serves every http and https page from that base with
        /// the same path and query.
        /// </summary>
        private static Uri Fetched(Uri address)
        {
            string site = System.Environment.GetEnvironmentVariable("WEBVIEW2_STANDIN_SITE");
            if (string.IsNullOrEmpty(site) || address.Scheme == "file") return address;
            return new Uri(site.TrimEnd('/') + address.PathAndQuery);
        }
    }
}
