using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;
using CometCrashLauncher;
using Xunit;

namespace CometCrashLauncher.Tests {
  /// <summary>
  /// Runs stubs/release_server.py on a folder of its own, with the launcher's requests going
  /// through it and its certificate the only one trusted.
  /// </summary>
  public sealed class ReleaseServer : IDisposable {
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "cometcrash-releases-" + Guid.NewGuid().ToString("N"));
    readonly Process server;

    public ReleaseServer() {
      Directory.CreateDirectory(Path.Combine(Folder, "api"));
      Directory.CreateDirectory(Path.Combine(Folder, "downloads"));
      string repo = AppDomain.CurrentDomain.BaseDirectory;
      while (!File.Exists(Path.Combine(repo, "stubs", "release_server.py"))) repo = Path.GetDirectoryName(repo);
      server = Process.Start(new ProcessStartInfo("python3", Program.Quote(Path.Combine(repo, "stubs", "release_server.py")) + " " + Program.Quote(Folder)) { UseShellExecute = false, RedirectStandardOutput = true });
      var line = server.StandardOutput.ReadLine().Split(' ');
      var cert = new X509Certificate2(line[1]);
      WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", int.Parse(line[0]));
      ServicePointManager.ServerCertificateValidationCallback = (s, c, chain, errors) => c != null && c.GetCertHashString() == cert.GetCertHashString();
    }

    public void Write(string path, string text) { File.WriteAllText(Path.Combine(Folder, path), text); }

    /// <summary>Serves the zip under downloads/ and describes it as the manifest would.</summary>
    public Package Serve(string version, string name, params string[] entries) {
      var zip = new MemoryStream();
      using (var a = new ZipArchive(zip, ZipArchiveMode.Create, true))
        for (int i = 0; i < entries.Length; i += 2)
          using (var w = new StreamWriter(a.CreateEntry(entries[i]).Open())) w.Write(entries[i + 1]);
      var bytes = zip.ToArray();
      File.WriteAllBytes(Path.Combine(Folder, "downloads", name), bytes);
      string sha; using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
      return new Package { version = version, url = "https://releases.example/cometcrash/downloads/" + name, bytes = bytes.Length, sha256 = sha };
    }

    public void Dispose() {
      server.Kill();
      WebRequest.DefaultWebProxy = null;
      ServicePointManager.ServerCertificateValidationCallback = null;
      try { Directory.Delete(Folder, true); } catch { }
    }
  }

  public class ReleaseServerTests : RootTest, IClassFixture<ReleaseServer> {
    readonly ReleaseServer server;
    readonly JavaScriptSerializer json = new JavaScriptSerializer();
    public ReleaseServerTests(ReleaseServer server) { this.server = server; }

    [Fact]
    public void NewsShowsEveryRelease() {
      server.Write("api/news", json.Serialize(new NewsResponse { releases = new[] {
        new ReleaseNews { version = "1.1.0", date = "2026-12-01", text = "Faster." },
        new ReleaseNews { version = "1.0.0", date = "2026-11-01", text = "First." } } }));
      Assert.Equal("v1.1.0  ·  2026-12-01\nFaster.\n\nv1.0.0  ·  2026-11-01\nFirst.", Core.FormatNews(Core.FetchText(Core.Base + "api/news")));
    }

    [Fact]
    public void UpdateInstallsTheRuntimeAndThenTheLauncher() {
      server.Write("downloads/latest.json", json.Serialize(new Manifest { schema = 1,
        runtime = server.Serve("1.2.0", "runtime-1.2.0.zip", "setup_game.py", "print()", "VERSION", "1.2.0\n"),
        launcher = server.Serve("0.5.0", "launcher-0.5.0.zip", "CometCrashLauncher.exe", "MZ", "VERSION", "0.5.0") }));
      var m = Core.ReadManifest(Core.FetchText(Core.Base + "downloads/latest.json"));
      var stages = new HashSet<string>();
      Core.Install("runtime", m.runtime, (stage, done, total) => stages.Add(stage));
      Core.Install("launcher", m.launcher, (stage, done, total) => stages.Add(stage));
      Assert.Equal("1.2.0", Core.InstalledVersion("runtime"));
      Assert.Equal("0.5.0", Core.InstalledVersion("launcher"));
      Assert.True(File.Exists(Path.Combine(Core.ActiveDir("runtime"), "setup_game.py")));
      Assert.True(File.Exists(Path.Combine(Core.ActiveDir("launcher"), "CometCrashLauncher.exe")));
      Assert.Equal(new[] { "Downloading", "Installing", "Verifying" }, stages.OrderBy(s => s));
    }

    [Fact]
    public void InstallRefusesWhatIsNotTheRelease() {
      var good = server.Serve("1.2.0", "runtime-1.2.0.zip", "setup_game.py", "", "VERSION", "1.2.0");
      Func<Action<Package>, Package> changed = change => { var p = new Package { version = good.version, url = good.url, bytes = good.bytes, sha256 = good.sha256 }; change(p); return p; };
      var refused = new (string component, Package package)[] {
        ("runtime", changed(p => p.sha256 = new string('0', 64))),
        ("runtime", changed(p => p.bytes += 1)),
        ("runtime", server.Serve("1.2.0", "escape.zip", "../x", "", "setup_game.py", "", "VERSION", "1.2.0")),
        ("runtime", changed(p => p.version = "1.2.1")),
        ("launcher", good)
      };
      foreach (var r in refused) {
        Assert.Throws<InvalidDataException>(() => Core.Install(r.component, r.package, (stage, done, total) => { }));
        Assert.Equal(r.component == "launcher" ? Core.Version : "0.0.0", Core.InstalledVersion(r.component));
        Assert.Empty(Directory.GetFiles(Core.LauncherDir, "*.download"));
      }
      Assert.Throws<InvalidDataException>(() => Core.ReadManifest(json.Serialize(new Manifest { schema = 2, runtime = good })));
      good.url = "https://releases.example/cometcrash/other/runtime-1.2.0.zip";
      Assert.Throws<InvalidDataException>(() => Core.ReadManifest(json.Serialize(new Manifest { schema = 1, runtime = good })));
    }
  }
}
