/*
 * Runs the WPF application's startup and lifetime. It keeps one copy per data folder with a named
 * mutex and forwards a second start's arguments over a named pipe. It loads the database and
 * licence, applies the theme, registers global shortcuts and builds a tray icon whose menu is
 * rebuilt on each opening. A one-minute timer calls ApplyLock, which turns shortcuts, the window
 * and open tools on or off whenever the licence state flips, and every six hours the timer also
 * starts a background licence refresh and update check. When TestMain is set, the single-copy
 * check, tray, shortcut registration and timer are skipped, and the test runs and then quits.
 */
using System;
using System.Collections.Generic;
using Drawing = System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Mint.Client;
using Swatch.Core;
using Swatch.Ui;

namespace Swatch
{
    public partial class App : Application
    {
        public static Db? Data { get; private set; }
        /// <summary>
        /// Stays at this value until the newest history entry or SetColour replaces it.
        /// </summary>
        public static Rgb Colour { get; private set; } = new(0xFF, 0x94, 0x57);
        /// <summary>
        /// A no-op until OnStartup replaces it with a closure that keeps any --theme override from
        /// the command line.
        /// </summary>
        public static Action ThemeSetting { get; private set; } = () => { };

        /// <summary>
        /// Only usable after OnStartup has created Data; before that the null-forgiving dereference
        /// throws.
        /// </summary>
        public static Settings Cfg => Data!.Settings;
        public static Hotkeys? Keys { get; private set; }
        public static bool Allowed => Licensing.Full;
        /// <summary>
        /// Bitmaps for the tray menu's colour swatches, kept so the next rebuild of the menu can
        /// dispose them.
        /// </summary>
        private readonly List<Drawing.Image> _menuImages = [];

        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(60) };
        private Mutex? _single;
        private MainWindow? _window;
        private Forms.NotifyIcon? _tray;
        private Drawing.Icon? _trayIcon;
        private DispatcherTimer? _trim;
        private bool _quitting;
        /// <summary>
        /// Tick measures the time since this against 6 * 3600 in Fmt.Now's units.
        /// </summary>
        private long _licenceCheckedAt;
        /// <summary>
        /// The licence state ApplyLock last acted on; it is set again after the window is built, so
        /// only a real change later triggers the lock or unlock path.
        /// </summary>
        private bool _wasAllowed = true;
        /// <summary>
        /// The page a balloon click opens, set just before each balloon is shown.
        /// </summary>
        private string _balloonPage = "Picker";

        public static Func<Task>? TestMain { get; set; }

        private static App Me => (App)Current;
        /// <summary>
        /// Mutex and pipe name from the lowercased data folder's SHA-256, cut to 12 hex characters
        /// (6 bytes), so paths that differ only in case share one copy and different folders run
        /// side by side.
        /// </summary>
        private static string Channel => "Swatch." +
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(Paths.DataDir.ToLowerInvariant())))[..12];

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Closing or hiding the main window must not end the app; only Quit's Shutdown does.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // UI-thread exceptions are logged and marked handled so the app keeps running.
            DispatcherUnhandledException += (_, ex) => { Log.Write("UI: " + ex.Exception); ex.Handled = true; };

            // One copy per data folder; a second start hands its arguments to the first.
            if (TestMain == null && !e.Args.Contains("--shot"))
            {
                // Created owned; first is false when another process already holds the name. The
                // field keeps the handle open for the app's lifetime.
                _single = new Mutex(true, "Local\\" + Channel, out bool first);
                // Shutdown here runs before Data exists, which is why OnExit uses Data?.
                if (!first) { Send(e.Args); Shutdown(); return; }
                Listen();
            }

            Data = new Db();
            Licensing.Reload();

            // Start from the last colour picked.
            var latest = Data.History(1);
            // History may return null or nothing; the default colour then stays.
            if (latest != null && latest.Count == 1) Colour = latest[0];

            string? forced = null;
            int i = Array.IndexOf(e.Args, "--theme");
            // The value must follow the flag: a trailing "--theme" with nothing after it is
            // ignored.
            if (i >= 0 && i + 1 < e.Args.Length) forced = e.Args[i + 1];
            ThemeSetting = () => Kit.ApplyTheme(forced ?? Cfg.Theme);
            ThemeSetting();
            // The system raises this event off the UI thread, so the theme is reapplied through
            // the dispatcher.
            Microsoft.Win32.SystemEvents.UserPreferenceChanged += (_, _) =>
                Dispatcher.BeginInvoke(new Action(() => Kit.ApplyTheme(forced ?? Cfg.Theme)));

            _window = new MainWindow();
            MainWindow = _window;
            _wasAllowed = Allowed;

            Keys = new Hotkeys();
            Keys.Pressed += OnHotkey;
            // Licence changes can be raised from background work, so ApplyLock is posted to the UI
            // thread.
            Licensing.Changed += () => Dispatcher.BeginInvoke(new Action(ApplyLock));

            var test = TestMain;
            if (test != null)
            {
                // Queued so the test starts after OnStartup returns; Quit runs whether it passes
                // or not, and a failure sets exit code 1.
                Dispatcher.BeginInvoke(async () =>
                {
                    try { await test(); }
                    catch (Exception ex) { Console.WriteLine("TEST HOST FAILED: " + ex); Environment.ExitCode = 1; }
                    finally { Quit(); }
                });
                // Tests skip the tray, shortcut registration, timer, background licence check and
                // command-line handling.
                return;
            }

            ApplyHotkeys();
            SetupTray();
            Autostart.FirstRun();

            _timer.Tick += (_, _) => Tick();
            _timer.Start();
            _licenceCheckedAt = Fmt.Now;
            // Not awaited; LicenceBackground catches and logs its own errors.
            LicenceBackground();

            // A launch at sign-in gets the icon, not a window.
            bool quiet = e.Args.Contains("--tray");
            Command(e.Args, showWindowByDefault: !quiet);

            // Once the app is idle: warm up, and give memory back after a quiet start.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Queued at ApplicationIdle priority, so it runs only after startup work and the
                // first window have been handled.
                if (Allowed) Do.Warm();
                if (quiet) Idle();
            }), DispatcherPriority.ApplicationIdle);

            if (!Allowed)
                Log.Write("Started without a licence: " + Licensing.ShortLabel(Licensing.Status) + ". Shortcuts are not registered.");
        }

        // What a second start says goes to the copy that is running.
        private static void Send(string[] args)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", Channel, PipeDirection.Out);
                // Waits up to 1.5 seconds for the first copy; a timeout is logged and this copy
                // still shuts down.
                pipe.Connect(1500);
                using var writer = new StreamWriter(pipe, Encoding.UTF8);
                // Arguments travel newline-separated, so an argument containing a newline arrives
                // split. With no arguments an empty string is sent, which the listener turns into
                // an empty array, and the first copy just shows its window.
                writer.Write(string.Join('\n', args));
            }
            catch (Exception ex) { Log.Write("Could not reach the running copy: " + ex.Message); }
        }

        private void Listen()
        {
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        // One server instance per pass, limited to the current user; after each
                        // client the pipe is disposed and a fresh one waits.
                        using var pipe = new NamedPipeServerStream(Channel, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly);
                        // Blocks this background thread until a second start connects.
                        pipe.WaitForConnection();
                        using var reader = new StreamReader(pipe, Encoding.UTF8);
                        // ReadToEnd returns when the sender disposes its writer and closes the
                        // pipe; empty entries are dropped.
                        var args = reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
                        // Handled on the UI thread with showWindowByDefault true, so a plain
                        // second start brings the window forward.
                        Dispatcher.BeginInvoke(() => Command(args, true));
                    }
                    catch (Exception ex) { Log.Write("Listening for a second start: " + ex.Message); Thread.Sleep(1000); }
                }
            })
            { IsBackground = true, Name = "Swatch second start" }.Start();
        }

        // Swatch.exe --pick and the like, from a command line or a second start.
        public void Command(string[] args, bool showWindowByDefault)
        {
            if (!Allowed)
            {
                // A launch at sign-in gets the icon; anything that asked for something says why it was refused.
                var asked = args.Where(a => a != "--tray").ToArray();
                // For "--tray --pick", asked is ["--pick"]: the refusal is logged and the window
                // shown.
                if (asked.Length > 0) Log.Write($"Ignored on the command line ({string.Join(' ', asked)}): {Licensing.ShortLabel(Licensing.Status)}.");
                if (showWindowByDefault || asked.Length > 0) ShowWindow();
                return;
            }
            // Only the first matching flag in this order is acted on; "--measure --pick" picks.
            if (args.Contains("--pick")) { Do.Pick(); return; }
            if (args.Contains("--measure")) { Do.Measure(); return; }
            if (args.Contains("--ruler")) { Do.ToggleRuler(); return; }
            if (args.Contains("--palettes")) { ShowWindow(); _window!.Go("Palettes"); return; }

            // Double-clicking a picture opens it here rather than somewhere else
            var picture = args.FirstOrDefault(a => !a.StartsWith("--") && File.Exists(a) && Kit.IsPicture(a));
            // A path counts only if it does not start with "--", exists and is a picture; the
            // first such argument wins.
            if (picture != null) { ShowWindow(); _window!.OpenImage(picture); return; }

            if (showWindowByDefault) ShowWindow();
        }

        public static void ShowMain(string? page = null)
        {
            Me.ShowWindow();
            if (page != null) Me._window!.Go(page);
        }

        private void ShowWindow()
        {
            // Cancels any pending memory trim now that the window is in use.
            _trim?.Stop();
            // Refreshed on every show so the window reflects the current licence.
            _window!.ApplyLicence();
            _window.Show();
            if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
            _window.Activate();
        }

        public static MainWindow? Window => Me._window;

        private void OnHotkey(string action)
        {
            if (action == "pick") Do.Pick();
            else if (action == "measure") Do.Measure();
        }

        public static void ApplyHotkeys()
        {
            // Null only before OnStartup has created the shortcuts.
            if (Keys == null) return;
            // A locked copy releases every shortcut.
            if (!Allowed) Keys.Clear();
            else
            {
                Keys.Apply(new[]
                {
                    ("pick", Cfg.PickKey.Mods, Cfg.PickKey.Key),
                    ("measure", Cfg.MeasureKey.Mods, Cfg.MeasureKey.Key),
                });
                // Refused and Watched are read after Apply and describe that registration.
                foreach (var refused in Keys.Refused)
                    Log.Write($"The shortcut for {refused} is taken by another program.");
                foreach (var watched in Keys.Watched)
                    Log.Write("The shortcut for " + watched + " is one of Windows' own; Swatch takes it over while it runs.");
            }
            Log.Write(Keys.Count == 0 ? "No shortcuts are registered." : $"{Keys.Count} shortcut(s) registered.");
            // Raised on both the locked and unlocked paths.
            HotkeysChanged?.Invoke();
        }

        public static event Action? HotkeysChanged;
        public static event Action? ColourChanged;
        public static void SetColour(Rgb c)
        {
            // Ignored while locked; ColourChanged does not fire then.
            if (!Allowed) return;
            Colour = c;
            ColourChanged?.Invoke();
        }

        // The single gate between a working app and one kept for its data.
        public void ApplyLock()
        {
            var a = Allowed;
            // Only a transition does anything, so Tick calling this every minute costs nothing
            // while the state holds.
            if (a == _wasAllowed) return;
            _wasAllowed = a;
            ApplyHotkeys();
            _window!.ApplyLicence();
            if (a)
            {
                // A key was entered, or the trial is running again.
                Log.Write("Licensed or in trial again: " + Licensing.ShortLabel(Licensing.Status));
                // Warming is skipped under a test host.
                if (TestMain == null) Do.Warm();
                return;
            }
            Log.Write("Locked: " + Licensing.ShortLabel(Licensing.Status));
            // Whatever is open for picking or measuring is closed.
            Do.CloseEverything();
            _balloonPage = "Licence";
            // The balloon and the page it opens are set together so a click lands on Licence.
            _tray?.ShowBalloonTip(15000, "Swatch's trial has ended", "Its shortcuts have been given back to Windows. Open Swatch to enter a licence key; your palettes are kept and can still be exported.", Forms.ToolTipIcon.Warning);
        }

        public static void CheckLock()
        {
            // For callers that change licence data directly: reloads, then lets ApplyLock react to
            // any change.
            Licensing.Reload();
            Me.ApplyLock();
        }

        // Every minute: applies a change of licence, and rechecks it every six hours.
        private void Tick()
        {
            // Set by Quit so a tick queued during shutdown does nothing.
            if (_quitting) return;
            try
            {
                _ = Licensing.Status;
                ApplyLock();
                var now = Fmt.Now;
                // With a last check at 1000 and now at 22601, the gap 21601 exceeds 21600, so a
                // new check starts and the mark moves to 22601.
                if (now - _licenceCheckedAt > 6 * 3600) { _licenceCheckedAt = now; LicenceBackground(); }
            }
            catch (Exception e) { Log.Write("Tick: " + e.Message); }
        }

        // Refreshes the licence, then looks for an update and offers it from the tray.
        private async Task LicenceBackground()
        {
            try
            {
                // Set may raise Licensing.Changed, which posts ApplyLock to the UI thread.
                Licensing.Set((await Licensing.Client.RefreshAsync()).Status);
                // The update check waits 20 seconds after the licence refresh.
                await Task.Delay(TimeSpan.FromSeconds(20));
                if ((await Licensing.Client.CheckForUpdateAsync()).Update is { } u)
                { Licensing.PendingUpdate = u; _balloonPage = "Licence"; _tray?.ShowBalloonTip(10000, "Swatch " + u.Version + " is available", "Open Swatch and go to Licence to install it.", Forms.ToolTipIcon.Info); }
            }
            catch (MintUnreachableException) { }
            catch (Exception e) { Log.Write("Licence check: " + e.Message); }
        }

        public static void QuitForUpdate() => Me.Quit();

        // ---- tray -------------------------------------------------------------
        private void SetupTray()
        {
            try
            {
                using var s = GetResourceStream(new Uri("pack://application:,,,/Swatch;component/Assets/swatch.ico")).Stream;
                // A failure to load the packed icon falls back to the generic system application
                // icon.
                _trayIcon = new Drawing.Icon(s, Forms.SystemInformation.SmallIconSize);
            }
            catch (Exception e) { Log.Write("Tray icon: " + e.Message); _trayIcon = Drawing.SystemIcons.Application; }

            var menu = new Forms.ContextMenuStrip();
            // Rebuilt on every opening so the licence state, recent colours, ruler label and
            // shortcut text are current.
            menu.Opening += (_, _) =>
            {
                menu.Items.Clear();
                // The previous opening's swatches are disposed before new ones are drawn.
                foreach (var im in _menuImages) im.Dispose();
                _menuImages.Clear();
                Forms.ToolStripMenuItem Item(string text, EventHandler handler, string? shortcut = null)
                    => new(text, null, handler) { ShortcutKeyDisplayString = shortcut };

                // A locked copy gets only these items and no colour actions.
                if (!Allowed)
                {
                    // A locked copy still opens the window and exports its palettes.
                    menu.Items.Add("Trial ended: enter a licence key…", null, (_, _) => ShowWindow());
                    menu.Items.Add("Export my palettes…", null, (_, _) => { ShowWindow(); _window!.ExportAll(); });
                    menu.Items.Add(new Forms.ToolStripSeparator());
                    menu.Items.Add("Exit", null, (_, _) => Quit());
                    return;
                }

                menu.Items.Add(Item("Pick a colour", (_, _) => Do.Pick(), Hotkeys.Text(Cfg.PickKey.Mods, Cfg.PickKey.Key)));
                menu.Items.Add(Item("Measure the screen", (_, _) => Do.Measure(), Hotkeys.Text(Cfg.MeasureKey.Mods, Cfg.MeasureKey.Key)));
                menu.Items.Add(RulerWindow.Instance == null ? "Show the floating ruler" : "Hide the floating ruler", null, (_, _) => Do.ToggleRuler());
                menu.Items.Add(new Forms.ToolStripSeparator());

                // Recent colours, each with a swatch, in the copy format from settings
                var history = Data!.History(8);
                foreach (var c in history)
                {
                    var swatch = new Drawing.Bitmap(16, 16);
                    using (var g = Drawing.Graphics.FromImage(swatch))
                    {
                        g.Clear(Drawing.Color.FromArgb(c.R, c.G, c.B));
                        g.DrawRectangle(Drawing.Pens.Gray, 0, 0, 15, 15);
                    }
                    _menuImages.Add(swatch);
                    var text = Formats.Write(c, Cfg.CopyFormat, Cfg.CustomFormat);
                    // Ampersands are doubled so menus show them instead of treating them as
                    // access-key markers; the click checks Allowed again because the licence may
                    // change while the menu is open.
                    menu.Items.Add(text.Replace("&", "&&"), swatch, (_, _) => { if (Allowed) { Kit.Copy(text); Toast.Show(c, text, "Copied"); } });
                }
                if (history.Count > 0) menu.Items.Add(new Forms.ToolStripSeparator());

                menu.Items.Add("Open palettes", null, (_, _) => { ShowWindow(); _window!.Go("Palettes"); });
                menu.Items.Add("Open Swatch", null, (_, _) => ShowWindow());
                menu.Items.Add(new Forms.ToolStripSeparator());
                menu.Items.Add("Exit", null, (_, _) => Quit());
            };
            menu.Items.Add("Swatch"); // replaced at once

            _tray = new Forms.NotifyIcon { Text = "Swatch", Visible = true, ContextMenuStrip = menu, Icon = _trayIcon };
            // Only a left click opens the window; the right click opens the menu.
            _tray.MouseClick += (_, a) => { if (a.Button == Forms.MouseButtons.Left) ShowWindow(); };
            _tray.BalloonTipClicked += (_, _) => { ShowWindow(); _window!.Go(_balloonPage); };
        }

        private void Quit()
        {
            // Stops Tick first, then closes tools and releases shortcuts before the tray icon is
            // hidden and disposed so no stale icon remains.
            _quitting = true;
            _timer.Stop();
            Do.CloseEverything();
            Keys?.Dispose();
            if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
            _trayIcon?.Dispose();
            _window!.Quitting = true;
            _window.Close();
            Shutdown();
        }

        // After a background job, give the memory back once Swatch is quiet again. Waiting out
        // the pause first keeps back-to-back work from bouncing the working set in and out.
        public static void Idle() { var a = Me; if (TestMain != null) return; (a._trim ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) }).Stop();
            a._trim.Tick -= a.TrimNow; a._trim.Tick += a.TrimNow; a._trim.Start(); }

        private void TrimNow(object? sender, EventArgs e)
        {
            _trim?.Stop();
            // The timer is stopped first, so a skipped trim is not retried until Idle is called
            // again.
            if (_window!.IsVisible || RulerWindow.Instance != null || Do.Busy) return;
            Native.TrimMemory();
        }
        /// <summary>
        /// Data is null when a second copy shut down before creating it.
        /// </summary>
        protected override void OnExit(ExitEventArgs e) { Data?.Dispose(); base.OnExit(e); }
    }
}
