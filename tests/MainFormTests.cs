using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Xunit;

namespace EllaNia.Tests
{
    // MainForm as the program makes it, shown, with the WebView2 stand-in serving a small site from
    // a temporary folder.
    public class MainFormTests
    {
        /// <summary>
        /// Runs once before the first test. The start page links to an own page and to a foreign
        /// site, both with target _blank, so clicking either goes through NewWindowRequested; the
        /// empty page has a blank title.
        /// </summary>
        static MainFormTests()
        {
            string site = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(site);
            File.WriteAllText(Path.Combine(site, "app"), "<title>Портал</title><a href=\"/orders\" target=\"_blank\">Заказы</a>"
                + "<a href=\"https://example.org/\" target=\"_blank\">Сайт</a>");
            File.WriteAllText(Path.Combine(site, "orders"), "<title>Заказы</title>");
            File.WriteAllText(Path.Combine(site, "empty"), "<title></title>");
            Environment.SetEnvironmentVariable("WEBVIEW2_STANDIN_SITE", new Uri(site).AbsoluteUri);
        }

        [Fact]
        public void StartPageLoadsAndTitleFollowsIt()
        {
            using (MainForm form = Shown())
            {
                Assert.Equal(new Size(1280, 800), form.Size);
                Assert.Equal("Портал", form.Text);
                Assert.Equal(2, Web(form).Controls[0].Controls.OfType<LinkLabel>().Count());
                // Its title element is empty, so DocumentTitle becomes an empty string, and the
                // form then falls back to ELLANIA as its text.
                Web(form).CoreWebView2.Navigate("https://portal.autoservice.example/empty");
                Assert.Equal("ELLANIA", form.Text);
            }
        }

        [Fact]
        public void UserAgentCarriesAppTokenAndToolsAreOff()
        {
            using (MainForm form = Shown())
            {
                CoreWebView2Settings settings = Web(form).CoreWebView2.Settings;
                // The app token must be the last thing in the agent string and must follow a
                // character that is not a space.
                Assert.Matches(@"\S ELLANIA/1\.1$", settings.UserAgent);
                Assert.False(settings.AreDevToolsEnabled);
                Assert.False(settings.IsStatusBarEnabled);
            }
        }

        [Fact]
        public void OnlyOwnAddressesLoadInTheWindow()
        {
            using (MainForm form = Shown())
            {
                CoreWebView2 core = Web(form).CoreWebView2;
                List<string> cancelled = new List<string>();
                // Subscribed after the form's own handler, so it sees the Cancel value that
                // handler has already set.
                core.NavigationStarting += (s, e) => { if (e.Cancel) cancelled.Add(e.Uri); };
                string[] foreign = { "https://sub.portal.autoservice.example/", "http://portal.autoservice.example/app", "tel:+100", "mailto:a@b.example", "ftp://files.example/" };
                foreach (string uri in foreign.Concat(new[] { "https://portal.autoservice.example/orders", "about:blank" }))
                    core.Navigate(uri);
                Assert.Equal(foreign, cancelled);
                Assert.Equal("about:blank", form.Text);
            }
        }

        [Fact]
        public void NewWindowRequestsNeverOpenAPopup()
        {
            using (MainForm form = Shown())
            {
                List<bool> handled = new List<bool>();
                Web(form).CoreWebView2.NewWindowRequested += (s, e) => handled.Add(e.Handled);
                // Сайт points to another site, and the title stays Портал, so it was not loaded in
                // the window; Заказы points to an own page and ends up loaded in place.
                Click(form, "Сайт");
                Assert.Equal("Портал", form.Text);
                Click(form, "Заказы");
                Assert.Equal("Заказы", form.Text);
                // Both requests reach the test's handler with Handled already true, because that
                // handler was added after the form's.
                Assert.Equal(new[] { true, true }, handled);
            }
        }

        [Fact]
        public void BoundsAreSavedOnCloseAndRestored()
        {
            MainForm form = Shown();
            form.Bounds = new Rectangle(100, 50, 900, 700);
            form.Close();
            // The form is disposed only after the browser exit arrives through the message queue,
            // so messages are pumped until then.
            Pump(() => form.IsDisposed);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\ELLANIA"))
                Assert.Equal("100,50,900,700,0", key.GetValue("Bounds"));
            using (form = new MainForm())
                Assert.Equal(new Rectangle(100, 50, 900, 700), form.Bounds);
            // A position far off every screen and a width of 400 are both rejected, so the form
            // falls back to centring at the default 1280 by 800.
            foreach (string ignored in new[] { "-5000,-5000,900,700,0", "100,50,400,700,0" })
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\ELLANIA"))
                    key.SetValue("Bounds", ignored);
                using (form = new MainForm())
                {
                    Assert.Equal(FormStartPosition.CenterScreen, form.StartPosition);
                    Assert.Equal(new Size(1280, 800), form.Size);
                }
            }
        }

        [Fact]
        public void FirstCloseHidesUntilBrowserProcessExits()
        {
            MainForm form = Shown();
            form.Close();
            // The first Close only hides the form; disposal comes later, once BrowserProcessExited
            // is delivered through the message loop that Pump runs.
            Assert.False(form.Visible);
            Assert.False(form.IsDisposed);
            // Well before the 5-second fallback.
            Pump(() => form.IsDisposed);
            Assert.True(form.IsDisposed);
        }

        private static MainForm Shown()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\ELLANIA", false);
            MainForm form = new MainForm();
            form.Show();
            // Pumps messages until the form has set up the core; Pump gives up silently, so a
            // later assertion is what reports a failure.
            Pump(() => Web(form).CoreWebView2 != null);
            return form;
        }

        private static WebView2 Web(MainForm form)
        {
            return form.Controls.OfType<WebView2>().Single();
        }

        private static void Click(MainForm form, string text)
        {
            LinkLabel link = Web(form).Controls[0].Controls.OfType<LinkLabel>().Single(l => l.Text == text);
            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
        }

        private static void Pump(Func<bool> done)
        {
            // At most 200 rounds of 10 ms each, about 2 seconds in all; callers assert afterwards,
            // because running out of rounds is not reported here.
            for (int i = 0; i < 200 && !done(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }
}
