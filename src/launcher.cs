/*
 * Downloads, checks and installs launcher and runtime releases named in a release manifest. It
 * also keeps settings and saved game-input file paths under the launcher folder, then starts the
 * WPF window. Main parses arguments and sets Core.Root, which every path property depends on. It
 * then writes a diagnostic report, writes news to a file, hands off to an installed launcher, or
 * runs LauncherWindow. An install unpacks into a fresh folder and switches the component's
 * activation record only after the size, SHA-256, marker-file and VERSION checks pass. JSON files
 * are written through AtomicText's temp-file swap.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;

namespace CometCrashLauncher {
 /// <summary>
 /// One downloadable release as listed in the manifest; lowercase property names match the JSON
 /// keys, and ValidatePackage enforces their limits.
 /// </summary>
 public sealed class Package { public string version { get; set; } public string url { get; set; } public long bytes { get; set; } public string sha256 { get; set; } }
 /// <summary>
 /// ReadManifest accepts only schema 1; either package may be absent, since ValidatePackage lets a
 /// null package through.
 /// </summary>
 public sealed class Manifest { public int schema { get; set; } public Package launcher { get; set; } public Package runtime { get; set; } }
 public sealed class ReleaseNews { public string version { get; set; } public string date { get; set; } public string text { get; set; } } public sealed class NewsResponse { public ReleaseNews[] releases { get; set; } }
 /// <summary>
 /// Stored as launcher.json or runtime.json; directory is a bare folder name under LauncherDir that
 /// Active checks against the name Install generates.
 /// </summary>
 public sealed class Activation { public string version { get; set; } public string directory { get; set; } }
 /// <summary>
 /// The serializer sets only keys present in the file, so these initializers act as defaults for
 /// missing keys.
 /// </summary>
 public sealed class Settings { public string window_size { get; set; } = "1280x720"; public string render_res { get; set; } = "720p";
  public bool fullscreen { get; set; } public bool vsync { get; set; } = true; public bool overlay { get; set; } = true; public bool sound { get; set; } = true; public string firmware { get; set; } public string online_name { get; set; } = "Player"; public string online_server { get; set; } = Core.DefaultServer;
  /// <summary>
  /// A missing, unreadable or malformed file, or a JSON null, yields default settings instead of an
  /// exception.
  /// </summary>
  public static Settings Load(string root) { try { string p = Path.Combine(root, ".launcher", "settings.json"); if (File.Exists(p)) return new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(p)) ?? new Settings(); } catch {} return new Settings(); }
  public void Save(string root) { Core.AtomicText(Path.Combine(root, ".launcher", "settings.json"), new JavaScriptSerializer().Serialize(this)); } }
 public static class Core {
  /// <summary>
  /// Version is sent in the user agent and serves as the launcher version when no installed
  /// launcher is recorded.
  /// </summary>
  public const string Version = "0.4.4", Origin = "https://releases.example", Base = "/cometcrash/";
  /// <summary>
  /// Must be set before any path property below is read; Main assigns it as a full path.
  /// </summary>
  public static string Root;
  public const string TitleId = "NPUB30061";
  public const string DefaultServer = "play.releases.example:37530";
  public static string LauncherDir { get { return Path.Combine(Root, ".launcher"); } }
  public static string GameDir { get { return Path.Combine(Root, "game"); } }
  public static string GameExe { get { return Path.Combine(GameDir, "bin", "CometCrash.exe"); } }
  public static string TitleDir { get { return Path.Combine(GameDir, "dev_hdd0", "game", TitleId); } }
  public static string Eboot { get { return Path.Combine(TitleDir, "USRDIR", "EBOOT.elf"); } }
  public static string LogDir { get { return Path.Combine(LauncherDir, "logs"); } }
  /// <summary>
  /// Writes path.tmp first, then replaces or moves it into place, so an interrupted write leaves
  /// the previous file intact instead of a truncated one.
  /// </summary>
  public static void AtomicText(string path, string text)
  { Directory.CreateDirectory(Path.GetDirectoryName(path)); string tmp=path+".tmp"; File.WriteAllText(tmp,text);
    if(File.Exists(path)) File.Replace(tmp,path,null); else File.Move(tmp,path);
  }
  /// <summary>
  /// Matches reserved Windows device names per path segment, with or without an extension, e.g.
  /// "nul.txt" or "COM1".
  /// </summary>
  private static readonly Regex Device = new Regex("^(con|prn|aux|nul|com[1-9]|lpt[1-9])(\\..*)?$", RegexOptions.IgnoreCase);
  private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
  /// <summary>
  /// Exactly three dot-separated numbers without leading zeros: "1.2.3" passes, while "01.2.3" and
  /// "1.2" throw.
  /// </summary>
  public static System.Version ParseVersion(string v){ if(v==null || !Regex.IsMatch(v, @"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)$")) throw new InvalidDataException("Invalid release version."); return new System.Version(v); }
  /// <summary>
  /// A null package passes. The URL must be https on the default port, with no user info, query or
  /// fragment, under the downloads path. The size must be 1 byte to 4 GiB, and the checksum 64 hex
  /// digits in either case.
  /// </summary>
  public static void ValidatePackage(Package p){ if(p==null)return; ParseVersion(p.version); Uri u; if(!Uri.TryCreate(p.url,UriKind.Absolute,out u) || u.Scheme!="https" || u.Host!="releases.example" || !u.IsDefaultPort || u.UserInfo!="" || u.Query!="" || u.Fragment!="" || !u.AbsolutePath.StartsWith("/cometcrash/downloads/",StringComparison.Ordinal)) throw new InvalidDataException("Release URL is not an official download."); if(p.bytes<=0 || p.bytes>4294967296 || p.sha256==null || !Regex.IsMatch(p.sha256,"^[a-fA-F0-9]{64}$")) throw new InvalidDataException("Invalid release checksum or size."); }
  private static HttpWebResponse Request(string url) {
   // Sets TLS 1.2 for the whole process, not just this request.
   ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
   // With redirects off, a 3xx reply comes back as a response rather than being followed, and the
   // status check below rejects it. This keeps downloads on the URL that was validated; timeouts
   // are in milliseconds.
   var req = (HttpWebRequest)WebRequest.Create(url); req.AllowAutoRedirect = false; req.Timeout = 12000; req.ReadWriteTimeout = 20000;
   req.UserAgent = "CometCrashLauncher/" + Version;
   var response = (HttpWebResponse)req.GetResponse();
   if(response.StatusCode != HttpStatusCode.OK){response.Dispose(); throw new IOException("Download was redirected or unavailable.");}
   return response;
  }
  public static string FetchText(string path){
   // Only these two fixed endpoints can be fetched.
   if(path!=Base+"downloads/latest.json" && path!=Base+"api/news") throw new ArgumentException("Unknown endpoint.");
   // The body is capped at 1 MiB and decoded as UTF-8.
   using(var r=Request(Origin+path)) using(var s=r.GetResponseStream()) using(var m=new MemoryStream()) { CopyBounded(s,m,1024*1024,null); return Encoding.UTF8.GetString(m.ToArray()); }
  }
  /// <summary>
  /// Throws as soon as the running total passes limit, before writing that chunk. With limit 100
  /// and 64 KiB reads, the first read already totals 65536 and throws with nothing written. A
  /// shorter stream is accepted, so callers check length themselves.
  /// </summary>
  public static long CopyBounded(Stream from,Stream to,long limit,Action<long> progress)
  { var buf=new byte[64*1024]; long total=0; int n; while((n=from.Read(buf,0,buf.Length))>0){ total+=n; if(total>limit) throw new InvalidDataException("Download is larger than expected."); to.Write(buf,0,n); if(progress!=null)progress(total); } return total; }
  public static Manifest ReadManifest(string text) { var m = Json.Deserialize<Manifest>(text); if(m == null || m.schema != 1) throw new InvalidDataException("Unsupported release manifest."); ValidatePackage(m.launcher); ValidatePackage(m.runtime); return m; }
  /// <summary>
  /// At most the first 30 releases, separated by blank lines; the date follows a separator only
  /// when non-empty, e.g. "v1.2.0  ·  &lt;date&gt;" then the text.
  /// </summary>
  public static string FormatNews(string text){ var r=Json.Deserialize<NewsResponse>(text); if(r==null||r.releases==null) throw new InvalidDataException("Invalid news response."); if(r.releases.Length==0) return "No news yet."; return string.Join("\n\n", r.releases.Take(30).Select(x=>"v"+x.version+(string.IsNullOrEmpty(x.date)?"":"  ·  "+x.date)+"\n"+x.text)); }
  /// <summary>
  /// Returns null when no record exists. A record whose directory is not the component name, a
  /// three-part version and 32 lowercase hex digits (Install's Guid "N" form) throws, so the name
  /// has no path separators.
  /// </summary>
  public static Activation Active(string component){ string p=Path.Combine(LauncherDir,component+".json"); if(!File.Exists(p)) return null; var a=Json.Deserialize<Activation>(File.ReadAllText(p)); if(a==null||!Regex.IsMatch(a.directory??"", "^"+component+"-[0-9]+\\.[0-9]+\\.[0-9]+-[a-f0-9]{32}$")) throw new InvalidDataException("Invalid installed release record."); return a; }
  public static string ActiveDir(string component){ var a=Active(component); return a==null?null:Path.Combine(LauncherDir,a.directory); }
  /// <summary>
  /// A launcher with no record reports the built-in Version; other components report "0.0.0", which
  /// GameNeedsRebuild treats as not installed.
  /// </summary>
  public static string InstalledVersion(string component) { if(component=="launcher"){ var b=Active("launcher"); return b==null?Version:b.version; } var a=Active(component); return a==null?"0.0.0":a.version; }
  /// <summary>
  /// Downloads to a .download file, reporting the phases Downloading, Verifying and Installing. It
  /// unpacks into a new Guid-suffixed folder, so reinstalling the same version never overwrites the
  /// active folder. The finally block deletes the download on success or failure.
  /// </summary>
  public static string Install(string component, Package p, Action<string,long,long> progress) {
   ValidatePackage(p);
   Directory.CreateDirectory(LauncherDir); string zip=Path.Combine(LauncherDir, component+"-"+p.version+".download");
   try {
    // Passing p.bytes as the limit rejects an oversized body here; the length check below catches
    // a short one.
    using(var r=Request(p.url)) using(var s=r.GetResponseStream()) using(var w=File.Create(zip)) CopyBounded(s,w,p.bytes,done=>progress("Downloading",done,p.bytes));
    if(new FileInfo(zip).Length != p.bytes) throw new InvalidDataException("Download size did not match.");
    progress("Verifying",0,p.bytes);
    // Both hashes are lowercased before comparing; no activation record has been written yet, so
    // the message's claim holds.
    string h; using(var s=File.OpenRead(zip)) using(var sha=SHA256.Create()) { h=BitConverter.ToString(sha.ComputeHash(s)).Replace("-","").ToLowerInvariant(); } if(h != p.sha256.ToLowerInvariant()) throw new InvalidDataException("Release checksum did not match. The installed version is unchanged.");
    string id=component+"-"+p.version+"-"+Guid.NewGuid().ToString("N"); string dest=Path.Combine(LauncherDir,id); Extract(zip,dest,(done,total)=>progress("Installing",done,total));
    string marker=component=="launcher" ? "CometCrashLauncher.exe" : "setup_game.py";
    if(!File.Exists(Path.Combine(dest,marker))) throw new InvalidDataException("Release is missing "+marker+".");
    if(!File.Exists(Path.Combine(dest,"VERSION")) || File.ReadAllText(Path.Combine(dest,"VERSION")).Trim()!=p.version) throw new InvalidDataException("Release version does not match the manifest.");
    // The record is switched last, after every check, so any earlier throw leaves the previous
    // release active.
    AtomicText(Path.Combine(LauncherDir,component+".json"), Json.Serialize(new Activation{version=p.version,directory=id}));
    return dest;
   } finally { try { File.Delete(zip); } catch {} }
  }
  /// <summary>
  /// Rejects archives with more than 200000 entries or more than 16 GiB of declared uncompressed
  /// data before writing anything.
  /// </summary>
  private static void Extract(string zip,string dest,Action<long,long> progress) { using(var a=ZipFile.OpenRead(zip)) {
    if(a.Entries.Count>200000) throw new InvalidDataException("Release has too many files.");
    // The total comes from declared entry sizes; CopyBounded below uses each entry's declared
    // Length as its limit, so no entry can expand past it.
    var total=a.Entries.Sum(e=>e.Length); long done=0;
    if(total>16L*1024*1024*1024) throw new InvalidDataException("Release is too large.");
    string root=Path.GetFullPath(dest)+Path.DirectorySeparatorChar; var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach(var entry in a.Entries) {
      string rel=entry.FullName.Replace('\\','/');
      // Rejects rooted paths, any colon (drive letters or alternate streams), ".." segments and
      // device names.
      if(rel.StartsWith("/")||rel.Contains(":")||rel.Split('/').Any(p=>p==".."||Device.IsMatch(p))) throw new InvalidDataException("Release contains an unsafe path: "+rel);
      string full=Path.GetFullPath(Path.Combine(dest,rel));
      // A second check on the resolved path. seen also rejects entries that differ only in case,
      // e.g. "a.txt" and "A.TXT", which would map to one file.
      if(!full.StartsWith(root,StringComparison.OrdinalIgnoreCase) || !seen.Add(full)) throw new InvalidDataException("Release contains an unsafe path: "+rel);
      // A trailing slash marks a directory entry, which has no data to copy.
      if(rel.EndsWith("/")) { Directory.CreateDirectory(full); continue; }
      Directory.CreateDirectory(Path.GetDirectoryName(full));
      using(var s=entry.Open()) using(var w=File.Create(full)) CopyBounded(s,w,entry.Length,null);
      done+=entry.Length; progress(done,total);
    }
  } }
  public static bool GameReady() { return File.Exists(GameExe) && File.Exists(Eboot); }
  /// <summary>
  /// Returns null when game/bin/build.json is missing or unreadable, or when its runtime key is
  /// absent or null; other values are converted with ToString.
  /// </summary>
  public static string BuiltRuntime() {
   try { string p=Path.Combine(GameDir,"bin","build.json"); if(!File.Exists(p)) return null; var d=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(p)); object r; return d!=null && d.TryGetValue("runtime",out r) && r!=null ? r.ToString() : null; } catch { return null; }
  }
  public static string InputsDir { get { return Path.Combine(LauncherDir, "inputs"); } }
  /// <summary>
  /// Any read or parse failure yields an empty dictionary.
  /// </summary>
  public static Dictionary<string,string> SavedInputs() { try { string p=Path.Combine(LauncherDir,"setup-inputs.json"); if(File.Exists(p)) return new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(File.ReadAllText(p)) ?? new Dictionary<string,string>(); } catch {} return new Dictionary<string,string>(); }
  public static void SaveInputs(Dictionary<string,string> d) { AtomicText(Path.Combine(LauncherDir,"setup-inputs.json"), new JavaScriptSerializer().Serialize(d)); }
  /// <summary>
  /// True only when all five keys are present and each names an existing file.
  /// </summary>
  public static bool InputsComplete(Dictionary<string,string> d) { return InputKeys.All(k=>{string v; return d.TryGetValue(k,out v)&&File.Exists(v);}); }
  public static bool FirmwareInstalled() { return Directory.Exists(Path.Combine(GameDir,"dev_flash","sys")); }
  /// <summary>
  /// Copies each input to InputsDir/key/filename and returns a copy of inputs with those paths.
  /// Every InputKeys entry must be present, or the lookup throws; other keys such as firmware pass
  /// through unchanged.
  /// </summary>
  public static Dictionary<string,string> StoreInputs(Dictionary<string,string> inputs,Action<string,long,long> progress)
  {
   var result=new Dictionary<string,string>(inputs);
   long total=InputKeys.Sum(k=>new FileInfo(inputs[k]).Length), done=0;
   foreach(string key in InputKeys)
   {
    string src=Path.GetFullPath(inputs[key]);
    string target=Path.GetFullPath(Path.Combine(InputsDir,key,Path.GetFileName(src))); var info=new FileInfo(src);
    // Skips the copy when the source already is the stored file.
    if(!string.Equals(src,target,StringComparison.OrdinalIgnoreCase))
    {
     var existing=new FileInfo(target);
     // A stored file with the same length and write time counts as already copied.
     if(!existing.Exists || existing.Length!=info.Length || existing.LastWriteTimeUtc!=info.LastWriteTimeUtc)
     {
      Directory.CreateDirectory(Path.GetDirectoryName(target));
      // Clears the key's folder so it holds one file, e.g. when a new pkg has a different file
      // name.
      foreach(string old in Directory.GetFiles(Path.GetDirectoryName(target))) File.Delete(old);
      // Copying to a temporary name and setting the timestamp before the rename means an
      // interrupted copy never sits under the target name, where the size and time check would
      // accept it.
      string tmp=target+".copying";
      using(var from=File.OpenRead(src)) using(var to=File.Create(tmp)) { var buf=new byte[1024*1024]; int n; while((n=from.Read(buf,0,buf.Length))>0){ to.Write(buf,0,n); done+=n; progress("Saving your game files",done,total);} }
      File.SetLastWriteTimeUtc(tmp,info.LastWriteTimeUtc); File.Move(tmp,target);
     }
     else done+=info.Length;
    } else done+=info.Length;
    result[key]=target;
   }
   return result;
  }
  public static Dictionary<string,string> PrepareInputs(Dictionary<string,string> inputs,Action<string,long,long> progress,out string copyError)
  {
   copyError=null;
   // On a copy failure the original paths are returned and the message is reported through
   // copyError.
   Dictionary<string,string> stored; try { stored=StoreInputs(inputs,progress); } catch(Exception e){ copyError=e.Message; stored=new Dictionary<string,string>(inputs); }
   // The firmware entry is never persisted in setup-inputs.json, but still goes on to setup.
   var saved=new Dictionary<string,string>(stored); saved.Remove("firmware");
   // A failure to save is ignored; the returned paths are still used.
   try{SaveInputs(saved);}catch{}
   return stored;
  }
  /// <summary>
  /// False when no runtime is installed or the game is not built, and a "dev" build never needs a
  /// rebuild. Otherwise, built "1.0.0" against installed "1.1.0" returns true, and so does a
  /// missing build.json (null).
  /// </summary>
  public static bool GameNeedsRebuild() { string runtime=InstalledVersion("runtime"); if(runtime=="0.0.0" || !GameReady()) return false; string built=BuiltRuntime(); return built!="dev" && built!=runtime; }
  /// <summary>
  /// Also fixes the order in which StoreInputs copies and counts progress.
  /// </summary>
  public static readonly string[] InputKeys = new string[] { "pkg", "update", "dlc", "rap", "dlc-rap" };
  /// <summary>
  /// Builds six characters from the 31-character alphabet. Bytes of 248 or more are discarded
  /// because 248 is 8×31, so each character is equally likely. ValidRoom accepts 6 to 8 characters,
  /// more than this produces.
  /// </summary>
  public static string NewRoomCode() { var sb=new StringBuilder(); var b=new byte[1]; using(var rng=RandomNumberGenerator.Create()) while(sb.Length<6){ rng.GetBytes(b); if(b[0]<248) sb.Append(CodeAlphabet[b[0]%CodeAlphabet.Length]); } return sb.ToString(); }
  public static bool ValidRoom(string code) { return code!=null && Regex.IsMatch(code,"^[A-Z0-9]{6,8}$"); }
  private const string CodeAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
  /// <summary>
  /// Accepts a host of letters, digits, hyphens and dots with an optional port from 1 to 65535.
  /// "host" becomes "host:37530", while "host:0" and "host:99999" return null.
  /// </summary>
  public static string NormalizeServer(string text){ text=(text??"").Trim(); var m=Regex.Match(text,@"^([A-Za-z0-9]([A-Za-z0-9\-.]{0,251}[A-Za-z0-9])?)(:([0-9]{1,5}))?$"); if(!m.Success) return null; int port=37530; if(m.Groups[4].Success && (!int.TryParse(m.Groups[4].Value,out port) || port<1 || port>65535)) return null; return m.Groups[1].Value+":"+port; }
  /// <summary>
  /// Drops control characters and stops before the name would exceed 24 UTF-8 bytes; twelve "é"
  /// fill it exactly and a thirteenth is cut.
  /// </summary>
  public static string CleanName(string name) { var sb=new StringBuilder(); string s=(name??"").Trim(); for(int i=0;i<s.Length;i++){ char c=s[i]; if(char.IsControl(c)) continue; if(Encoding.UTF8.GetByteCount(sb.ToString()+c) > 24) break; sb.Append(c); } return sb.ToString().Trim(); }
  /// <summary>
  /// A configured firmware folder is used only if it exists; otherwise the game's own dev_flash.
  /// </summary>
  public static string DevFlash(Settings s) { if(!string.IsNullOrEmpty(s.firmware) && Directory.Exists(s.firmware)) return s.firmware; return Path.Combine(GameDir,"dev_flash"); }
 }
 public static class SessionSaves {
  public static string Root { get { return Path.Combine(Core.GameDir, "dev_hdd0", "home", "00000001", "savedata"); } }
  public static string Backup { get { return Root + ".online_backup"; } }
  /// <summary>
  /// Replaces savedata with the backup folder. It returns null on success or when there is no
  /// backup, and the error message otherwise.
  /// </summary>
  public static string Restore() { try { if(!Directory.Exists(Backup)) return null; if(Directory.Exists(Root)) Directory.Delete(Root, true); Directory.Move(Backup, Root); return null; } catch(Exception ex) { return ex.Message; } }
 }
 public sealed class OnlineChoice { public bool Host; public string Room; public string Name; public string Server; public int Players; public bool Smooth; }
 public static class Program {
 /// <summary>
 /// Windows command-line quoting: backslashes before a quote are doubled and the quote escaped, and
 /// trailing backslashes are doubled so the closing quote stays literal. For example, C:\Games\
 /// becomes "C:\Games\\".
 /// </summary>
 public static string Quote(string v){ return "\""+Regex.Replace(Regex.Replace(v,@"(\\*)""",@"$1$1\"""),@"(\\+)$",@"$1$1")+"\""; }
 [STAThread]
 public static int Main(string[] args) {
  string root=AppDomain.CurrentDomain.BaseDirectory; string newsFile=null,rebuildReport=null; bool handoff=true;
  // Options that need a value are skipped when too few arguments follow.
  for(int i=0;i<args.Length;i++){ if(args[i]=="--root" && i+1<args.Length) root=args[++i]; else if(args[i]=="--no-handoff") handoff=false; else if(args[i]=="--print-news" && i+1<args.Length) newsFile=args[++i]; else if(args[i]=="--test-rebuild" && i+1<args.Length) rebuildReport=args[++i]; else if(args[i]=="--snapshot" && i+1<args.Length) LauncherWindow.SnapshotPath=args[++i]; else if(args[i]=="--snapshot-dialog" && i+2<args.Length) { LauncherWindow.SnapshotDialog=args[++i]; LauncherWindow.SnapshotPath=args[++i]; } else if(args[i]=="--test-online" && i+3<args.Length) LauncherWindow.TestOnline=new OnlineChoice{ Host=args[++i]=="host", Room=args[++i], Players=int.Parse(args[++i]), Name="Tester", Server=Core.DefaultServer }; else if(args[i]=="--test-play" && i+1<args.Length) LauncherWindow.TestPlaySeconds=int.Parse(args[++i]); }
  Core.Root=Path.GetFullPath(root);
  try {
   // Writes a diagnostic report and exits; PrepareInputs here still copies files and rewrites
   // setup-inputs.json.
   if(rebuildReport!=null)
   {
    var sb=new StringBuilder();
    try{
     sb.AppendLine("built "+(Core.BuiltRuntime()??"null")+" installed "+Core.InstalledVersion("runtime")+" ready "+Core.GameReady()+" needsRebuild "+Core.GameNeedsRebuild());
     var saved=Core.SavedInputs();
     sb.AppendLine("inputsComplete "+Core.InputsComplete(saved)+" firmwareInstalled "+Core.FirmwareInstalled());
     string copyErr;
     var stored=Core.PrepareInputs(saved,(a,c,d)=>{},out copyErr);
     sb.AppendLine("copyError "+(copyErr??"none"));
     foreach(var kv in stored) sb.AppendLine(kv.Key+" = "+kv.Value+(File.Exists(kv.Value)?"  ("+new FileInfo(kv.Value).Length+" bytes, "+File.GetLastWriteTimeUtc(kv.Value).ToString("o")+")":""));
    }catch(Exception e){ sb.AppendLine("EXCEPTION "+e); }
    File.WriteAllText(rebuildReport,sb.ToString()); return 0;
   }
   // Fetch or parse errors are written into the file instead of failing the run.
   if(newsFile!=null) { string n; try { n=Core.FormatNews(Core.FetchText(Core.Base+"api/news")); } catch(Exception e) { n="unavailable: "+e.Message; } File.WriteAllText(newsFile,n); return 0; }
   var launcher=Core.ActiveDir("launcher");
   // Starts the installed launcher with --no-handoff so it does not hand off again, then exits.
   // This is skipped when that file is the running executable.
   if(handoff && launcher!=null){ var target=Path.Combine(launcher,"CometCrashLauncher.exe"); var current=System.Reflection.Assembly.GetExecutingAssembly().Location; if(File.Exists(target) && !Path.GetFullPath(target).Equals(current,StringComparison.OrdinalIgnoreCase)) { Process.Start(new ProcessStartInfo(target,"--root "+Quote(Core.Root)+" --no-handoff"){ UseShellExecute=false }); return 0; } }
   // Run blocks until the main window closes and returns the application's exit code.
   return new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose }.Run(new LauncherWindow());
  } catch(Exception ex) { System.Windows.MessageBox.Show(ex.Message,"Comet Crash Launcher",System.Windows.MessageBoxButton.OK,System.Windows.MessageBoxImage.Error); return 1; }
 }
 }
}
