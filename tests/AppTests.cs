/*
 * Checks the built exe. It must carry the loader DLL and a 32-pixel icon as resources, and an
 * installed copy started under Mono must write the loader into its data folder only when the file
 * is missing or has another size. Start launches that copy with HOME set to a fresh temporary
 * folder, then waits for the browser data folder to appear, which happens after the loader step.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace EllaNia.Tests
{
    public class AppTests
    {
        [Fact]
        public void ExeCarriesLoaderAndIcon()
        {
            byte[] loader = App.Resource("WebView2Loader.dll");
            // Every PE executable begins with the ASCII bytes MZ, and the null check below shows
            // that Resource returns null rather than throwing for an unknown name.
            Assert.Equal("MZ", System.Text.Encoding.ASCII.GetString(loader, 0, 2));
            Assert.Equal(32, App.AppIcon().Width);
            Assert.Null(App.Resource("Missing.dll"));
        }

        [Fact]
        public void InstalledCopyWritesLoaderOnlyWhenMissingOrOfAnotherSize()
        {
            string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string installed = Path.Combine(home, ".local", "share", "Programs", "ELLANIA", "ELLANIA.exe");
            string data = Path.Combine(home, ".local", "share", "ELLANIA");
            Directory.CreateDirectory(Path.GetDirectoryName(installed));
            File.Copy(typeof(App).Assembly.Location, installed);
            string loader = Path.Combine(data, "WebView2Loader.dll");
            string browser = Path.Combine(data, "WebView2");
            try
            {
                Start(home, installed, browser);
                Assert.Equal(App.Resource("WebView2Loader.dll"), File.ReadAllBytes(loader));
                // A zero-filled file of the same length: if the second run rewrote it, the
                // embedded bytes would be back. Deleting the WebView2 folder lets Start wait again
                // until the second run has passed the loader step.
                byte[] same = new byte[new FileInfo(loader).Length];
                File.WriteAllBytes(loader, same);
                Directory.Delete(browser);
                Start(home, installed, browser);
                Assert.Equal(same, File.ReadAllBytes(loader));
            }
            finally
            {
                Directory.Delete(home, true);
            }
        }

        // Runs the exe under Mono with the stand-ins until its browser has made its data folder,
        // which it does after the loader step.
        private static void Start(string home, string exe, string browser)
        {
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false };
            psi.EnvironmentVariables["HOME"] = home;
            // Removed so that an inherited value cannot move the data folder away from the
            // home/.local/share path this test builds and checks.
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            psi.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.Combine(root, "stubs", "kernel32");
            psi.EnvironmentVariables["MONO_PATH"] = AppDomain.CurrentDomain.BaseDirectory;
            using (Process process = Process.Start(psi))
            {
                // Polls at most 300 times at 100 ms, about 30 seconds, and stops early once the
                // folder exists or the process has ended. A process that is still running is then
                // killed, so each run ends before the next starts or the folder is deleted.
                for (int i = 0; i < 300 && !Directory.Exists(browser) && !process.HasExited; i++) Thread.Sleep(100);
                if (!process.HasExited) process.Kill();
                Assert.True(Directory.Exists(browser));
            }
        }
    }
}
