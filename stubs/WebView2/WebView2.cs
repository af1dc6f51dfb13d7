// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2, the control that hosts the WebView2
// runtime: in place of the rendered page it shows the page's links, one LinkLabel each.
using System;
using System.Drawing;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly FlowLayoutPanel page = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoScroll = true };

        public WebView2()
        {
            Controls.Add(page);
        }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// A null environment stays null here and the task is already complete, whereas the real
        /// call creates a default environment and finishes asynchronously.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            CoreWebView2 = new CoreWebView2(environment, Show);
            return Task.FromResult(0);
        }

        private void Show(Uri address, string html)
        {
            page.Controls.Clear();
            MatchCollection anchors = Regex.Matches(html, "<a\\s([^>]*?)href\\s*=\\s*[\"']([^\"']*)[\"']([^>]*)>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (anchors.Count == 0)
                page.Controls.Add(new Label { Text = PlainText(html), AutoSize = true });
            foreach (Match anchor in anchors)
            {
                LinkLabel link = new LinkLabel { Text = PlainText(anchor.Groups[4].Value).Trim(), AutoSize = true };
                Uri target = new Uri(address, WebUtility.HtmlDecode(anchor.Groups[2].Value));
                bool blank = Regex.IsMatch(anchor.Groups[1].Value + anchor.Groups[3].Value, "target\\s*=\\s*[\"']?_blank", RegexOptions.IgnoreCase);
                link.LinkClicked += delegate
                {
                    if (blank) CoreWebView2.RequestNewWindow(target.AbsoluteUri);
                    else CoreWebView2.Navigate(target.AbsoluteUri);
                };
                page.Controls.Add(link);
            }
        }

        private static string PlainText(string html)
        {
            return WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", ""));
        }

        /// <summary>
        /// The browser process exits with the control: BrowserProcessExited is posted to the UI
        /// thread, through the control's parent, after Dispose returns.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            Control host = Parent;
            base.Dispose(disposing);
            if (disposing && CoreWebView2 != null && host != null && host.IsHandleCreated)
                host.BeginInvoke(new Action(CoreWebView2.Environment.Exited));
        }
    }
}
