/*
 * Swaps a game's server browser library for a bundled replacement and puts the original back,
 * keeping a JSON record that holds a version and the SHA-256 hashes of the original and the
 * installed copy. CompatibleGame accepts a game whose library is either a supported original or a
 * recorded replacement whose backup still matches. Install checks hashes against the record or the
 * import manifest and backs up the original once. It then stages the new copy and record beside
 * their targets, swaps them in with File.Replace and rolls back on failure. Restore copies the
 * backup over the library, then deletes the backup and the record.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;
namespace Elderio
{
    internal static class NativeBrowser
    {
        /// <summary>
        /// Forward-slash path under the game folder: used as is as the manifest key, and converted
        /// to platform separators for file access.
        /// </summary>
        private const string Relative = "platform/servers/ServerBrowser.dll";
        private static JavaScriptSerializer Json()
        {
            // A fresh serializer per call, with the length limit raised to 32 MiB so large
            // manifests deserialize.
            return new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
        }
        /// <summary>
        /// Returns the file's SHA-256 as 64 lowercase hex digits without dashes, the form stored in
        /// the record and used in every comparison; throws if the file cannot be opened.
        /// </summary>
        internal static string Hash(string file)
        {
            using (SHA256 checksum = SHA256.Create())
            using (FileStream stream = File.OpenRead(file))
                return BitConverter.ToString(checksum.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Walks from the full path up through each parent until GetDirectoryName returns null at
        /// the root, throwing on any existing entry that is a reparse point (symbolic link or
        /// junction). Entries that do not exist are skipped, so a file yet to be created passes
        /// when its parents are plain.
        /// </summary>
        private static void NoLinks(string path)
        {
            for (string item = Path.GetFullPath(path); !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
                if ((File.Exists(item) || Directory.Exists(item)) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Linked browser paths are not supported.");
        }
        internal static bool Supported(string file)
        {
            if (!File.Exists(file)) return false;
            FileInfo info = new FileInfo(file);
            // The 128-byte minimum keeps the fixed reads at bytes 0, 1 and 60 inside the array.
            if (info.Length < 128 || info.Length > 4 * 1024 * 1024) return false;
            byte[] data = File.ReadAllBytes(file);
            if (data[0] != 0x4D || data[1] != 0x5A) return false;
            // Reads the 32-bit header offset stored at byte 60. It must be at least 64 and leave
            // six bytes for the four-byte signature and the two-byte machine field read after it.
            int offset = BitConverter.ToInt32(data, 60);
            if (offset < 64 || offset > data.Length - 6 || BitConverter.ToInt32(data, offset) != 0x00004550 || BitConverter.ToUInt16(data, offset + 4) != 0x14C)
                return false;
            // ASCII decoding maps one character to each byte, so Contains finds embedded interface
            // names anywhere in the binary; all six must be present.
            string value = System.Text.Encoding.ASCII.GetString(data);
            return value.Contains("VGuiModuleServerBrowser001") && value.Contains("ServerBrowser003") && value.Contains("JoiningSecureServerCall") &&
                value.Contains("SteamMatchMakingServers002") && value.Contains("SteamInternal_FindOrCreateUserInterface") && value.Contains("SteamAPI_RunCallbacks");
        }
        /// <summary>
        /// Never throws: any I/O, link or JSON failure yields false.
        /// </summary>
        internal static bool CompatibleGame(string game)
        {
            try
            {
                if (!GameContent.Complete(game)) return false;
                string browser = Path.Combine(game, Relative.Replace('/', Path.DirectorySeparatorChar));
                NoLinks(browser);
                // An unmodified supported library is enough; otherwise the library must be the
                // replacement named in the record.
                if (Supported(browser)) return true;
                string backup = Path.Combine(Path.GetDirectoryName(browser), "ServerBrowser.elderio-original.dll");
                // The record sits in the folder that contains the game folder, which matches
                // install/native-browser.json in Install when game is install/Game.
                string record = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(game)), "native-browser.json");
                NoLinks(backup); NoLinks(record);
                if (!Supported(backup) || !File.Exists(record)) return false;
                BrowserState state = Json().Deserialize<BrowserState>(File.ReadAllText(record));
                return state != null && state.version == 1 && Hash(backup) == state.original && Hash(browser) == state.native;
            }
            catch { return false; }
        }
        internal static void Install(string install)
        {
            string game = Path.Combine(install, "Game");
            string browser = Path.Combine(game, Relative.Replace('/', Path.DirectorySeparatorChar));
            string backup = Path.Combine(Path.GetDirectoryName(browser), "ServerBrowser.elderio-original.dll");
            string replacement = Path.Combine(install, "ElderioBrowser.dll");
            string record = Path.Combine(install, "native-browser.json");
            // Every path is checked for links before anything is read or written.
            foreach (string item in new[] { browser, backup, replacement, record }) NoLinks(item);
            if (!GameContent.Complete(game) || !File.Exists(replacement)) throw new InvalidDataException("Elderio game files or its Internet component are missing. Run the latest Game Setup.");
            string nativeHash = Hash(replacement);
            string installedHash = Hash(browser);
            BrowserState state = null;
            bool copied = false;
            if (File.Exists(record))
            {
                state = Json().Deserialize<BrowserState>(File.ReadAllText(record));
                if (state == null || state.version != 1) throw new InvalidDataException("Unknown Elderio browser state.");
            }
            // The already-current case returns before the running-game check, so repeating an
            // install succeeds even while the game is open.
            if (state != null && File.Exists(backup) && Hash(backup) == state.original &&
                installedHash == state.native && installedHash == nativeHash) return;
            if (GameClient.IsRunning()) throw new InvalidOperationException("Close Counter-Strike before updating the Elderio Internet browser.");
            if (state != null)
            {
                // With a record, the backup must still be the recorded original and supported, and
                // the library must be either the recorded replacement or the original; this
                // permits both an update over an older replacement and a reinstall over the
                // original.
                if (!File.Exists(backup) || Hash(backup) != state.original || !Supported(backup) || (installedHash != state.native && installedHash != state.original))
                    throw new InvalidDataException("Browser files have changed or are unsupported; they were preserved.");
            }
            else
            {
                // Without a record, the original's hash comes from the import manifest under the
                // forward-slash key.
                InstalledContent content = Json().Deserialize<InstalledContent>(File.ReadAllText(Path.Combine(install, "game-install.json")));
                string expected = null;
                if (content == null || content.files == null || !content.files.TryGetValue(Relative, out expected))
                    throw new InvalidDataException("Original game browser is not recorded in the import manifest.");
                if (File.Exists(backup))
                {
                    // A backup with no record is accepted only if it is the manifest original and
                    // the library already equals the bundled replacement.
                    if (Hash(backup) != expected || installedHash != nativeHash || !Supported(backup)) throw new InvalidDataException("An unknown browser backup was preserved.");
                }
                else
                {
                    if (installedHash != expected || !Supported(browser)) throw new InvalidDataException("This Counter-Strike build does not support the verified Elderio Internet integration.");
                    // With overwrite false, the copy fails rather than replace a backup that
                    // appears in the meantime.
                    File.Copy(browser, backup, false);
                    copied = true;
                }
                // For now, native records the hash currently installed; it becomes the new hash
                // only once the staged copy has been verified.
                state = new BrowserState { version = 1, original = Hash(backup), native = installedHash };
            }
            string pending = browser + ".elderio-new", previous = browser + ".elderio-previous", stateNew = record + ".new";
            foreach (string item in new[] { pending, previous, stateNew })
            {
                NoLinks(item);
                // Leftover staging files stop the install, so whatever they hold is kept.
                if (File.Exists(item)) throw new InvalidDataException("A pending browser update was preserved.");
            }
            string oldNative = state.native;
            bool replaced = false, committed = false;
            try
            {
                // The order matters. The verified copy and the new record are staged first, then
                // the library is swapped, and the record changes only after the library has.
                File.Copy(replacement, pending, false);
                if (Hash(pending) != nativeHash) throw new IOException("Browser copy verification failed.");
                state.native = nativeHash;
                File.WriteAllText(stateNew, Json().Serialize(state));
                // The displaced library is kept as previous, which the rollback below can put
                // back.
                File.Replace(pending, browser, previous, true);
                replaced = true;
                if (File.Exists(record)) File.Replace(stateNew, record, null, true);
                else File.Move(stateNew, record);
                committed = true;
                // The displaced library is deleted only once the record has been committed.
                File.Delete(previous);
            }
            catch
            {
                state.native = oldNative;
                // Rolls back only before the new record is in place, while the browser still holds
                // the verified new copy and the displaced file still hashes to what was installed;
                // otherwise the displaced file is left in place, and the next run stops at the
                // leftover check.
                if (replaced && !committed && File.Exists(previous) && Hash(browser) == nativeHash && Hash(previous) == installedHash) File.Replace(previous, browser, null, true);
                // A backup made by this run goes again while the browser is still the original and
                // no record names it, so that the next run starts over.
                if (copied && !committed && Hash(browser) == installedHash) File.Delete(backup);
                throw;
            }
            finally
            {
                // Runs on success and on failure, so only staging files are removed here; previous
                // is left for the rollback rules above.
                if (File.Exists(pending)) File.Delete(pending);
                if (File.Exists(stateNew)) File.Delete(stateNew);
            }
        }
        /// <summary>
        /// Returns quietly when no record exists; otherwise it stops unless the backup matches the
        /// recorded original and the library is either the recorded replacement or the original.
        /// </summary>
        internal static void Restore(string install)
        {
            string record = Path.Combine(install, "native-browser.json");
            NoLinks(record);
            if (!File.Exists(record)) return;
            BrowserState state = Json().Deserialize<BrowserState>(File.ReadAllText(record));
            string browser = Path.Combine(install, "Game", Relative.Replace('/', Path.DirectorySeparatorChar));
            string backup = Path.Combine(Path.GetDirectoryName(browser), "ServerBrowser.elderio-original.dll");
            NoLinks(browser); NoLinks(backup);
            if (state == null || state.version != 1 || !File.Exists(backup) || Hash(backup) != state.original ||
                (Hash(browser) != state.native && Hash(browser) != state.original))
                throw new InvalidDataException("Browser modifications were preserved.");
            if (GameClient.IsRunning()) throw new InvalidOperationException("Close Counter-Strike before removing its browser.");
            string replacement = browser + ".elderio-restore";
            NoLinks(replacement);
            if (File.Exists(replacement)) throw new InvalidDataException("An earlier restore was preserved.");
            try
            {
                // Copies rather than moves, so the backup still exists until File.Replace has
                // swapped the library; the backup and record are deleted only after that.
                File.Copy(backup, replacement, false);
                // A null backup name discards the displaced replacement.
                File.Replace(replacement, browser, null, true);
                File.Delete(backup);
                File.Delete(record);
            }
            finally { if (File.Exists(replacement)) File.Delete(replacement); }
        }
    }
}
