using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Elderio.Tests {
    /// <summary>The real Launcher under Xvfb, driven through its controls as a user would.</summary>
    public class WindowTests : Harness {
        private static string LogLine(string log) {
            Until(() => File.Exists(log) && File.ReadAllText(log).EndsWith("\n"));
            return File.ReadAllText(log).Trim();
        }

        [Fact]
        public void PlayStartsTheGameThroughSteam() {
            string steam = RegisterSteam();
            using (Launcher launcher = OpenWindow()) {
                Find<Button>(launcher, "تشغيل اللعبة").PerformClick();
                Assert.Equal("steam.exe -applaunch 10", LogLine(SteamLog(steam)));
            }
        }

        [Fact]
        public void GameStatusIsCheckedAgainEveryTenSeconds() {
            using (Launcher launcher = OpenWindow()) {
                Assert.NotNull(Find<Label>(launcher, "يلزم تثبيت Steam وCounter-Strike 1.6"));
                RegisterSteam();
                Until(() => Find<Label>(launcher, "Counter-Strike 1.6 جاهزة للعب") != null, 15);
            }
        }
    }
}
