using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Markup;

namespace CometCrashLauncher {
  /// <summary>
  /// Main launcher window. While busy (setup or update) or while the game runs, the commands that
  /// would touch the game files stay disabled, and the status line follows that state.
  /// </summary>
  public sealed class LauncherWindow : Window {
    readonly TextBlock news, status, version;
    readonly ProgressBar progress;
    readonly Button play, online, setup, settings, check, openFolder, logs;
    readonly Image backdrop;
    Process game;
    string onlineText;
    bool busy;
    public static string SnapshotPath;
    public static string SnapshotDialog;
    public static int TestPlaySeconds;
    public static OnlineChoice TestOnline;
    bool rebuildAsked;
    public LauncherWindow() {
      // The layout lives in an embedded XAML resource. It is loaded as a throwaway window whose
      // look and content move over to this one.
      Window layout;
      using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Window.xaml"))
        layout = (Window)XamlReader.Load(s);
      Title = layout.Title;
      Width = layout.Width; Height = layout.Height; MinWidth = layout.MinWidth; MinHeight = layout.MinHeight;
      Background = layout.Background; Foreground = layout.Foreground; FontFamily = layout.FontFamily;
      WindowStartupLocation = WindowStartupLocation.CenterScreen;
      Resources = layout.Resources;
      // Content is detached from the loaded window first, because a WPF element can have only one
      // logical parent.
      var content = (UIElement)layout.Content; layout.Content = null; Content = content;
      layout.Close();
      // Returns null when a name is missing or has another type, so a renamed element in the XAML
      // fails later as a null reference.
      T Find<T>(string name) where T : class { return LogicalTreeHelper.FindLogicalNode(content, name) as T; }
      news = Find<TextBlock>("News"); status = Find<TextBlock>("Status"); version = Find<TextBlock>("Version");
      progress = Find<ProgressBar>("Progress"); backdrop = Find<Image>("Backdrop");
      play = Find<Button>("Play"); online = Find<Button>("Online");
      setup = Find<Button>("Setup"); settings = Find<Button>("Settings"); check = Find<Button>("Check");
      openFolder = Find<Button>("OpenFolder"); logs = Find<Button>("Logs");

      play.Click += (a, b) => Play();
      online.Click += (a, b) => Play(null, true);
      setup.Click += (a, b) => RunSetup();
      settings.Click += (a, b) => new SettingsWindow { Owner = this }.ShowDialog();
      check.Click += async (a, b) => await CheckForUpdates(true);
      openFolder.Click += (a, b) => { Directory.CreateDirectory(Core.GameDir); Process.Start("explorer.exe", Program.Quote(Core.GameDir)); };
      logs.Click += (a, b) => { Directory.CreateDirectory(Core.LogDir); Process.Start("explorer.exe", Program.Quote(Core.LogDir)); };
      Closing += (a, b) => {
        // Closing mid-install needs confirmation; any answer but Yes keeps the window open.
        if (busy) b.Cancel = MessageBox.Show(this, "Setup or an update is still running. Close anyway?", "Comet Crash", MessageBoxButton.YesNo) != MessageBoxResult.Yes;
      };

      {
        // Keep the previous session's news until the new one arrives (or as the offline fallback)
        var cached = Path.Combine(Core.LauncherDir, "news.txt");
        if (File.Exists(cached)) news.Text = File.ReadAllText(cached);
        LoadBackdrop();
      }
      RefreshState();
      Loaded += async (a, b) => {
        await LoadNews();
        // Snapshot mode renders a dialog or the main window to a PNG and then closes, skipping
        // update checks.
        if (SnapshotDialog != null) {
          var dlg = SnapshotDialog == "online" ? (Window)new OnlineWindow { Owner = this } : new SettingsWindow { Owner = this };
          // The delay lets the dialog finish layout and rendering before it is captured.
          dlg.ContentRendered += async (x, y) => { await System.Threading.Tasks.Task.Delay(500); Snapshot(SnapshotPath, (FrameworkElement)dlg.Content); dlg.Close(); Close(); };
          dlg.ShowDialog();
          return;
        } else if (SnapshotPath != null) {
          await System.Threading.Tasks.Task.Delay(500);
          Snapshot(SnapshotPath);
          // With no test play asked for, a plain snapshot run ends here.
          if (TestPlaySeconds == 0) { Close(); return; }
        }
        // Test play runs the game for a fixed time, kills it, then waits so the exit handler can
        // log and restore saves before closing.
        if (TestPlaySeconds > 0) {
          Play(TestOnline);
          await System.Threading.Tasks.Task.Delay(TestPlaySeconds * 1000);
          try { if (game != null) game.Kill(); } catch {}
          await System.Threading.Tasks.Task.Delay(2000);
          Close();
          return;
        }
        await CheckForUpdates(false);
        // The rebuild prompt only comes up when nothing else is running, so it never races an
        // update or a live game.
        if (!busy && game == null && Core.GameNeedsRebuild()) RunSetup(true);
      };
    }

    // --------------------------------------------------------------- UI state

    void Snapshot(string path, FrameworkElement root = null) {
      root = root ?? (FrameworkElement)Content;
      // Sizes are rounded up and kept at least 1, since RenderTargetBitmap rejects a zero size,
      // e.g. before layout.
      int w = (int)Math.Ceiling(root.ActualWidth), h = (int)Math.Ceiling(root.ActualHeight);
      var rtb = new RenderTargetBitmap(Math.Max(w, 1), Math.Max(h, 1), 96, 96, PixelFormats.Pbgra32);
      rtb.Render(root);
      var png = new PngBitmapEncoder();
      png.Frames.Add(BitmapFrame.Create(rtb));
      using (var f = File.Create(path)) png.Save(f);
    }

    void LoadBackdrop() {
      string pic = Path.Combine(Core.TitleDir, "PIC1.PNG");
      try {
        if (!File.Exists(pic)) return;
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad; // release the file handle right away so setup can replace it
        bmp.UriSource = new Uri(pic);
        bmp.EndInit();
        backdrop.Source = bmp;
      } catch {
        // A locked or replaced background is only cosmetic
      }
    }

    void RefreshState() {
      string runtime = Core.InstalledVersion("runtime");
      // The version shown here is this build's own, not the one read from disk.
      version.Text = "Launcher v" + Core.Version +
        "   ·   Runtime " + (runtime == "0.0.0" ? "not installed" : "v" + runtime);
      version.ToolTip = Core.Root;
      // Play needs a ready game. Setup and update only need the launcher idle and no game running.
      play.IsEnabled = online.IsEnabled = !busy && game == null && Core.GameReady();
      setup.IsEnabled = check.IsEnabled = !busy && game == null;
      if (!busy) {
        progress.IsIndeterminate = false;
        progress.Value = 0;
        // Status priority: running game, pending rebuild, ready, not set up.
        status.Text = game != null ? (onlineText ?? "Comet Crash is running.")
          : Core.GameNeedsRebuild() ? "The update is downloaded but the game isn't rebuilt yet: press SET UP GAME."
          : Core.GameReady() ? "Ready."
          : "Set up the game from your own PKG and RAP files to play.";
      }
    }

    void SetBusy(bool on, string text) {
      busy = on;
      if (text != null) status.Text = text;
      progress.IsIndeterminate = on;
      RefreshState();
      // Sets the text again after RefreshState, because RefreshState only writes the status while
      // not busy.
      if (on) status.Text = text; // RefreshState would overwrite it
    }

    /// <summary>
    /// Can be called from worker threads, so UI work goes through the dispatcher. A total of 0 or
    /// less shows an indeterminate bar with the stage text alone.
    /// </summary>
    void Report(string stage, long done, long total) {
      Dispatcher.BeginInvoke((Action)(() => {
        progress.IsIndeterminate = total <= 0;
        if (total > 0) progress.Value = 100.0 * done / total;
        // Bytes shown in MB, e.g. 52428800 of 104857600 gives "50.0 of 100.0 MB" and 50 %.
        status.Text = total > 0
          ? string.Format("{0}: {1:0.0} of {2:0.0} MB", stage, done / 1048576.0, total / 1048576.0)
          : stage;
      }));
    }

    // ------------------------------------------------------------- background

    async System.Threading.Tasks.Task LoadNews() {
      string text = null;
      await System.Threading.Tasks.Task.Run(() => {
        try { text = Core.FormatNews(Core.FetchText(Core.Base + "api/news")); }
        catch {
          // Offline or the server is down: the last saved news (or the placeholder) stays
        }
      });
      if (text != null) {
        news.Text = text;
        try { Core.AtomicText(Path.Combine(Core.LauncherDir, "news.txt"), text); } catch {}
      } else if (news.Text == "Loading news...") {
        news.Text = "News is unavailable right now.";
      }
    }

    async System.Threading.Tasks.Task CheckForUpdates(bool asked) {
      // Re-entry guard: the automatic check and the button can overlap.
      if (busy) return;
      SetBusy(true, "Checking for updates...");
      Manifest m = null;
      Exception err = null;
      await System.Threading.Tasks.Task.Run(() => {
        try { m = Core.ReadManifest(Core.FetchText(Core.Base + "downloads/latest.json")); }
        catch (Exception e) { err = e; }
      });
      SetBusy(false, null);
      if (err != null) {
        status.Text = "Could not check for updates." + (Core.GameReady() ? " The installed game is still playable." : "");
        return;
      }
      var pending = new List<KeyValuePair<string, Package>>();
      // Only strictly newer versions are offered. The runtime is queued before the launcher, so
      // the launcher's restart comes after the runtime is in place.
      if (m.runtime != null && Core.ParseVersion(m.runtime.version) > Core.ParseVersion(Core.InstalledVersion("runtime"))) pending.Add(new KeyValuePair<string, Package>("runtime", m.runtime));
      if (m.launcher != null && Core.ParseVersion(m.launcher.version) > Core.ParseVersion(Core.InstalledVersion("launcher"))) pending.Add(new KeyValuePair<string, Package>("launcher", m.launcher));
      if (pending.Count == 0) {
        if (asked) status.Text = "Everything is up to date.";
        return;
      }
      string names = string.Join(", ", pending.Select(p => p.Key + " v" + p.Value.version + string.Format(" ({0:0} MB)", p.Value.bytes / 1048576.0)));
      if (MessageBox.Show(this, "An update is available: " + names + ".\n\nUpdate now?",
            "Comet Crash", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        return;

      SetBusy(true, "Updating...");
      bool restart = false;
      await System.Threading.Tasks.Task.Run(() => {
        // Stops at the first failure; packages already installed stay installed.
        foreach (var p in pending) {
          try {
            Core.Install(p.Key, p.Value, Report);
            if (p.Key == "launcher") restart = true;
          } catch (Exception e) { err = e; return; }
        }
      });
      SetBusy(false, null);
      if (err != null) {
        MessageBox.Show(this, err.Message, "Update failed", MessageBoxButton.OK, MessageBoxImage.Error);
        return;
      }
      if (restart) {
        // The new launcher is started from the active install directory with --no-handoff, then
        // this one closes.
        Process.Start(new ProcessStartInfo(Path.Combine(Core.ActiveDir("launcher"), "CometCrashLauncher.exe"),
          "--root " + Program.Quote(Core.Root) + " --no-handoff") { UseShellExecute = false });
        Close();
        return;
      }
      RefreshState();
      // A runtime update can make the built game stale, so the rebuild prompt follows.
      if (Core.GameNeedsRebuild()) RunSetup(true);
    }

    // --------------------------------------------------------------- commands

    async void RunSetup(bool auto = false) {
      if (busy || game != null) return;
      var inputs = Core.SavedInputs();
      // An automatic rebuild with complete saved inputs skips the dialog. Otherwise an automatic
      // prompt is shown at most once per session.
      if (!(auto && Core.InputsComplete(inputs))) {
        if (auto) {
          // A rebuild prompt that gets cancelled must not come back on every check
          if (rebuildAsked) return;
          rebuildAsked = true;
        }
        var dlg = new SetupWindow { Owner = this };
        if (dlg.ShowDialog() != true) return;
        inputs = dlg.Inputs;
      }
      SetBusy(true, "Saving your game files...");
      string copyErr = null;
      var src = inputs;
      // The worker gets a copy of the reference in src, because inputs itself is reassigned with
      // the result.
      inputs = await System.Threading.Tasks.Task.Run(() => Core.PrepareInputs(src, Report, out copyErr));
      SetBusy(false, null);
      if (copyErr != null)
        MessageBox.Show(this, "Your game files could not be copied into the game folder (" + copyErr +
          "). Setup goes on with the originals; keep them until this works.", "Comet Crash",
          MessageBoxButton.OK, MessageBoxImage.Warning);

      string rt = Core.ActiveDir("runtime");
      string script = rt != null ? Path.Combine(rt, "setup_game.py") : null;
      string python = rt != null ? Path.Combine(rt, "python", "python.exe") : null;
      // Python is only checked when script is non-null, so a null runtime directory never reaches
      // File.Exists.
      if (script == null || !File.Exists(script) || !File.Exists(python)) {
        MessageBox.Show(this, "The game runtime is not installed yet. Use CHECK FOR UPDATES to download it, then set up again.",
          "Comet Crash", MessageBoxButton.OK, MessageBoxImage.Information);
        return;
      }
      Directory.CreateDirectory(Core.LogDir);
      var log = Path.Combine(Core.LogDir, "setup.log");
      var sb = new StringBuilder();
      // -I runs Python in isolated mode, so the user's environment and site packages do not affect
      // setup.
      sb.Append("-I " + Program.Quote(script) + " --root " + Program.Quote(Core.Root));
      foreach (var kv in inputs) sb.Append(" --" + kv.Key + " " + Program.Quote(kv.Value));
      var info = new ProcessStartInfo(python, sb.ToString()) {
        UseShellExecute = false, CreateNoWindow = true,
        RedirectStandardOutput = true, RedirectStandardError = true,
        WorkingDirectory = rt
      };
      SetBusy(true, "Setting up the game...");
      var writer = new StreamWriter(log, false) { AutoFlush = true };
      var p = new Process { StartInfo = info, EnableRaisingEvents = true };
      // stdout and stderr arrive on separate threads, so log writes are locked. Lines of the form
      // "STEP n/m text" drive the progress bar.
      DataReceivedEventHandler onData = (a, e) => {
        if (e.Data == null) return;
        lock (writer) writer.WriteLine(e.Data);
        var m = System.Text.RegularExpressions.Regex.Match(e.Data, @"^STEP (\d+)/(\d+) (.*)$");
        if (m.Success) Report(m.Groups[3].Value, long.Parse(m.Groups[1].Value), long.Parse(m.Groups[2].Value));
      };
      p.OutputDataReceived += onData;
      p.ErrorDataReceived += onData;
      // Exited fires off the UI thread and can come before the last output lines; WaitForExit() waits
      // for them. The process and log are then disposed on the UI thread, and the backdrop reloads
      // because setup may have replaced PIC1.PNG.
      p.Exited += (a, b) => { p.WaitForExit(); Dispatcher.BeginInvoke((Action)(() => {
        int code = p.ExitCode;
        p.Dispose();
        writer.Dispose();
        SetBusy(false, null);
        LoadBackdrop();
        if (code == 0)
          status.Text = auto ? "The game is rebuilt for the update. Ready to play." : "Setup finished. Ready to play.";
        else
          MessageBox.Show(this, "Setup failed (code " + code + "). The log is in " + log + ".",
            "Comet Crash", MessageBoxButton.OK, MessageBoxImage.Error);
      })); };
      try { p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine(); }
      catch (Exception e) { writer.Dispose(); SetBusy(false, null); MessageBox.Show(this, e.Message, "Setup failed", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    void Play(OnlineChoice net = null, bool onlineMenu = false) {
      if (!Core.GameReady() || game != null) return;
      if (Core.GameNeedsRebuild()) {
        RunSetup(true);
        return;
      }
      // Saves from an earlier online game must be restored before any new start, or the game would
      // run on the session's saves.
      string restoreErr = SessionSaves.Restore();
      if (restoreErr != null) {
        MessageBox.Show(this, "Your own saves could not be put back after the last online game, so the game was not started (nothing is lost; they are in " +
          "game\\dev_hdd0\\home\\00000001\\savedata.online_backup).\n\n" + restoreErr, "Comet Crash", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }
      var settings = Settings.Load(Core.Root);
      string flash = Core.DevFlash(settings);
      var info = new ProcessStartInfo(Core.GameExe, Program.Quote(Core.Eboot)) {
        UseShellExecute = false, CreateNoWindow = true,
        RedirectStandardOutput = true, RedirectStandardError = true,
        WorkingDirectory = Path.GetDirectoryName(Core.GameExe)
      };
      var e = info.EnvironmentVariables;
      e["PS3_HDD0_ROOT"] = Path.Combine(Core.GameDir, "dev_hdd0");
      e["PS3_HDD1_ROOT"] = Path.Combine(Core.GameDir, "dev_hdd1");
      e["PS3_VFS_ROOT"] = Core.TitleDir;
      if (Directory.Exists(flash)) e["PS3_DEV_FLASH"] = flash;
      e["SPU_INTERP_UNLIFTED"] = "1";
      e["SPURS_JC_EVENTS"] = "0";
      e["PS3RECOMP_VK_GUEST_PROGRAMS"] = "1";
      e["PS3RECOMP_VK_WINDOW"] = "1";
      e["PS3_TITLE"] = "Comet Crash";
      e["PS3_VERBOSE"] = "0";
      e["MSGDIALOG_ANSWER"] = "no";
      e["PS3RECOMP_FULLSCREEN"] = settings.fullscreen ? "1" : "0";
      e["PS3RECOMP_WINDOW_SIZE"] = settings.window_size ?? "1280x720";
      string res = settings.render_res ?? "720p";
      // Mapping: 720p is base 720 ×1, 1080p is 1080 ×1, 1440p is 720 ×2, 2160p is 1080 ×2.
      e["PS3RECOMP_VIDEO_RES"] = res == "1080p" || res == "2160p" ? "1080" : "720";
      e["PS3RECOMP_RES_SCALE"] = res == "1440p" || res == "2160p" ? "2" : "1";
      e["PS3RECOMP_VSYNC"] = settings.vsync ? "1" : "0";
      e["PS3RECOMP_FPS_CAP"] = "60";
      e["PS3RECOMP_OSD"] = settings.overlay ? "1" : "0";
      if (!settings.sound) e["SDL_AUDIODRIVER"] = "dummy";

      onlineText = null;
      if (onlineMenu) e["PS3RECOMP_NET_UI"] = "menu";
      if (net != null) {
        e["PS3RECOMP_NET"] = net.Host ? "host" : "join";
        e["PS3RECOMP_NET_SERVER"] = net.Server;
        e["PS3RECOMP_NET_ROOM"] = net.Room;
        e["PS3RECOMP_NET_NAME"] = net.Name;
        e["PS3RECOMP_NET_PLAYERS"] = net.Players.ToString();
        e["PAD_VIRTUAL"] = net.Players.ToString();
        if (net.Host) e["PS3RECOMP_NET_RATE"] = "60";
        // Online sessions render 1080p as 1080 base at scale 2.
        if (res == "1080p") e["PS3RECOMP_RES_SCALE"] = "2";
        onlineText = (net.Host ? "Online: hosting room " : "Online: joined room ") + net.Room + " (" + net.Players + " players)  ·  " + net.Server;
      }

      Directory.CreateDirectory(Core.LogDir);
      Directory.CreateDirectory(Path.Combine(Core.GameDir, "dev_hdd1"));
      var writer = new StreamWriter(Path.Combine(Core.LogDir, "game.log"), false) { AutoFlush = true };
      game = new Process { StartInfo = info, EnableRaisingEvents = true };
      DataReceivedEventHandler onData = (a, b) => {
        if (b.Data != null) lock (writer) writer.WriteLine(b.Data);
      };
      game.OutputDataReceived += onData;
      game.ErrorDataReceived += onData;
      // Runs on the UI thread: clears the game, then tries the save restore again; a failure
      // leaves the backup for the next start.
      Action ended = () => {
        game.Dispose();
        game = null;
        lock (writer) writer.Dispose();
        onlineText = null;
        string restoreError = SessionSaves.Restore();
        RefreshState();
        if (restoreError != null)
          MessageBox.Show(this, "Your own saves could not be put back after the online game. They are safe in " +
            "game\\dev_hdd0\\home\\00000001\\savedata.online_backup, and the launcher will try again the next time you start the game." +
            "\n\n" + restoreError, "Comet Crash", MessageBoxButton.OK, MessageBoxImage.Warning);
      };
      // WaitForExit() lets the last output lines reach the log before ended disposes it.
      game.Exited += (a, b) => { ((Process)a).WaitForExit(); Dispatcher.BeginInvoke((Action)(() => {
        // The launched process can exit while a process named CometCrash still runs. Cleanup
        // waits, polling every 1.5 s, until none is left.
        Func<bool> running = () => {
          var procs = Process.GetProcessesByName("CometCrash");
          foreach (var p in procs) p.Dispose();
          return procs.Length > 0;
        };
        if (!running()) { ended(); return; }
        var wait = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        wait.Tick += (x, y) => { if (running()) return; wait.Stop(); ended(); };
        wait.Start();
      })); };
      try {
        game.Start();
        game.BeginOutputReadLine();
        game.BeginErrorReadLine();
      } catch (Exception ex) {
        // A failed start clears state so Play is enabled again through RefreshState below.
        game = null;
        onlineText = null;
        writer.Dispose();
        MessageBox.Show(this, ex.Message, "Could not start the game", MessageBoxButton.OK, MessageBoxImage.Error);
      }
      RefreshState();
    }
  }
}
