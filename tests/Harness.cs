using Microsoft.Win32;
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share Mono's registry, the environment, the "hl" process name and one X display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elderio.Tests {
    /// <summary>
    /// What the tests share: temporary folders, copies of the stand-ins in stubs/, the built exe
    /// run with mono, a process named hl, and the window pumped on the test's thread.
    /// </summary>
    public abstract class Harness : IDisposable {
        protected static readonly string Stubs = FindStubs(AppDomain.CurrentDomain.BaseDirectory);
        private readonly string root = Path.Combine(Path.GetTempPath(), "elderio-test-" + Guid.NewGuid().ToString("N"));
        private int folders;
        private Process runningGame;
        private FeedServer feed;

        /// <summary>Each test starts with no Steam registered.</summary>
        protected Harness() { ForgetSteam(); }

        private static void ForgetSteam() { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Valve\Steam", false); }

        private static string FindStubs(string folder) {
            string stubs = Path.Combine(folder, "stubs");
            return Directory.Exists(stubs) ? stubs : FindStubs(Path.GetDirectoryName(folder.TrimEnd('/')));
        }

        protected string Temp() {
            string folder = Path.Combine(root, (++folders).ToString());
            Directory.CreateDirectory(folder);
            return folder;
        }

        protected static void CopyTree(string from, string to) {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) { File.Copy(file, Path.Combine(to, Path.GetFileName(file))); }
            foreach (string child in Directory.GetDirectories(from)) { CopyTree(child, Path.Combine(to, Path.GetFileName(child))); }
        }

        /// <summary>A copy of the Steam stand-in, with its game, registered as Steam.</summary>
        protected string RegisterSteam() {
            string steam = Temp();
            CopyTree(Path.Combine(Stubs, "steam"), steam);
            // What the stand-in logged when it was tried by hand is not this test's.
            File.Delete(SteamLog(steam));
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam")) {
                key.SetValue("SteamExe", Path.Combine(steam, "steam.exe"));
                // Mono writes its registry to disk later unless asked; the exe run by a test reads it from there.
                key.Flush();
            }
            return steam;
        }

        protected static string SteamGame(string steam) { return Path.Combine(steam, "steamapps", "common", "cs16"); }

        protected static string Menu(string game) { return Path.Combine(game, "cstrike", "resource", "GameMenu.res"); }

        protected static string SteamLog(string steam) { return Path.Combine(steam, "steam.log"); }

        /// <summary>An install folder as the Game Setup lays it out: the built exe and, if asked, the Internet component.</summary>
        protected string InstallFolder(bool browser) {
            string install = Temp();
            File.Copy(typeof(GameClient).Assembly.Location, Path.Combine(install, "Elderio.exe"));
            if (browser) { File.Copy(Path.Combine(Stubs, "ElderioBrowser.dll"), Path.Combine(install, "ElderioBrowser.dll")); }
            return install;
        }

        protected static int Run(string install, params string[] arguments) {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(install, "Elderio.exe") + "\" " +
                string.Join(" ", arguments.Select(argument => "\"" + argument + "\""))) { UseShellExecute = false };
            using (Process process = Process.Start(start)) {
                Assert.True(process.WaitForExit(60000), "the exe did not exit");
                return process.ExitCode;
            }
        }

        protected FeedServer Serve(Func<NameValueCollection, string> answer) { return feed = new FeedServer(answer); }

        protected static Server Online(string ip, bool boosted = false, string map = "de_dust2") {
            return new Server { name = "Server " + ip, ip = ip, port = 27015, map = map, players = 5, capacity = 32, online = true, boosted = boosted };
        }

        /// <summary>The line that a stand-in logged, once it has written it.</summary>
        protected static string LogLine(string log) {
            Until(() => File.Exists(log) && File.ReadAllText(log).EndsWith("\n"));
            return File.ReadAllText(log).Trim();
        }

        /// <summary>"The game is running": a copy of sleep named hl.</summary>
        protected void StartGame() {
            string hlPath = Path.Combine(Temp(), "hl");
            File.Copy("/bin/sleep", hlPath);
            runningGame = Process.Start(new ProcessStartInfo(hlPath, "120") { UseShellExecute = false });
            Until(GameClient.IsRunning);
        }

        protected void StopGame() {
            if (runningGame != null && !runningGame.HasExited) { runningGame.Kill(); runningGame.WaitForExit(); }
        }

        protected static void Until(Func<bool> done, int seconds = 20) {
            var clock = Stopwatch.StartNew();
            while (!done()) {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        internal static Launcher OpenWindow() {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var launcher = new Launcher(false);
            launcher.Show();
            // The first read of the feed has ended once the status shows its outcome.
            Until(() => Find<Label>(launcher, label => label.Text == "تعذّر تحميل القائمة" || label.Text == "لا توجد نتائج" ||
                Regex.IsMatch(label.Text, @"\A\d+ / \d+\z")) != null);
            return launcher;
        }

        protected static T Find<T>(Control parent, string text) where T : Control {
            return Find<T>(parent, control => control.Text == text);
        }

        protected static T Find<T>(Control parent, Func<T, bool> match) where T : Control {
            foreach (Control control in parent.Controls) {
                T found = control is T && match((T)control) ? (T)control : Find(control, match);
                if (found != null) { return found; }
            }
            return null;
        }

        public void Dispose() {
            if (feed != null) { feed.Dispose(); }
            StopGame();
            ForgetSteam();
            if (Directory.Exists(root)) { Directory.Delete(root, true); }
        }
    }
}
