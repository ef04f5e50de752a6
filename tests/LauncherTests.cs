using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CometCrashLauncher;
using Xunit;

// Core.Root is process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CometCrashLauncher.Tests {
  /// <summary>Each test gets a launcher root of its own.</summary>
  public abstract class RootTest : IDisposable {
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "cometcrash-" + Guid.NewGuid().ToString("N"));
    protected RootTest() { Directory.CreateDirectory(Dir); Core.Root = Dir; }
    public void Dispose() { try { Directory.Delete(Dir, true); } catch { } }
  }

  public class LauncherTests : RootTest {
    Dictionary<string, string> OwnFiles() {
      var inputs = new Dictionary<string, string>();
      foreach (var key in Core.InputKeys.Concat(new[] { "firmware" })) {
        inputs[key] = Path.Combine(Dir, "own", key + ".bin");
        Directory.CreateDirectory(Path.GetDirectoryName(inputs[key]));
        File.WriteAllText(inputs[key], key);
      }
      return inputs;
    }

    [Fact]
    public void SetUpGameCopiesTheOwnFilesAndSavesTheirPaths() {
      var inputs = OwnFiles();
      string copyError;
      var stored = Core.PrepareInputs(inputs, (stage, done, total) => { }, out copyError);
      Assert.Null(copyError);
      var saved = Core.SavedInputs();
      foreach (var key in Core.InputKeys) {
        Assert.Equal(Path.Combine(Core.InputsDir, key, key + ".bin"), stored[key]);
        Assert.Equal(key, File.ReadAllText(stored[key]));
        Assert.Equal(stored[key], saved[key]);
      }
      // The firmware goes on to the setup script but is not kept.
      Assert.Equal(inputs["firmware"], stored["firmware"]);
      Assert.False(saved.ContainsKey("firmware"));
      Assert.True(Core.InputsComplete(saved));
    }

    [Fact]
    public void SetUpGameKeepsTheOriginalPathsWhenAFileIsMissing() {
      var inputs = OwnFiles();
      File.Delete(inputs["rap"]);
      string copyError;
      var stored = Core.PrepareInputs(inputs, (stage, done, total) => { }, out copyError);
      Assert.NotNull(copyError);
      foreach (var key in Core.InputKeys) Assert.Equal(inputs[key], Core.SavedInputs()[key]);
      Assert.Equal(inputs, stored);
    }

    [Fact]
    public void RebuildFollowsTheRuntimeTheGameWasBuiltFor() {
      foreach (var f in new[] { Core.GameExe, Core.Eboot }) { Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllText(f, ""); }
      Core.AtomicText(Path.Combine(Core.LauncherDir, "runtime.json"), "{\"version\":\"1.1.0\",\"directory\":\"runtime-1.1.0-" + new string('a', 32) + "\"}");
      string build = Path.Combine(Core.GameDir, "bin", "build.json");
      File.WriteAllText(build, "{\"runtime\":\"1.0.0\"}");
      Assert.True(Core.GameNeedsRebuild());
      File.WriteAllText(build, "{\"runtime\":\"1.1.0\"}");
      Assert.False(Core.GameNeedsRebuild());
      File.WriteAllText(build, "{\"runtime\":\"dev\"}");
      Assert.False(Core.GameNeedsRebuild());
    }

    [Fact]
    public void PlayRestoresTheOwnSavesAfterAnOnlineSession() {
      foreach (var d in new[] { SessionSaves.Root, SessionSaves.Backup }) { Directory.CreateDirectory(d); File.WriteAllText(Path.Combine(d, "save"), d == SessionSaves.Root ? "session" : "own"); }
      Assert.Null(SessionSaves.Restore());
      Assert.Equal("own", File.ReadAllText(Path.Combine(SessionSaves.Root, "save")));
      Assert.False(Directory.Exists(SessionSaves.Backup));
    }

    [Fact]
    public void SettingsComeBackAsSavedAndAsDefaultsWhenBroken() {
      var s = new Settings { window_size = "1920x1080", render_res = "1440p", fullscreen = true, vsync = false, sound = false, firmware = "fw", online_name = "Ann", online_server = "host:1" };
      s.Save(Core.Root);
      // The second save replaces the file that the first one made.
      s.overlay = false;
      s.Save(Core.Root);
      var l = Settings.Load(Core.Root);
      Assert.Equal(new object[] { "1920x1080", "1440p", true, false, false, false, "fw", "Ann", "host:1" },
        new object[] { l.window_size, l.render_res, l.fullscreen, l.vsync, l.overlay, l.sound, l.firmware, l.online_name, l.online_server });
      File.WriteAllText(Path.Combine(Core.LauncherDir, "settings.json"), "{broken");
      var d = Settings.Load(Core.Root);
      Assert.Equal(new object[] { "1280x720", "720p", false, true, true, true, null, "Player", Core.DefaultServer },
        new object[] { d.window_size, d.render_res, d.fullscreen, d.vsync, d.overlay, d.sound, d.firmware, d.online_name, d.online_server });
    }

    [Fact]
    public void RulesOfTheOnlineAndStartCode() {
      Assert.Equal("host:37530", Core.NormalizeServer(" host "));
      Assert.Null(Core.NormalizeServer("host:0"));
      Assert.True(Core.ValidRoom(Core.NewRoomCode()));
      Assert.Equal(new string('é', 12), Core.CleanName(new string('é', 20)));
      Assert.Equal("\"C:\\dir\\\\\"", Program.Quote("C:\\dir\\"));
      Assert.Equal("\"say \\\"hi\\\\\\\"\"", Program.Quote("say \"hi\\\""));
      Assert.Throws<InvalidDataException>(() => Core.ParseVersion("1.2"));
      Assert.Throws<InvalidDataException>(() => Core.ParseVersion("01.2.3"));
    }

    [Fact]
    public void TheMainWindowLayoutNamesEveryElementTheWindowLooksUp() {
      XDocument xaml;
      using (var s = typeof(Core).Assembly.GetManifestResourceStream("Window.xaml")) xaml = XDocument.Load(s);
      var named = xaml.Descendants().Where(e => e.Attributes().Any(a => a.Name.LocalName == "Name"))
        .ToDictionary(e => e.Attributes().First(a => a.Name.LocalName == "Name").Value);
      var types = new Dictionary<string, string> {
        { "Backdrop", "Image" }, { "News", "TextBlock" }, { "Status", "TextBlock" }, { "Progress", "ProgressBar" }, { "Version", "TextBlock" },
        { "Play", "Button" }, { "Online", "Button" }, { "Setup", "Button" }, { "Settings", "Button" }, { "Check", "Button" }, { "OpenFolder", "Button" }, { "Logs", "Button" }
      };
      foreach (var t in types) Assert.Equal(t.Value, named[t.Key].Name.LocalName);
      Assert.Equal("Loading news...", (string)named["News"].Attribute("Text"));
    }
  }
}
