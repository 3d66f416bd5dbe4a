/*
 * Acts as a command-line dispatcher and launcher for a Counter-Strike setup: each recognised
 * switch runs one task and returns an exit code, and any other arguments open the Launcher window.
 * Several switches call GameClient.IsRunning first and stop when the game is open. The --play and
 * --check-live switches fetch a server list through Feed, which builds the request URL, parses the
 * JSON into Catalogue and Server objects, and rejects replies that are not for "cstrike".
 * Server.Address turns a raw feed entry into a usable "ip:port" string or null.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Elderio
{
    static class Program
    {
        [STAThread]
        static int Main(string[] arguments)
        {
            // The self-test passes with exit code 0 only if a normal address is accepted, an
            // address with trailing text yields null, and LocateGame returns null both for a
            // relative ".." path and for a system folder.
            if (arguments.Length == 1 && arguments[0] == "--self-test")
            {
                var testServer = new Server { ip = "203.0.113.151", port = 27015 };
                var invalidServer = new Server { ip = "8.8.8.8 +quit", port = 27015 };
                return testServer.Address == "203.0.113.151:27015" && invalidServer.Address == null &&
                    GameClient.LocateGame(@"C:\Games", "..") == null && GameClient.LocateGame(@"C:\Games", @"C:\Windows") == null ? 0 : 1;
            }
            // This runs before any switch that reaches Feed, so every HTTPS request uses TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            if (arguments.Length == 2 && arguments[0] == "--check-game") return NativeBrowser.CompatibleGame(arguments[1]) ? 0 : 2;
            // The exit code is 0 when the game is closed and 3 while it is running.
            if (arguments.Length == 1 && arguments[0] == "--game-closed") return GameClient.IsRunning() ? 3 : 0;
            if (arguments.Length == 1 && arguments[0] == "--install-browser")
            {
                try
                {
                    NativeBrowser.Install(AppDomain.CurrentDomain.BaseDirectory);
                    NetworkMenu.Install(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Game"), new Server[0]);
                    return 0;
                }
                catch (Exception exception)
                {
                    // WriteAllText overwrites the log each time, so it holds only the latest
                    // failure message.
                    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game-import.log"), exception.Message);
                    return 3;
                }
            }
            if (arguments.Length == 2 && arguments[0] == "--import-game")
            {
                try
                {
                    if (GameClient.IsRunning()) throw new InvalidOperationException("Close Counter-Strike before importing its files.");
                    GameContent.Import(arguments[1], AppDomain.CurrentDomain.BaseDirectory);
                    return 0;
                }
                catch (Exception exception)
                {
                    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game-import.log"), exception.Message);
                    return 3;
                }
            }
            if (arguments.Length == 2 && arguments[0] == "--find-game")
            {
                // When no game directory is found, the output file is still written but left
                // empty.
                File.WriteAllText(arguments[1], GameClient.GameDirectory() ?? "");
                return 0;
            }
            if (arguments.Length == 1 && arguments[0] == "--remove-game")
            {
                try
                {
                    // When the game is running, the code returns 3 before anything is restored or
                    // removed.
                    if (GameClient.IsRunning()) return 3;
                    NativeBrowser.Restore(AppDomain.CurrentDomain.BaseDirectory);
                    var gameDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Game");
                    if (Directory.Exists(gameDirectory))
                    {
                        // An InvalidDataException from restoring the menu is ignored, so content
                        // removal still proceeds.
                        try { NetworkMenu.Restore(gameDirectory); }
                        catch (InvalidDataException) { }
                    }
                    GameContent.Remove(AppDomain.CurrentDomain.BaseDirectory);
                    return 0;
                }
                catch (Exception) { return 3; }
            }
            if (arguments.Length == 1 && arguments[0] == "--play")
            {
                try
                {
                    var directory = GameClient.GameDirectory();
                    if (directory == null) throw new InvalidOperationException("Choose a complete game installation first.");
                    var gameDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Game");
                    // The feed is contacted only when the local Game folder is not complete, so a
                    // full local copy skips the network.
                    if (!GameContent.Complete(gameDirectory))
                    {
                        using (var client = Feed.CreateClient())
                        {
                            // Overriding the 12-second default keeps a slow feed from delaying the
                            // game launch by more than about three seconds.
                            client.Timeout = TimeSpan.FromSeconds(3);
                            try
                            {
                                var servers = Feed.Read(client, 1, "", true).GetAwaiter().GetResult().servers;
                                // Running state is checked again after the fetch, because the game
                                // may have started while the request was pending.
                                if (!GameClient.IsRunning()) NetworkMenu.Install(directory, servers);
                            }
                            catch (Exception exception) when (
                                exception is HttpRequestException || exception is TaskCanceledException ||
                                exception is IOException || exception is UnauthorizedAccessException ||
                                exception is InvalidOperationException || exception is ArgumentException
                            ) { }
                        }
                    }
                    // This runs even when the fetch failed under one of the filtered exception
                    // types, so a network problem only skips the menu update.
                    GameClient.Play(null);
                    return 0;
                }
                catch (Exception exception) { MessageBox.Show(exception.Message, "Elderio Counter-Strike 1.6"); return 3; }
            }
            if (arguments.Length == 1 && arguments[0] == "--restore-menu")
            {
                try
                {
                    var directory = GameClient.GameDirectory();
                    if (directory != null) NetworkMenu.Restore(directory);
                    return 0;
                }
                catch (Exception exception) when (
                    exception is IOException || exception is UnauthorizedAccessException || exception is InvalidOperationException
                ) { return 1; }
            }
            // The exit code is 0 if at least one usable server is live, 2 if none is, and 1 if the
            // request or parsing fails.
            if (arguments.Length == 1 && arguments[0] == "--check-live")
            {
                try
                {
                    using (var client = Feed.CreateClient())
                    {
                        var catalogue = Feed.Read(client, 1, "", false).GetAwaiter().GetResult();
                        foreach (var server in catalogue.servers)
                            if (server.Address != null && server.online && !String.IsNullOrEmpty(server.map)) return 0;
                        return 2;
                    }
                }
                catch (Exception) { return 1; }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The Launcher receives true only for the single --install-game switch.
            Application.Run(new Launcher(arguments.Length == 1 && arguments[0] == "--install-game"));
            return 0;
        }
    }
    /// <summary>
    /// Holds one server entry from the feed; the lowercase property names follow the JSON fields
    /// that JavaScriptSerializer fills.
    /// </summary>
    public sealed class Server
    {
        public int id { get; set; }
        public string name { get; set; }
        public string ip { get; set; }
        public int port { get; set; }
        public string map { get; set; }
        public int players { get; set; }
        public int capacity { get; set; }
        public bool online { get; set; }
        public long? boost_until { get; set; }
        public bool boosted { get; set; }
        public string Address
        {
            get
            {
                IPAddress address;
                if (!IPAddress.TryParse(ip, out address) ||
                    address.AddressFamily != AddressFamily.InterNetwork || address.ToString() != ip ||
                    port < 1 || port > 65535) return null;
                return address + ":" + port;
            }
        }
    }
    public sealed class Catalogue
    {
        public string game { get; set; }
        public int page { get; set; }
        public int pages { get; set; }
        public int count { get; set; }
        public Server[] servers { get; set; }
    }
    static class Feed
    {
        const string SiteOrigin = "https://elderio.example/";
        public static HttpClient CreateClient()
        { return new HttpClient { Timeout = TimeSpan.FromSeconds(12), MaxResponseContentBufferSize = 262144 }; }
        public static async Task<Catalogue> Read(HttpClient client, int page, string search, bool boosted)
        {
            // Setting ELDERIO_SITE_ORIGIN replaces the built-in origin. The page is raised to at
            // least 1, and search must not be null because Trim is called on it. For example, page
            // 0 with search " dust " gives "?view=api&page=1&q=dust".
            var address = (Environment.GetEnvironmentVariable("ELDERIO_SITE_ORIGIN") ?? SiteOrigin) + "?view=api&page=" + Math.Max(1, page) + "&q=" + Uri.EscapeDataString(search.Trim());
            if (boosted) address += "&boosted=1";
            // The JSON length limit equals the client's 262144-byte response buffer.
            var serializer = new JavaScriptSerializer { MaxJsonLength = 262144 };
            var catalogue = serializer.Deserialize<Catalogue>(await client.GetStringAsync(address));
            // A null result, another game name or a missing server array all raise
            // InvalidDataException, so callers never receive a catalogue with null servers.
            if (catalogue == null || catalogue.game != "cstrike" || catalogue.servers == null) throw new InvalidDataException();
            return catalogue;
        }
    }
}
