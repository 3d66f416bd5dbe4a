/*
 * Finds, starts and maintains a local copy of the game and its menu file. GameClient picks a game
 * directory, preferring a complete "Game" folder beside the program and otherwise searching Steam
 * library folders, then starts hl.exe directly or through Steam, with an optional connect
 * argument. NetworkMenu replaces GameMenu.res with generated entries and keeps a backup plus a
 * four-line digest state file, so Restore returns the pre-install menu only when no other program
 * changed it. GameContent copies a source installation through a staging folder and records a
 * SHA-256 hash for each file in a JSON manifest; Remove later deletes only files whose hashes
 * still match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Web.Script.Serialization;
namespace Elderio {
 internal static class GameClient {
  /// <summary>
  /// Reads SteamExe from the current user's Steam registry key and returns it only when the file
  /// exists and its name is steam.exe in any letter case; every other case returns null, which
  /// callers treat as Steam being unavailable.
  /// </summary>
  public static string SteamExecutable(){using(RegistryKey key=Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")){string path=key==null?null:key.GetValue("SteamExe") as string;if(!string.IsNullOrEmpty(path)&&File.Exists(path)&&Path.GetFileName(path).Equals("steam.exe",StringComparison.OrdinalIgnoreCase))return path;}return null;}
  /// <summary>
  /// Search order: the local Game folder if Complete accepts it, then the Steam folder and each
  /// "path" in libraryfolders.vdf, with doubled backslashes collapsed (D:\\\\Games in the file
  /// becomes D:\Games); the set merges paths that differ only in case. A library counts only if its
  /// manifest's StateFlags parses as a uint with the 4 bit set, and the first library LocateGame
  /// accepts wins. IO, access, argument and not-supported errors end the search with null; any
  /// other exception is rethrown.
  /// </summary>
  public static string GameDirectory(){string local=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Game");if(GameContent.Complete(local))return local;string steamExe=SteamExecutable();if(steamExe==null)return null;string steam=Path.GetDirectoryName(steamExe);try{HashSet<string> libraries=new HashSet<string>(StringComparer.OrdinalIgnoreCase){steam};string vdf=Path.Combine(steam,"steamapps","libraryfolders.vdf");if(File.Exists(vdf)){MatchCollection matches=Regex.Matches(File.ReadAllText(vdf),"\"path\"\\s*\"([^\"]+)\"");foreach(Match match in matches)libraries.Add(match.Groups[1].Value.Replace(@"\\",@"\"));}foreach(string library in libraries){string manifest=Path.Combine(library,"steamapps","appmanifest_10.acf");if(!File.Exists(manifest))continue;string content=File.ReadAllText(manifest);Match directory=Regex.Match(content,"\"installdir\"\\s*\"([^\"]+)\"");Match state=Regex.Match(content,"\"StateFlags\"\\s*\"([0-9]+)\"");uint flags;if(!state.Success||!uint.TryParse(state.Groups[1].Value,out flags)||(flags&4)==0)continue;string located=LocateGame(library,directory.Groups[1].Value);if(located!=null)return located;}}catch(Exception error){if(!(error is IOException||error is UnauthorizedAccessException||error is ArgumentException||error is NotSupportedException))throw;}return null;}
  /// <summary>
  /// Invalid file-name characters include path separators, so together with the "." and ".." checks
  /// the installdir value can only name one folder directly under steamapps\common.
  /// </summary>
  internal static string LocateGame(string library,string directory){if(string.IsNullOrWhiteSpace(directory)||directory.IndexOfAny(Path.GetInvalidFileNameChars())>=0||directory=="."||directory=="..")return null;string candidate=Path.Combine(library,"steamapps","common",directory);if(File.Exists(Path.Combine(candidate,"hl.exe"))&&Directory.Exists(Path.Combine(candidate,"cstrike")))return candidate;return null;}
  public static void Install(){string steamExe=SteamExecutable();if(steamExe==null){OpenPage("https://store.steampowered.com/about/");return;}Process.Start(new ProcessStartInfo("steam://install/10"){UseShellExecute=true});}
  public static void Join(string address) {
   if(string.IsNullOrEmpty(address)||!Regex.IsMatch(address,@"\A[0-9.]+:[0-9]{1,5}\z"))throw new ArgumentException("Invalid server address");
   string[] parts=address.Split(':');
   int port;
   // The parts must also rebuild into the same text through Server.Address, so only addresses that
   // come back unchanged are launched.
   if(!int.TryParse(parts[1],out port)||new Server{ip=parts[0],port=port}.Address!=address)throw new ArgumentException("Invalid server address");
   Play(address);
  }
  internal static bool IsRunning() {
   // Counts processes named hl from any source; the finally disposes each Process handle after the
   // count is taken.
   Process[] processes=Process.GetProcessesByName("hl");
   try { return processes.Length>0; }
   finally { foreach(Process process in processes)process.Dispose(); }
  }
  public static void Play(string address = null) {
   string local=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Game");
   // The leading space lets the suffix be appended directly to the fixed argument strings below.
   string arguments=address==null?"":" +connect "+address;
   if(GameContent.Complete(local)) {
    NativeBrowser.Install(AppDomain.CurrentDomain.BaseDirectory);
    // The menu is rewritten only while no hl process is running; because this directory is the
    // program's own Game folder, Render receives liveBrowser true and writes no server rows.
    if(!IsRunning())NetworkMenu.Install(local,new Server[0]);
    ProcessStartInfo managed=new ProcessStartInfo(Path.Combine(local,"hl.exe"),"-game cstrike"+arguments){WorkingDirectory=local,UseShellExecute=false};
    // UseShellExecute must stay false for EnvironmentVariables to reach the started process.
    managed.EnvironmentVariables["SteamAppId"]="10";managed.EnvironmentVariables["SteamGameId"]="10";Process.Start(managed);return;
   }
   // Running as ElderioClient.exe without a complete local copy is an error instead of a fall back
   // to Steam.
   if(Path.GetFileName(Assembly.GetExecutingAssembly().Location).Equals("ElderioClient.exe",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Run Elderio Game Setup to install the Elderio game copy before playing.");
   string steamExe=SteamExecutable();
   if(steamExe==null)throw new InvalidOperationException("Steam unavailable");
   // The Steam path passes the same connect suffix after -applaunch.
   Process.Start(new ProcessStartInfo(steamExe,@"-applaunch 10"+arguments){WorkingDirectory=Path.GetDirectoryName(steamExe),UseShellExecute=false});
  }
  public static void OpenPage(string url){Process.Start(new ProcessStartInfo(url){UseShellExecute=true});}
 }
 internal static class NetworkMenu {
  /// <summary>
  /// Both suffixes are appended to the full GameMenu.res path, so the backup and state files sit
  /// next to the menu.
  /// </summary>
  private const string BackupSuffix = ".elderio-original";
  private const string StateSuffix = ".elderio-state";
  /// <summary>
  /// Rows are numbered from 1 in output order: two in-game-only entries, at most six server rows,
  /// then four fixed entries.
  /// </summary>
  internal static string Render(Server[] servers, bool liveBrowser = false) {
   StringBuilder text = new StringBuilder("// Elderio network menu v1\r\n\"GameMenu\"\r\n{\r\n");
   int index = 1;
   Add(text, ref index, "Resume game", "ResumeGame", true);
   Add(text, ref index, "Disconnect", "Disconnect", true);
   int rows = 0;
   HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
   foreach(Server server in liveBrowser ? new Server[0] : servers) {
    // Servers with a null or already-seen Address are skipped and do not count toward the six
    // rows.
    if(server.Address == null || !seen.Add(server.Address))continue;
    // A server gets the BOOST label when boosted is true or boost_until has any value.
    string label = (!server.boosted && !server.boost_until.HasValue ? "ELDERIO | " : "ELDERIO BOOST | ")+server.Address;
    if(!server.online)label += " | OFFLINE";
    // Keeps only letters, digits, underscore, dot and hyphen, then cuts to 20 characters;
    // "de_dust2 \"x" becomes "de_dust2x", so quotes and spaces never reach the menu file.
    string map = Regex.Replace(server.map ?? "",@"[^A-Za-z0-9_.-]","");
    if(map.Length>20)map=map.Substring(0,20);
    if(map.Length>0)label+=" | "+map;
    Add(text,ref index,label,"engine connect "+server.Address,false);
    if(++rows==6)break;
   }
   Add(text, ref index, "Find servers", "OpenServerBrowser", false);
   Add(text, ref index, "New game", "OpenCreateMultiplayerGameDialog", false);
   Add(text, ref index, "Options", "OpenOptionsDialog", false);
   Add(text, ref index, "Quit", "Quit", false);
   text.Append("}\r\n");
   return text.ToString();
  }
  /// <summary>
  /// Writes one numbered block and advances index; label and command are inserted between quotes
  /// without escaping.
  /// </summary>
  private static void Add(StringBuilder text, ref int index, string label, string command, bool inGame) {
   text.Append("\t\"").Append(index++).Append("\"\r\n\t{\r\n\t\t\"label\" \"")
    .Append(label).Append("\"\r\n\t\t\"command\" \"").Append(command).Append("\"\r\n");
   if(inGame)text.Append("\t\t\"OnlyInGame\" \"1\"\r\n");
   text.Append("\t}\r\n");
  }
  /// <summary>
  /// Every NetworkMenu entry point goes through this check, so IsInstalled throws instead of
  /// returning false when a non-empty directory lacks hl.exe or cstrike.
  /// </summary>
  private static string MenuPath(string game) {
   if(string.IsNullOrEmpty(game) || !File.Exists(Path.Combine(game,"hl.exe")) || !Directory.Exists(Path.Combine(game,"cstrike")))
    throw new InvalidOperationException("The installed Counter-Strike directory is unavailable.");
   return Path.Combine(game,"cstrike","resource","GameMenu.res");
  }
  private static string Digest(byte[] content) {
   // The digest is 64 lowercase hex characters, the form ReadState's patterns require.
   using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(content)).Replace("-","").ToLowerInvariant();
  }
  private static string DigestFile(string path) {
   return File.Exists(path)?Digest(File.ReadAllBytes(path)):"absent";
  }
  /// <summary>
  /// The content goes to a uniquely named temporary file beside the target, then File.Replace or
  /// File.Move swaps it in; if either step fails, the finally removes the leftover temporary file.
  /// </summary>
  private static void AtomicWrite(string target, byte[] content) {
   string temporary=target + "." + Guid.NewGuid().ToString("N") + ".tmp";
   try {
    File.WriteAllBytes(temporary,content);
    if(File.Exists(target))File.Replace(temporary,target,null);else File.Move(temporary,target);
   } finally { if(File.Exists(temporary))File.Delete(temporary); }
  }
  private static string[] ReadState(string path) {
   string[] state=File.ReadAllLines(path + StateSuffix);
   // The state file has four lines: a marker, the digest of the menu before Elderio first touched
   // it ("absent" if there was none), the digest of the menu Elderio last wrote, and the digest of
   // the file just before that write. The current menu must match one of the last three, and the
   // backup must still match the original, or nothing is touched.
   if(state.Length!=4 || state[0]!="ELDERIO_MENU_V1" || !Regex.IsMatch(state[1],@"\A(?:absent|[a-f0-9]{64})\z") || !Regex.IsMatch(state[2],@"\A[a-f0-9]{64}\z") || !Regex.IsMatch(state[3],@"\A(?:absent|[a-f0-9]{64})\z"))
    throw new InvalidDataException("Invalid Elderio menu state.");
   // Accepting state[1] lets a menu that already equals the original pass; an absent menu matches
   // when the original digest is "absent".
   string current=DigestFile(path);
   if(current!=state[1] && current!=state[2] && current!=state[3])throw new InvalidDataException("The game menu changed outside Elderio. It was preserved.");
   string backup = DigestFile(path + BackupSuffix);
   if(backup!=state[1])throw new InvalidDataException("The original menu backup does not match. It was preserved.");
   return state;
  }
  public static bool IsInstalled(string game) {
   // Only checks that the state file exists; its contents are validated later by ReadState.
   return !string.IsNullOrEmpty(game) && File.Exists(MenuPath(game) + StateSuffix);
  }
  public static void Install(string game, Server[] servers) {
   string path=MenuPath(game);Directory.CreateDirectory(Path.GetDirectoryName(path));
   string current=DigestFile(path), expectedOriginal;
   if(File.Exists(path + StateSuffix)) {
    // On reinstall ReadState must succeed first, which also confirms the current menu is one this
    // program knows about.
    expectedOriginal = ReadState(path)[1];
   } else {
    // A backup with no state file is not Elderio's to overwrite, so install stops rather than
    // replace it.
    if(File.Exists(path + BackupSuffix))throw new InvalidDataException("An existing backup was preserved.");
    // On first install the current menu is the original; with no menu this is "absent" and no
    // backup is made.
    expectedOriginal=current;
    if(File.Exists(path))File.Copy(path,path + BackupSuffix,false);
   }
   string sourceGame=Path.GetFullPath(game).TrimEnd(Path.DirectorySeparatorChar);
   string installedGame=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Game").TrimEnd(Path.DirectorySeparatorChar);
   // The paths are compared without a trailing separator and ignoring case; a match means the
   // program's own copy, which gets a menu without server rows.
   bool liveBrowser=sourceGame.Equals(installedGame,StringComparison.OrdinalIgnoreCase);
   byte[] menu=Encoding.ASCII.GetBytes(Render(servers,liveBrowser));
   // Only the first original digest is carried forward on reinstall, so Restore always returns to
   // the pre-Elderio menu, however many installs came between.
   string state="ELDERIO_MENU_V1\n" + expectedOriginal + "\n" + Digest(menu) + "\n" + current + "\n";
   // The state is written before the menu; if the menu write fails, state[3] holds the unchanged
   // menu's digest, so the next ReadState still accepts it.
   AtomicWrite(path + StateSuffix,Encoding.ASCII.GetBytes(state));AtomicWrite(path,menu);
  }
  public static void Restore(string game) {
   // Restore refuses while any hl process exists, since the running game may hold or rewrite the
   // menu.
   Process[] running=Process.GetProcessesByName("hl");
   bool visible=running.Length>0;
   foreach(Process process in running)process.Dispose();
   if(visible)throw new IOException("Close Counter-Strike before restoring the menu.");
   string path=MenuPath(game);if(!File.Exists(path + StateSuffix))return;
   string[] state=ReadState(path);
   // An "absent" original means there was no menu before install, so restoring deletes the
   // generated one.
   if(state[1]=="absent") { if(File.Exists(path))File.Delete(path); }
   else AtomicWrite(path,File.ReadAllBytes(path + BackupSuffix));
   // The state file goes before the backup; once it is gone Restore returns early and no longer
   // depends on the backup.
   File.Delete(path + StateSuffix);
   if(File.Exists(path + BackupSuffix))File.Delete(path + BackupSuffix);
  }
 }
 /// <summary>
 /// Serialised as the game-install.json manifest: a format number and a map from forward-slash
 /// relative paths to lowercase SHA-256 hashes.
 /// </summary>
 internal sealed class InstalledContent { public int version{get;set;} public Dictionary<string,string> files{get;set;} }

 internal static class GameContent {
  private const string Manifest="game-install.json";
  private static readonly string[] Required={"hl.exe","cstrike/liblist.gam","cstrike/cl_dlls/client.dll","cstrike/dlls/mp.dll","valve/liblist.gam"};
  /// <summary>
  /// A root is complete only when all five required files exist and cstrike\maps holds at least one
  /// .bsp file at its top level; a blank root is never complete.
  /// </summary>
  internal static bool Complete(string root){
   if(string.IsNullOrWhiteSpace(root))return false;
   foreach(string item in Required)if(!File.Exists(Path.Combine(root,item.Replace('/',Path.DirectorySeparatorChar))))return false;
   string maps=Path.Combine(root,"cstrike","maps");
   return Directory.Exists(maps)&&Directory.GetFiles(maps,"*.bsp",SearchOption.TopDirectoryOnly).Length>0;
  }
  private static void NoLinks(string path){
   // Walks from the full path up through each parent to the root, throwing on any existing entry
   // with the ReparsePoint attribute, such as a junction or symbolic link; missing entries are
   // skipped.
   for(string current=Path.GetFullPath(path);!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current))
    if((File.Exists(current)||Directory.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)
     throw new InvalidDataException("Linked folders are not supported.");
  }
  private static string Inside(string root,string relative){
   // Empty segments reject forms like "a//b" or a trailing slash, and ".." segments reject
   // climbing out.
   if(string.IsNullOrWhiteSpace(relative)||Path.IsPathRooted(relative)||relative.Split('/','\\').Any(x=>x==".."||x==""))throw new InvalidDataException("Invalid game file path.");
   // The trailing separator keeps a sibling such as "Game2" from matching the root "Game".
   string fullRoot=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
   string candidate=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));
   if(!candidate.StartsWith(fullRoot,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Game file is outside the installation.");
   NoLinks(candidate);return candidate;
  }
  private static string Hash(string file){using(SHA256 sha=SHA256.Create())using(FileStream s=File.OpenRead(file))return BitConverter.ToString(sha.ComputeHash(s)).Replace("-","").ToLowerInvariant();}
  internal static int Import(string source,string install){
   source=Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar);install=Path.GetFullPath(install).TrimEnd(Path.DirectorySeparatorChar);
   NoLinks(source);NoLinks(install);
   // A path starting with two backslashes is a network share and is refused.
   if(source.StartsWith(@"\\")||!Complete(source))throw new InvalidDataException("Choose a complete local Counter-Strike installation.");
   string destination=Path.Combine(install,"Game");
   if(Directory.Exists(destination))throw new InvalidDataException("The destination already contains a game; it has been preserved.");
   if(install.Equals(source,StringComparison.OrdinalIgnoreCase)||install.StartsWith(source+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Install Elderio outside the source game folder.");
   List<string> files=new List<string>();
   foreach(string file in Directory.GetFiles(source))files.Add(file);
   // Besides top-level files, only platform, cstrike and valve folders and folders starting with
   // cstrike_ or valve_ are copied.
   foreach(string package in Directory.GetDirectories(source)){string name=Path.GetFileName(package);if(name.Equals("platform",StringComparison.OrdinalIgnoreCase)||name.Equals("cstrike",StringComparison.OrdinalIgnoreCase)||name.Equals("valve",StringComparison.OrdinalIgnoreCase)||name.StartsWith("cstrike_",StringComparison.OrdinalIgnoreCase)||name.StartsWith("valve_",StringComparison.OrdinalIgnoreCase))Collect(package,files);}
   long bytes=0;foreach(string file in files){NoLinks(file);bytes+=new FileInfo(file).Length;}
   // The limits are 100000 files and 8 GiB in total.
   if(files.Count>100000||bytes>8L*1024*1024*1024)throw new InvalidDataException("The selected game exceeds the import limit.");
   Directory.CreateDirectory(install);string stage=Path.Combine(install,".game-stage-"+Guid.NewGuid().ToString("N"));string manifest=Path.Combine(install,"game-install.json.new");
   if(File.Exists(manifest)||File.Exists(Path.Combine(install,Manifest)))throw new InvalidDataException("An earlier game manifest exists; its files have been preserved.");
   Directory.CreateDirectory(stage);InstalledContent value=new InstalledContent{version=1,files=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase)};
   try{
    // Keys ignore case, so two source files differing only in letter case make Add throw and the
    // import fails; hashes are taken from the copies, not the sources.
    foreach(string file in files){string relative=file.Substring(source.Length+1).Replace('\\','/');string target=Inside(stage,relative);Directory.CreateDirectory(Path.GetDirectoryName(target));File.Copy(file,target,false);value.files.Add(relative,Hash(target));}
    JavaScriptSerializer serializer=new JavaScriptSerializer{MaxJsonLength=32*1024*1024};File.WriteAllText(manifest,serializer.Serialize(value));
    // The stage becomes Game before the manifest gets its final name, so a manifest only appears
    // once the game folder is in place; on any failure the finally deletes the stage and the
    // unfinished manifest.
    Directory.Move(stage,destination);File.Move(manifest,Path.Combine(install,Manifest));
    // The result is the number of .bsp files directly in the imported cstrike\maps folder.
    return Directory.GetFiles(Path.Combine(destination,"cstrike","maps"),"*.bsp").Length;
   }finally{if(Directory.Exists(stage))Directory.Delete(stage,true);if(File.Exists(manifest))File.Delete(manifest);}
  }
  /// <summary>
  /// Recursion stops with an error past depth 64 or once more than 100000 files are collected,
  /// checked on entering each folder.
  /// </summary>
  private static void Collect(string directory,List<string> files,int depth=0){if(depth>64||files.Count>100000)throw new InvalidDataException("The game file tree exceeds the import limit.");NoLinks(directory);foreach(string file in Directory.GetFiles(directory)){NoLinks(file);files.Add(file);}foreach(string child in Directory.GetDirectories(directory))Collect(child,files,depth+1);}
  internal static void Remove(string install){
   // Without both the manifest and the Game folder there is nothing recorded to remove, so it
   // returns silently.
   NoLinks(install);string manifest=Path.Combine(install,Manifest),game=Path.Combine(install,"Game");if(!File.Exists(manifest)||!Directory.Exists(game))return;
   NoLinks(manifest);NoLinks(game);JavaScriptSerializer serializer=new JavaScriptSerializer{MaxJsonLength=32*1024*1024};
   InstalledContent value=serializer.Deserialize<InstalledContent>(File.ReadAllText(manifest));
   if(value==null||value.version!=1||value.files==null)throw new InvalidDataException("Unknown game manifest.");
   // Every entry is checked before any deletion, so one bad path or hash leaves all files in
   // place.
   foreach(KeyValuePair<string,string> pair in value.files){Inside(game,pair.Key);if(pair.Value==null||!Regex.IsMatch(pair.Value,@"\A[a-f0-9]{64}\z"))throw new InvalidDataException("Invalid content hash.");}
   // Files that are missing or changed since import are kept.
   foreach(KeyValuePair<string,string> pair in value.files){string path=Inside(game,pair.Key);if(File.Exists(path)&&Hash(path)==pair.Value)File.Delete(path);}
   // Folders left empty are deleted bottom-up, including Game itself; the manifest is deleted
   // last.
   RemoveEmpty(game);File.Delete(manifest);
  }
  private static void RemoveEmpty(string directory){NoLinks(directory);foreach(string child in Directory.GetDirectories(directory))if((File.GetAttributes(child)&FileAttributes.ReparsePoint)==0)RemoveEmpty(child);if(Directory.GetFileSystemEntries(directory).Length==0)Directory.Delete(directory);}
 }
 internal sealed class BrowserState { public int version{get;set;} public string original{get;set;} public string native{get;set;} }
}
