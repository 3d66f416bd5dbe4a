/*
 * Opens the real Launcher window and drives its grid, buttons, checkbox and search box the way a
 * user would. The tests then check the feed requests, the labels, the menu file, the Steam launch
 * log and the clipboard. Actions that reload the list finish asynchronously, so each test waits
 * with Until for a label, a request count or file content before asserting. Find locates controls
 * either by their visible text or by a predicate, so the Arabic strings are the exact captions the
 * window shows.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Elderio.Tests {
    /// <summary>The real Launcher under Xvfb, driven through its controls as a user would.</summary>
    public class WindowTests : Harness {
        /// <summary>
        /// Returns the first DataGridView in the window, because the predicate accepts any grid.
        /// </summary>
        private static DataGridView Grid(Launcher launcher) { return Find<DataGridView>(launcher, grid => true); }

        private static string[] Cells(DataGridViewRow row) { return row.Cells.Cast<DataGridViewCell>().Select(cell => (string)cell.Value).ToArray(); }

        private static Launcher OpenOnSecondRow() {
            Launcher launcher = OpenWindow();
            // Selecting row 1 makes the join and copy buttons act on the second server, so a test
            // can tell the selection apart from the default first row.
            Grid(launcher).CurrentCell = Grid(launcher).Rows[1].Cells[0];
            return launcher;
        }

        [Fact]
        public void ServerListFillsFromPageOneOfTheFeed() {
            FeedServer feed = Serve(query => FeedServer.Catalogue(1, 2, Online("203.0.113.1", true),
                new Server { name = "Offline", ip = "203.0.113.2", port = 27016, map = "de_nuke", boost_until = 1 },
                new Server { name = "No address", ip = "203.0.113.03", port = 27015, online = true }));
            using (Launcher launcher = OpenWindow()) {
                DataGridView grid = Grid(launcher);
                // Of the three servers, the one whose address has a leading zero gets no row. The
                // offline server is still listed and shows a dash for its players.
                Assert.Equal(2, grid.Rows.Count);
                Assert.Equal(new[] { "Server 203.0.113.1", "de_dust2", "5 / 32", "متصل", "203.0.113.1:27015", "BOOST" }, Cells(grid.Rows[0]));
                Assert.Equal(new[] { "Offline", "de_nuke", "—", "غير متصل", "203.0.113.2:27016", "BOOST" }, Cells(grid.Rows[1]));
                // The page label is page / pages taken from the reply, here 1 of 2.
                Assert.NotNull(Find<Label>(launcher, "1 / 2"));
                Assert.Equal(new[] { "/?view=api&page=1&q=" }, feed.Requests);
                feed.Answer = query => null;
                Find<Button>(launcher, "بحث / تحديث").PerformClick();
                // After a refresh is answered with 500, the window shows its load-failure label
                // instead of throwing.
                Until(() => Find<Label>(launcher, "تعذّر تحميل القائمة") != null);
            }
        }

        [Fact]
        public void SearchReadsPageOneWithTheTrimmedText() {
            // Any non-empty query gets an empty page, so the no-results label can only appear if
            // the trimmed text was actually sent.
            FeedServer feed = Serve(query => query["q"] == "" ? FeedServer.Catalogue(2, 2, Online("203.0.113.1")) : FeedServer.Catalogue(1, 1));
            using (Launcher launcher = OpenWindow()) {
                Find<TextBox>(launcher, box => true).Text = "  dust 2 ";
                Find<Button>(launcher, "بحث / تحديث").PerformClick();
                Until(() => Find<Label>(launcher, "لا توجد نتائج") != null);
                Assert.Equal("/?view=api&page=1&q=dust%202", feed.Requests.Last());
                Assert.Equal(0, Grid(launcher).Rows.Count);
            }
        }

        [Fact]
        public void BoostOnlyFilterAsksForBoostedAndIsLockedByTheBundledGame() {
            FeedServer feed = Serve(query => FeedServer.Catalogue(1, 1));
            using (Launcher launcher = OpenWindow()) {
                Find<CheckBox>(launcher, "Boost فقط").Checked = true;
                // Ticking the box triggers a second request by itself, with no button press, and
                // that request adds boosted=1.
                Until(() => feed.Requests.Length == 2);
                Assert.Equal("/?view=api&page=1&q=&boosted=1", feed.Requests[1]);
            }
            string bundled = AppDomain.CurrentDomain.BaseDirectory;
            // Importing a game into the test's own base directory makes the window treat the game
            // as bundled. In that case the filter is forced on and disabled, and the very first
            // request is already boosted.
            GameContent.Import(SteamGame(Path.Combine(Stubs, "steam")), bundled);
            try {
                using (Launcher launcher = OpenWindow()) {
                    CheckBox boostOnly = Find<CheckBox>(launcher, "Boost فقط");
                    Assert.True(boostOnly.Checked && !boostOnly.Enabled);
                    Assert.Equal("/?view=api&page=1&q=&boosted=1", feed.Requests.Last());
                }
            }
            finally {
                // The base directory is shared by every test in the run, so the imported game and
                // its record are removed even when an assertion fails.
                Directory.Delete(Path.Combine(bundled, "Game"), true);
                File.Delete(Path.Combine(bundled, "game-install.json"));
            }
        }

        [Fact]
        public void PagingFollowsThePageAndPagesOfTheReply() {
            // Each page's only server is 203.0.113.<page>, so the first grid row shows which page
            // was loaded.
            FeedServer feed = Serve(query => FeedServer.Catalogue(int.Parse(query["page"]), 3, Online("203.0.113." + query["page"])));
            using (Launcher launcher = OpenWindow()) {
                Button previous = Find<Button>(launcher, "السابق"), next = Find<Button>(launcher, "التالي");
                // On page 1 of 3 only next is enabled. On page 2, both buttons are enabled and the
                // grid holds that page's server.
                Assert.True(!previous.Enabled && next.Enabled);
                next.PerformClick();
                Until(() => Find<Label>(launcher, "2 / 3") != null);
                Assert.True(previous.Enabled && next.Enabled);
                Assert.Equal("/?view=api&page=2&q=", feed.Requests.Last());
                Assert.Equal("203.0.113.2:27015", Cells(Grid(launcher).Rows[0])[4]);
            }
        }

        [Fact]
        public void JoinStartsTheSelectedServerThroughSteam() {
            string steam = RegisterSteam();
            Serve(query => FeedServer.Catalogue(1, 1, Online("203.0.113.1"), Online("203.0.113.2")));
            using (Launcher launcher = OpenOnSecondRow()) {
                Find<Button>(launcher, "انضم عبر Steam").PerformClick();
                // Joining appends +connect with the selected row's address to the Steam launch of
                // the game.
                Assert.Equal("steam.exe -applaunch 10 +connect 203.0.113.2:27015", LogLine(SteamLog(steam)));
            }
        }

        [Fact]
        public void CopyPutsTheSelectedAddressOnTheClipboard() {
            Serve(query => FeedServer.Catalogue(1, 1, Online("203.0.113.1"), Online("203.0.113.2")));
            using (Launcher launcher = OpenOnSecondRow()) {
                Find<Button>(launcher, "نسخ العنوان").PerformClick();
                Assert.Equal("203.0.113.2:27015", Clipboard.GetText());
            }
        }

        /// <summary>Presses the button and closes the message box that it shows, as the user would.</summary>
        private static bool PressClosingMessageBox(Launcher launcher, Button button) {
            bool shown = false;
            // The WinForms timer ticks on the UI thread's message loop, which keeps running while
            // PerformClick shows a modal box. That is what lets the handler close the box and the
            // click return.
            using (var closer = new System.Windows.Forms.Timer { Interval = 100 }) {
                closer.Tick += (sender, args) => {
                    // Every open form other than the launcher counts as the box, so shown becomes
                    // true only if the click opened one.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(form => form != launcher).ToArray()) {
                        shown = true;
                        box.Close();
                    }
                };
                closer.Start();
                button.PerformClick();
            }
            return shown;
        }

        [Fact]
        public void RestoreKeepsAMenuChangedByHandAndSaysSo() {
            string game = SteamGame(RegisterSteam()), menu = Menu(game);
            Directory.CreateDirectory(Path.GetDirectoryName(menu));
            File.WriteAllText(menu, "original");
            NetworkMenu.Install(game, new Server[0]);
            Serve(query => FeedServer.Catalogue(1, 1, Online("203.0.113.1", true)));
            using (Launcher launcher = OpenWindow()) {
                // Waiting until the window has written the feed's server into the menu ensures the
                // edit below is made after the window's own install.
                Until(() => File.ReadAllText(menu).Contains("203.0.113.1:27015"));
                File.AppendAllText(menu, "edited");
                string edited = File.ReadAllText(menu);
                // Restore is refused, with a message, because the menu was edited. The window
                // stays open, the edited menu stays as it is, and the backup still holds the
                // original.
                Assert.True(PressClosingMessageBox(launcher, Find<Button>(launcher, "استعادة قائمة اللعبة")));
                Assert.True(launcher.Visible);
                Assert.Equal(edited, File.ReadAllText(menu));
                Assert.Equal("original", File.ReadAllText(menu + ".elderio-original"));
            }
        }

        [Fact]
        public void AMenuLinkedBeforeIsRefreshedAtStart() {
            string game = SteamGame(RegisterSteam()), menu = Menu(game);
            NetworkMenu.Install(game, new Server[0]);
            // Only a boosted query returns a server, so the menu gains the .1 connect line only if
            // startup refreshed it with boosted=1.
            FeedServer feed = Serve(query => query["boosted"] == "1" ? FeedServer.Catalogue(1, 1, Online("203.0.113.1", true)) : FeedServer.Catalogue(1, 1));
            using (Launcher launcher = OpenWindow()) {
                Until(() => File.ReadAllText(menu).Contains("engine connect 203.0.113.1:27015"));
                Assert.Contains("/?view=api&page=1&q=&boosted=1", feed.Requests);
            }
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
                // With no Steam registered at start, the status label asks for installation.
                // Registering afterwards is only noticed by the periodic recheck, which is why
                // Until is given 15 here, enough to outlast one ten-second interval.
                Assert.NotNull(Find<Label>(launcher, "يلزم تثبيت Steam وCounter-Strike 1.6"));
                RegisterSteam();
                Until(() => Find<Label>(launcher, "Counter-Strike 1.6 جاهزة للعب") != null, 15);
            }
        }
    }
}
