/*
 * Runs the program's command-line switches against an install folder and checks the exit code plus
 * the files each switch leaves behind. Most tests take one of two routes: import the stub game
 * from a registered Steam library first, or start with a fresh install folder. The tests use the
 * game helpers in two ways: StartGame and StopGame make a switch refuse or succeed, and the feed
 * tests use Serve to choose what the program reads. The exit codes show the pattern: 0 for
 * success, 2 for a game or feed that does not qualify, and 3 when a switch refuses to act.
 */
using System.IO;
using Xunit;

namespace Elderio.Tests {
    /// <summary>The switches of Program.Main, run with mono on a copy of the exe in an install folder.</summary>
    public class CommandLineTests : Harness {
        /// <summary>
        /// Returns an install folder that already holds the game imported from a freshly registered
        /// Steam library; the browser flag is passed through to InstallFolder.
        /// </summary>
        private string ImportedGame(bool browser) {
            string install = InstallFolder(browser);
            GameContent.Import(SteamGame(RegisterSteam()), install);
            return install;
        }

        [Fact]
        public void SelfTestPasses() {
            Assert.Equal(0, Run(InstallFolder(false), "--self-test"));
        }

        [Fact]
        public void CheckGameAcceptsOnlyACompleteSupportedGame() {
            string install = InstallFolder(false);
            // The stub game under Stubs/steam is accepted with 0, while the install folder itself,
            // which holds no game, gives 2.
            Assert.Equal(0, Run(install, "--check-game", SteamGame(Path.Combine(Stubs, "steam"))));
            Assert.Equal(2, Run(install, "--check-game", install));
        }

        [Fact]
        public void GameClosedIsThreeWhileHlRuns() {
            string install = InstallFolder(false);
            // With no game process, the switch answers 0, and starting the game flips it to 3.
            Assert.Equal(0, Run(install, "--game-closed"));
            StartGame();
            Assert.Equal(3, Run(install, "--game-closed"));
        }

        [Fact]
        public void ImportGameCopiesTheGameOnceAndLogsAFailure() {
            string install = InstallFolder(false), source = SteamGame(RegisterSteam());
            // The first import succeeds, copies a complete game into install/Game and writes the
            // game-install.json record.
            Assert.Equal(0, Run(install, "--import-game", source));
            Assert.True(GameContent.Complete(Path.Combine(install, "Game")));
            Assert.True(File.Exists(Path.Combine(install, "game-install.json")));
            // A second import into the same folder is refused with 3, and the reason goes into
            // game-import.log instead of the console.
            Assert.Equal(3, Run(install, "--import-game", source));
            Assert.Contains("already contains a game", File.ReadAllText(Path.Combine(install, "game-import.log")));
        }

        [Fact]
        public void InstallBrowserSwapsTheBrowserInAndWritesTheLiveMenu() {
            string install = ImportedGame(true), servers = Path.Combine(install, "Game", "platform", "servers");
            string original = File.ReadAllText(Path.Combine(servers, "ServerBrowser.dll"));
            // A swap that fails on the first install leaves no backup that blocks the next one.
            Directory.CreateDirectory(Path.Combine(servers, "ServerBrowser.dll.elderio-previous"));
            Assert.Equal(3, Run(install, "--install-browser"));
            Directory.Delete(Path.Combine(servers, "ServerBrowser.dll.elderio-previous"));
            Assert.Equal(0, Run(install, "--install-browser"));
            // After the swap, the live ServerBrowser.dll is byte for byte the stub browser, and
            // the game's own dll is kept as ServerBrowser.elderio-original.dll.
            Assert.Equal(File.ReadAllText(Path.Combine(Stubs, "ElderioBrowser.dll")), File.ReadAllText(Path.Combine(servers, "ServerBrowser.dll")));
            Assert.Equal(original, File.ReadAllText(Path.Combine(servers, "ServerBrowser.elderio-original.dll")));
            Assert.True(File.Exists(Path.Combine(install, "native-browser.json")));
            // Installing the browser also rewrites the game menu so that it opens the server
            // browser instead of listing connect commands.
            string menu = File.ReadAllText(Menu(Path.Combine(install, "Game")));
            Assert.Contains("OpenServerBrowser", menu);
            Assert.DoesNotContain("engine connect", menu);

            // A browser install folder with no imported game gives 3 and still writes the import
            // log.
            string empty = InstallFolder(true);
            Assert.Equal(3, Run(empty, "--install-browser"));
            Assert.True(File.Exists(Path.Combine(empty, "game-import.log")));
        }

        [Fact]
        public void FindGameWritesTheGameFoundOrNothing() {
            string install = InstallFolder(false), found = Path.Combine(install, "found.txt");
            // With no Steam registered, the switch still exits 0 and writes an empty file instead
            // of failing.
            Assert.Equal(0, Run(install, "--find-game", found));
            Assert.Equal("", File.ReadAllText(found));
            string steam = RegisterSteam();
            Assert.Equal(0, Run(install, "--find-game", found));
            Assert.Equal(SteamGame(steam), File.ReadAllText(found));
        }

        [Fact]
        public void RemoveGameUndoesTheImportUnlessTheGameRuns() {
            string install = ImportedGame(true);
            Assert.Equal(0, Run(install, "--install-browser"));
            StartGame();
            // Removal is refused with 3 while the game runs and nothing is touched; after StopGame
            // it deletes the Game folder and both records.
            Assert.Equal(3, Run(install, "--remove-game"));
            StopGame();
            Assert.Equal(0, Run(install, "--remove-game"));
            Assert.False(Directory.Exists(Path.Combine(install, "Game")));
            Assert.False(File.Exists(Path.Combine(install, "game-install.json")));
            Assert.False(File.Exists(Path.Combine(install, "native-browser.json")));
        }

        [Fact]
        public void RestoreMenuPutsTheOriginalBackAndFailsWhileTheGameRuns() {
            string install = InstallFolder(false), game = SteamGame(RegisterSteam());
            string menu = Menu(game);
            Directory.CreateDirectory(Path.GetDirectoryName(menu));
            File.WriteAllText(menu, "original");
            NetworkMenu.Install(game, new Server[0]);
            StartGame();
            // The restore attempted while the game runs is expected to give 1, unlike the 3 of the
            // other switches that refuse a running game.
            Assert.Equal(1, Run(install, "--restore-menu"));
            StopGame();
            Assert.Equal(0, Run(install, "--restore-menu"));
            Assert.Equal("original", File.ReadAllText(menu));
            Assert.False(NetworkMenu.IsInstalled(game));
        }
    
        [Fact]
        public void PlayRefreshesTheMenuFromTheFeedThenStartsTheGame() {
            string steam = RegisterSteam();
            FeedServer feed = Serve(query => FeedServer.Catalogue(1, 1, Online("203.0.113.1", true)));
            // One run of --play reads only the boosted first page with an empty query, writes its
            // server into the menu, then launches through Steam.
            Assert.Equal(0, Run(InstallFolder(false), "--play"));
            Assert.Equal(new[] { "/?view=api&page=1&q=&boosted=1" }, feed.Requests);
            Assert.Contains("engine connect 203.0.113.1:27015", File.ReadAllText(Menu(SteamGame(steam))));
            Assert.Equal("steam.exe -applaunch 10", LogLine(SteamLog(steam)));
        }

        [Fact]
        public void CheckLiveNeedsAnOnlineServerWithAnAddressAndAMap() {
            string install = InstallFolder(false);
            // Each of these three servers fails one check: the first is marked offline below, the
            // second has an empty map, and the third address has a leading zero, which is not
            // canonical IPv4. A feed that holds only these gives 2.
            Server offline = Online("203.0.113.1"), noMap = Online("203.0.113.2", false, ""), noAddress = Online("203.0.113.03");
            offline.online = false;
            FeedServer feed = Serve(query => FeedServer.Catalogue(1, 1, offline, noMap, noAddress));
            Assert.Equal(2, Run(install, "--check-live"));
            feed.Answer = query => FeedServer.Catalogue(1, 1, Online("203.0.113.4"));
            Assert.Equal(0, Run(install, "--check-live"));
            feed.Answer = query => null;
            // A null answer makes the feed reply 500, and the switch reports that with 1 rather
            // than 2.
            Assert.Equal(1, Run(install, "--check-live"));
        }
    }
}
