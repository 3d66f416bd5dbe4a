/*
 * Calls the rules behind the command-line jobs and the window directly, without starting a
 * process. These rules cover checks on server addresses and feed queries, finding the game through
 * Steam library folders, and rendering the menu. They also cover the three changes made to a game
 * folder and how each is undone: importing the game, installing the menu, and swapping the browser
 * dll. Each change keeps a backup or a record, refuses to proceed when that backup or the live
 * file no longer matches what it wrote, and leaves files changed by hand in place.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Elderio.Tests {
    /// <summary>The rules that the jobs rest on, called in-process.</summary>
    public class RuleTests : Harness {
        [Fact]
        public void ServerAddressIsCanonicalIPv4WithAPortInRange() {
            // The address is ip:port only for a dotted-quad IPv4 address with no leading zeros and
            // a port from 1 to 65535. A leading zero, an IPv6 address, port 0 or port 65536 all
            // give null.
            Assert.Equal("203.0.113.5:65535", new Server { ip = "203.0.113.5", port = 65535 }.Address);
            Assert.Null(new Server { ip = "203.0.113.05", port = 27015 }.Address);
            Assert.Null(new Server { ip = "::1", port = 27015 }.Address);
            Assert.Null(new Server { ip = "203.0.113.5", port = 0 }.Address);
            Assert.Null(new Server { ip = "203.0.113.5", port = 65536 }.Address);
        }

        [Fact]
        public async Task FeedReadBuildsTheQueryAndRefusesOtherReplies() {
            FeedServer feed = Serve(query => FeedServer.Catalogue(1, 1));
            using (var client = Feed.CreateClient()) {
                // Page 0 is sent as page 1, and the text is trimmed then escaped, so "  de dust&x
                // " becomes q=de%20dust%26x. Passing true adds &boosted=1, and an empty query is
                // still sent as q=.
                await Feed.Read(client, 0, "  de dust&x ", false);
                await Feed.Read(client, 2, "", true);
                Assert.Equal(new[] { "/?view=api&page=1&q=de%20dust%26x", "/?view=api&page=2&q=&boosted=1" }, feed.Requests);
                // A reply for another game is refused, and so is a cstrike reply with no servers
                // array; both throw InvalidDataException.
                feed.Answer = query => "{\"game\":\"valve\",\"servers\":[]}";
                await Assert.ThrowsAsync<InvalidDataException>(() => Feed.Read(client, 1, "", false));
                feed.Answer = query => "{\"game\":\"cstrike\"}";
                await Assert.ThrowsAsync<InvalidDataException>(() => Feed.Read(client, 1, "", false));
            }
        }

        [Fact]
        public void JoinRefusesAnythingButIpAndPort() {
            // Extra console text after the port is refused, and so is a non-canonical octet, so
            // only a plain ip:port reaches the connect command.
            foreach (string address in new[] { "203.0.113.5:27015 +quit", "203.0.113.05:27015" }) {
                Assert.Throws<ArgumentException>(() => GameClient.Join(address));
            }
        }

        [Fact]
        public void GameDirectoryFollowsTheLibraryFoldersAndStateFlags() {
            string steam = RegisterSteam(), library = Temp(), manifest = Path.Combine(library, "steamapps", "appmanifest_10.acf");
            // Moving steamapps to another root leaves the Steam folder with an empty steamapps, so
            // the game cannot be found until libraryfolders.vdf names the new root.
            Directory.Move(Path.Combine(steam, "steamapps"), Path.Combine(library, "steamapps"));
            Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
            Assert.Null(GameClient.GameDirectory());
            File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"), "\"libraryfolders\"\n{\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"" + library + "\"\n\t}\n}\n");
            Assert.Equal(SteamGame(library), GameClient.GameDirectory());
            // Changing the manifest's StateFlags from 4 to 2 makes the lookup give null again even
            // though the files are still there.
            File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("\"StateFlags\"\t\t\"4\"", "\"StateFlags\"\t\t\"2\""));
            Assert.Null(GameClient.GameDirectory());
        }

        [Fact]
        public void LocateGameStaysDirectlyUnderCommon() {
            string library = Temp(), steamapps = Path.Combine(library, "steamapps");
            CopyTree(SteamGame(Path.Combine(Stubs, "steam")), Path.Combine(steamapps, "common", "cs16"));
            // A second copy of the game sits directly in steamapps, yet the lookup only answers
            // the folder under common, and a name of ".." gives null rather than climbing out of
            // common.
            CopyTree(Path.Combine(steamapps, "common", "cs16"), steamapps);
            Assert.Equal(Path.Combine(steamapps, "common", "cs16"), GameClient.LocateGame(library, "cs16"));
            Assert.Null(GameClient.LocateGame(library, ".."));
        }

        [Fact]
        public void RenderListsAtMostSixDistinctServersWithTheirLabels() {
            // These nine entries cover each case: the first is boosted and offline, and its map
            // contains quotes. The second repeats its address, the third has no valid address, and
            // the fourth has a 26-letter map. The servers .3 to .7 then check the limit.
            var servers = new[] {
                new Server { ip = "203.0.113.1", port = 27015, map = "de_dust2\" \"x", online = false, boost_until = 1 },
                Online("203.0.113.1", true), Online("not an address", true),
                new Server { ip = "203.0.113.2", port = 27015, map = "abcdefghijklmnopqrstuvwxyz", online = true },
                Online("203.0.113.3", true), Online("203.0.113.4", true), Online("203.0.113.5", true), Online("203.0.113.6", true), Online("203.0.113.7", true)
            };
            string menu = NetworkMenu.Render(servers);
            // The first entry keeps the .1 address and its duplicate is dropped, the invalid one
            // is skipped, and .2 to .6 fill the list, so there are exactly six connect lines and
            // .7 is left out.
            Assert.Equal(6, Regex.Matches(menu, "engine connect").Count);
            // The label joins the parts with " | ". A boosted server gets the BOOST prefix and an
            // offline one gets OFFLINE. Quotes and spaces are removed from the map, so de_dust2"
            // "x becomes de_dust2x.
            Assert.Contains("\"ELDERIO BOOST | 203.0.113.1:27015 | OFFLINE | de_dust2x\"", menu);
            // Maps are cut to 20 characters, so the 26-letter alphabet ends at t.
            Assert.Contains("\"ELDERIO | 203.0.113.2:27015 | abcdefghijklmnopqrst\"", menu);
            Assert.Contains("203.0.113.6:27015", menu);
            Assert.DoesNotContain("203.0.113.7", menu);
            // With the second argument set to true, the render contains no connect lines at all.
            Assert.DoesNotContain("engine connect", NetworkMenu.Render(servers, true));
        }

        [Fact]
        public void MenuInstallAndRestoreKeepTheOriginal() {
            string game = SteamGame(RegisterSteam()), menu = Menu(game);
            NetworkMenu.Install(game, new[] { Online("203.0.113.1", true) });
            Assert.Contains("203.0.113.1:27015", File.ReadAllText(menu));
            // Installing again over a menu this code wrote is allowed. When no menu existed before
            // the first install, Restore deletes the file instead of writing one back.
            NetworkMenu.Install(game, new[] { Online("203.0.113.2", true) });
            NetworkMenu.Restore(game);
            Assert.False(File.Exists(menu));

            File.WriteAllText(menu, "original");
            NetworkMenu.Install(game, new Server[0]);
            // An existing menu is copied to the .elderio-original backup on install; restore puts
            // it back and removes the backup, leaving only the menu in the folder.
            Assert.Equal("original", File.ReadAllText(menu + ".elderio-original"));
            NetworkMenu.Restore(game);
            Assert.Equal("original", File.ReadAllText(menu));
            Assert.Equal(new[] { menu }, Directory.GetFiles(Path.GetDirectoryName(menu)));
        }

        [Fact]
        public void MenuChangedOutsideIsRefusedAndKept() {
            string game = SteamGame(RegisterSteam()), menu = Menu(game);
            NetworkMenu.Install(game, new Server[0]);
            File.AppendAllText(menu, "edited");
            // Once the installed menu is edited, both Restore and a new Install throw, and the
            // edit stays in the file.
            Assert.Throws<InvalidDataException>(() => NetworkMenu.Restore(game));
            Assert.Throws<InvalidDataException>(() => NetworkMenu.Install(game, new Server[0]));
            Assert.EndsWith("edited", File.ReadAllText(menu));

            string other = SteamGame(RegisterSteam()), backup = Menu(other) + ".elderio-original";
            Directory.CreateDirectory(Path.GetDirectoryName(backup));
            File.WriteAllText(backup, "someone else's");
            // A backup that this code did not write blocks Install before any menu exists.
            Assert.Throws<InvalidDataException>(() => NetworkMenu.Install(other, new Server[0]));
            File.WriteAllText(Menu(other), "original");
            File.Delete(backup);
            NetworkMenu.Install(other, new Server[0]);
            // Changing the backup after a valid install makes Restore throw rather than write that
            // content back.
            File.WriteAllText(backup, "changed");
            Assert.Throws<InvalidDataException>(() => NetworkMenu.Restore(other));
        }

        [Fact]
        public void ImportCopiesOnlyTheGameFoldersIntoANewGameFolder() {
            string source = Temp(), install = Temp();
            CopyTree(SteamGame(Path.Combine(Stubs, "steam")), source);
            Directory.CreateDirectory(Path.Combine(source, "screenshots"));
            File.WriteAllText(Path.Combine(source, "screenshots", "a.bmp"), "a");
            // Importing into a folder inside the source is refused before anything is copied.
            Assert.Throws<InvalidDataException>(() => GameContent.Import(source, Path.Combine(source, "inside")));
            // Only the game's own folders are copied, so screenshots stays behind. The record
            // lists copied files by relative path with forward slashes, such as
            // cstrike/dlls/mp.dll, and a second import into the same folder throws.
            Assert.Equal(1, GameContent.Import(source, install));
            Assert.False(Directory.Exists(Path.Combine(install, "Game", "screenshots")));
            Assert.Contains("\"cstrike/dlls/mp.dll\"", File.ReadAllText(Path.Combine(install, "game-install.json")));
            Assert.Throws<InvalidDataException>(() => GameContent.Import(source, install));
        }

        [Fact]
        public void RemoveKeepsChangedFiles() {
            string install = Temp(), game = Path.Combine(install, "Game");
            GameContent.Import(SteamGame(Path.Combine(Stubs, "steam")), install);
            File.AppendAllText(Path.Combine(game, "cstrike", "liblist.gam"), "changed");
            GameContent.Remove(install);
            // Remove deletes only the files that still match the record, so the edited liblist.gam
            // is the only file left. The record is deleted anyway.
            Assert.Equal(new[] { Path.Combine(game, "cstrike", "liblist.gam") }, Directory.GetFiles(game, "*", SearchOption.AllDirectories));
            Assert.False(File.Exists(Path.Combine(install, "game-install.json")));
        }

        [Fact]
        public void BrowserInstallIsRecordedVerifiableAndRestored() {
            string install = Temp(), game = Path.Combine(install, "Game"), record = Path.Combine(install, "native-browser.json");
            string browser = Path.Combine(game, "platform", "servers", "ServerBrowser.dll"), original = File.ReadAllText(Path.Combine(SteamGame(Path.Combine(Stubs, "steam")), "platform", "servers", "ServerBrowser.dll"));
            GameContent.Import(SteamGame(Path.Combine(Stubs, "steam")), install);
            File.Copy(Path.Combine(Stubs, "ElderioBrowser.dll"), Path.Combine(install, "ElderioBrowser.dll"));
            NativeBrowser.Install(install);
            string written = File.ReadAllText(record);
            // All matches, so the second install returns before it would see the leftover.
            File.WriteAllText(browser + ".elderio-new", "leftover");
            // A second install finds the dll and its record already matching and returns
            // unchanged, so the leftover .elderio-new file is never looked at and the record is
            // not rewritten.
            NativeBrowser.Install(install);
            Assert.Equal(written, File.ReadAllText(record));
            Assert.True(NativeBrowser.CompatibleGame(game));
            File.AppendAllText(browser, "changed");
            // CompatibleGame turns false as soon as the live dll differs from the installed
            // browser. After that, Restore and Install both throw.
            Assert.False(NativeBrowser.CompatibleGame(game));
            Assert.Throws<InvalidDataException>(() => NativeBrowser.Restore(install));
            Assert.Throws<InvalidDataException>(() => NativeBrowser.Install(install));
            // Putting the browser dll back makes the state match the record again, so Restore
            // brings back the original dll and deletes both the record and the backup.
            File.Copy(Path.Combine(install, "ElderioBrowser.dll"), browser, true);
            NativeBrowser.Restore(install);
            Assert.Equal(original, File.ReadAllText(browser));
            Assert.False(File.Exists(record) || File.Exists(Path.Combine(game, "platform", "servers", "ServerBrowser.elderio-original.dll")));
        }

        [Fact]
        public void BrowserInstallRefusesAnUnknownBackupOrAPendingLeftover() {
            string install = InstallFolder(true), servers = Path.Combine(install, "Game", "platform", "servers");
            GameContent.Import(SteamGame(Path.Combine(Stubs, "steam")), install);
            File.WriteAllText(Path.Combine(servers, "ServerBrowser.elderio-original.dll"), "unknown");
            // A backup named like this code's own but with unknown content is refused, and so is a
            // leftover .elderio-previous file from an unfinished swap. Neither refusal writes a
            // record or touches the game's dll, which still counts as Supported.
            Assert.Throws<InvalidDataException>(() => NativeBrowser.Install(install));
            File.Delete(Path.Combine(servers, "ServerBrowser.elderio-original.dll"));
            File.WriteAllText(Path.Combine(servers, "ServerBrowser.dll.elderio-previous"), "leftover");
            Assert.Throws<InvalidDataException>(() => NativeBrowser.Install(install));
            Assert.False(File.Exists(Path.Combine(install, "native-browser.json")));
            Assert.True(NativeBrowser.Supported(Path.Combine(servers, "ServerBrowser.dll")));
        }
    }
}
