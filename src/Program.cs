/*
 * Turns the executable into a per-user, self-installing desktop window around a web portal. Main
 * first hooks assembly resolution to embedded resources. It then does one of three things: handles
 * the uninstall switch, copies itself into the per-user programs folder and starts that copy, or,
 * when already running from there, unpacks the native WebView2 loader and runs MainForm. Install
 * and Uninstall share the fixed paths and registry key held as App fields. MainForm keeps
 * navigation to the portal host inside its WebView2, hands other web and contact links to the
 * shell, and keeps window bounds in the user registry between runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace EllaNia
{
    internal static class App
    {
        /// <summary>
        /// Version is appended to the browser user agent and also written as DisplayVersion, so
        /// both change together.
        /// </summary>
        public const string Version = "1.1";
        public const string Host = "portal.autoservice.example";
        public const string Start = "https://portal.autoservice.example/app";

        /// <summary>
        /// Home is the install folder, and Installed is the single path Main treats as the real
        /// running copy.
        /// </summary>
        private static readonly string Home = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ELLANIA");
        private static readonly string Installed = Path.Combine(Home, "ELLANIA.exe");
        /// <summary>
        /// Data is kept apart from Home; it holds the extracted native loader and the WebView2 user
        /// data folder, and Uninstall removes it too.
        /// </summary>
        public static readonly string Data = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELLANIA");
        private const string Name = "ELLANIA";
        /// <summary>
        /// A key under HKCU lists the app among the user's installed programs without needing
        /// administrator rights.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ELLANIA";

        /// <summary>
        /// Used to load the native loader by full path from Data, so the module is already in the
        /// process before WebView2 needs it.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "LoadLibrary", CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string path);
        /// <summary>
        /// Called with the raw path including the stream suffix used in Install.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "DeleteFile", CharSet = CharSet.Unicode)]
        private static extern bool DeleteFile(string path);

        [STAThread]
        private static void Main(string[] args)
        {
            // Registered before anything else so assemblies embedded as resources, such as the
            // WebView2 ones, resolve when MainForm is first used. Returning null leaves the normal
            // load failure in place. Each assembly is loaded once and handed to every later request.
            Dictionary<string, Assembly> loaded = new Dictionary<string, Assembly>();
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object s, ResolveEventArgs e)
            {
                // The simple name keys both the cache and the resource, e.g.
                // "Microsoft.Web.WebView2.Core, Version=..., Culture=neutral" becomes
                // "Microsoft.Web.WebView2.Core.dll".
                string file = new AssemblyName(e.Name).Name + ".dll";
                if (!loaded.ContainsKey(file))
                {
                    byte[] bytes = Resource(file);
                    // A missing resource is cached as null as well, so later requests for it skip
                    // the resource lookup.
                    loaded[file] = bytes == null ? null : Assembly.Load(bytes);
                }
                return loaded[file];
            };
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string self = Assembly.GetExecutingAssembly().Location;
            // Checked before the location test, so running with --uninstall never installs,
            // whatever path it starts from.
            if (args.Length > 0 && args[0] == "--uninstall") { Uninstall(); return; }
            // Full paths are compared case-insensitively. Any copy outside Home installs, launches
            // the installed copy and exits, so only the installed copy ever opens the window.
            if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(Installed), StringComparison.OrdinalIgnoreCase))
            {
                // When Install fails it has already shown its error, and nothing is started.
                if (Install(self)) Process.Start(Installed);
                return;
            }
            Directory.CreateDirectory(Data);
            string loader = Path.Combine(Data, "WebView2Loader.dll");
            byte[] loaderBytes = Resource("WebView2Loader.dll");
            try
            {
                // The file is rewritten only when it is missing or differs in size; a same-size
                // file is left as it is. An IOException, such as another running instance holding
                // the file, leaves the existing file in use.
                if (!File.Exists(loader) || new FileInfo(loader).Length != loaderBytes.Length)
                    File.WriteAllBytes(loader, loaderBytes);
            }
            catch (IOException) { }
            LoadLibrary(loader);
            Application.Run(new MainForm());
        }

        public static byte[] Resource(string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (stream == null) return null;
                byte[] bytes = new byte[stream.Length];
                int at = 0;
                while (at < bytes.Length) at += stream.Read(bytes, at, bytes.Length - at);
                return bytes;
            }
        }

        public static Icon AppIcon()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico"))
                return new Icon(stream);
        }

        private static bool Install(string self)
        {
            try
            {
                // Running copies of the installed file are asked to close, and each is given up to
                // 5 seconds before the copy overwrites it. Processes whose module path cannot be
                // read are skipped by the empty catch.
                foreach (Process old in Process.GetProcessesByName(Name))
                {
                    try
                    {
                        if (string.Equals(old.MainModule.FileName, Installed, StringComparison.OrdinalIgnoreCase))
                        {
                            old.CloseMainWindow();
                            old.WaitForExit(5000);
                        }
                    }
                    catch (Exception) { }
                }
                Directory.CreateDirectory(Home);
                File.Copy(self, Installed, true);
                // Removes the download zone mark from the copied file, so the installed copy
                // carries no download origin.
                DeleteFile(Installed + ":Zone.Identifier");
                Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ELLANIA.lnk"));
                Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "ELLANIA.lnk"));
                // Any failure from the copy, shortcuts or registry falls to the catch below, shows
                // a message and makes Install return false.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey))
                {
                    key.SetValue("DisplayName", Name);
                    key.SetValue("DisplayVersion", Version);
                    key.SetValue("Publisher", "BELNOVEL Станция");
                    key.SetValue("DisplayIcon", Installed);
                    key.SetValue("InstallLocation", Home);
                    key.SetValue("URLInfoAbout", "https://portal.autoservice.example/");
                    // The quoted path plus --uninstall is what the system runs to remove the app,
                    // and Main routes that switch to Uninstall.
                    key.SetValue("UninstallString", "\"" + Installed + "\" --uninstall");
                    key.SetValue("NoModify", 1);
                    key.SetValue("NoRepair", 1);
                    // Size in kilobytes, e.g. 2,097,152 bytes gives 2048.
                    key.SetValue("EstimatedSize", (int)(new FileInfo(Installed).Length / 1024));
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось установить ELLANIA: " + ex.Message, Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        private static void Shortcut(string path)
        {
            // Shortcuts are built through the WScript.Shell COM object by late binding.
            // IconLocation ",0" picks the first icon in the executable.
            Type shell = Type.GetTypeFromProgID("WScript.Shell");
            object wshell = Activator.CreateInstance(shell);
            object link = shell.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, wshell, new object[] { path });
            Type t = link.GetType();
            t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { Installed });
            t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { Home });
            t.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, new object[] { Installed + ",0" });
            t.InvokeMember("Description", BindingFlags.SetProperty, null, link, new object[] { "CRM для автосервиса" });
            t.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
        }

        private static void Uninstall()
        {
            // Nothing is removed unless the user answers Yes.
            if (MessageBox.Show("Удалить программу ELLANIA с этого компьютера?\nВаши данные в CRM не пострадают — они хранятся на сервере.",
                Name, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ELLANIA.lnk"));
            TryDelete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "ELLANIA.lnk"));
            // Passing false means an already missing key raises no error.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            // A hidden cmd waits 2 seconds, then removes both folders. The wait lets this process
            // exit first, since its own executable inside Home cannot be deleted while it runs.
            ProcessStartInfo psi = new ProcessStartInfo("cmd.exe",
                "/c timeout /t 2 /nobreak >nul & rd /s /q \"" + Home + "\" & rd /s /q \"" + Data + "\"");
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            Process.Start(psi);
        }

        private static void TryDelete(string path)
        {
            try { File.Delete(path); } catch (Exception) { }
        }

        public static void OpenOutside(string url)
        {
            // Shell execution opens the URL, tel or mailto link in the user's default handler.
            // Failures are ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception) { }
        }
    }

    internal class MainForm : Form
    {
        private readonly WebView2 web = new WebView2();
        private const string Key = @"Software\ELLANIA";
        /// <summary>
        /// Set on the first close attempt, so the later Close calls from OnClosing pass straight
        /// through.
        /// </summary>
        private bool closing;

        public MainForm()
        {
            Text = "ELLANIA";
            Icon = App.AppIcon();
            BackColor = Color.FromArgb(11, 18, 32);
            MinimumSize = new Size(420, 500);
            Size = new Size(1280, 800);
            StartPosition = FormStartPosition.CenterScreen;
            RestoreWindow();
            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = BackColor;
            Controls.Add(web);
            // Init runs on Load, once the form exists, and is awaited inside the handler.
            Load += async delegate { await Init(); };
            FormClosing += OnClosing;
        }

        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            // If a close is already under way, or WebView2 never initialized, the form closes
            // normally.
            if (closing || web.CoreWebView2 == null) return;
            SaveWindow();
            // The first close is cancelled and the window hidden. The real close follows when the
            // browser process exits or after 5 seconds, whichever comes first; the exit handler is
            // attached before web is disposed.
            e.Cancel = true;
            closing = true;
            Hide();
            Timer fallback = new Timer { Interval = 5000 };
            web.CoreWebView2.Environment.BrowserProcessExited += delegate
            {
                // BeginInvoke runs Close on the form's own thread.
                BeginInvoke(new Action(delegate { fallback.Stop(); Close(); }));
            };
            fallback.Tick += delegate { fallback.Stop(); Close(); };
            fallback.Start();
            web.Dispose();
        }

        private async Task Init()
        {
            try
            {
                // A null browser folder uses the installed runtime. The user data folder under
                // Data is removed together with Data on uninstall.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(App.Data, "WebView2"));
                await web.EnsureCoreWebView2Async(env);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                if (MessageBox.Show("Для работы ELLANIA нужен компонент Microsoft Edge WebView2 (бесплатный, от Microsoft).\nОткрыть страницу загрузки?",
                    "ELLANIA", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    App.OpenOutside("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                // Without the runtime the form closes, and the rest of the setup is skipped.
                Close();
                return;
            }
            CoreWebView2 core = web.CoreWebView2;
            // A space, the app name and Version are added to the runtime's own agent string.
            core.Settings.UserAgent = core.Settings.UserAgent + " ELLANIA/" + App.Version;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.DocumentTitleChanged += delegate { Text = string.IsNullOrEmpty(core.DocumentTitle) ? "ELLANIA" : core.DocumentTitle; };
            // Absolute URIs outside Own are cancelled, and only External schemes are passed to the
            // shell. Relative or unparsable URIs are not cancelled here.
            core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
            {
                Uri uri;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) && !Own(uri))
                {
                    e.Cancel = true;
                    if (External(uri))
                        App.OpenOutside(e.Uri);
                }
            };
            core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e)
            {
                // Marking it handled stops any popup window. Own links load in this view, External
                // ones open outside, and anything else is dropped.
                e.Handled = true;
                Uri uri;
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out uri)) return;
                if (Own(uri)) core.Navigate(e.Uri);
                else if (External(uri)) App.OpenOutside(e.Uri);
            };
            core.Navigate(App.Start);
        }

        private static bool Own(Uri u)
        {
            // Only https on the exact host counts, so a subdomain or plain http on the same host
            // is cancelled and then opened outside as External.
            return (u.Scheme == "https" && u.Host == App.Host) ||
                u.Scheme == "about" || u.Scheme == "data" || u.Scheme == "blob";
        }

        private static bool External(Uri u)
        {
            return u.Scheme == "https" || u.Scheme == "http" || u.Scheme == "tel" || u.Scheme == "mailto";
        }

        private void RestoreWindow()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Key))
            {
                if (key == null) return;
                object value = key.GetValue("Bounds");
                if (value == null) return;
                // Stored as "x,y,width,height,maximized", e.g. "100,50,1280,800,1" restores a
                // 1280x800 window at (100,50) and maximizes it.
                string[] parts = value.ToString().Split(',');
                if (parts.Length != 5) return;
                Rectangle bounds = new Rectangle(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[3]));
                bool visible = false;
                // Bounds that touch no current screen, for example after a monitor is removed, or
                // that are smaller than MinimumSize, are ignored and the centered default stays.
                foreach (Screen screen in Screen.AllScreens)
                    if (screen.WorkingArea.IntersectsWith(bounds)) visible = true;
                if (!visible || bounds.Width < MinimumSize.Width || bounds.Height < MinimumSize.Height) return;
                StartPosition = FormStartPosition.Manual;
                Bounds = bounds;
                if (parts[4] == "1") WindowState = FormWindowState.Maximized;
            }
        }

        private void SaveWindow()
        {
            // When the window is maximized or minimized, RestoreBounds gives its normal size, so
            // the next restore has a usable rectangle.
            Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Key))
                key.SetValue("Bounds", string.Join(",", new int[] { bounds.X, bounds.Y, bounds.Width, bounds.Height, WindowState == FormWindowState.Maximized ? 1 : 0 }));
        }
    }
}
