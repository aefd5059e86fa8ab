using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using PelsaTo.App.Helpers;
using PelsaTo.App.Models;
using PelsaTo.App.Services;
using Forms = System.Windows.Forms;
using Rectangle = System.Drawing.Rectangle;

namespace PelsaTo.App;

/// <summary>
/// App shell: creates the services, the settings window, tray and hotkeys, and tears them
/// down again on exit.
/// </summary>
public partial class App : Application
{
    public LoggingService Log { get; private set; } = null!;
    public SettingsService SettingsService { get; private set; } = null!;
    public AppSettings Settings { get; private set; } = null!;
    public SystemInfoService SystemInfoService { get; private set; } = null!;
    public HardwareMonitorService HardwareMonitor { get; private set; } = null!;
    public NetworkMonitorService NetworkMonitor { get; private set; } = null!;
    public FpsMonitorService FpsMonitor { get; private set; } = null!;
    /// <summary>PID-driven OSD target/sampling decisions (game PID from the detector,
    /// FPS-presenter classification from the monitor).</summary>
    public FpsTargetService FpsTarget { get; private set; } = null!;
    public WindowTrackingService WindowTracking { get; private set; } = null!;
    public GameOverlayManager OverlayManager { get; private set; } = null!;
    public MonitoringService Monitoring { get; private set; } = null!;
    public CaptureService Capture { get; private set; } = null!;
    public OcrService Ocr { get; private set; } = null!;
    public OcrPackService OcrPack { get; private set; } = null!;
    public TranslationService Translator { get; private set; } = null!;
    public ScreenTranslateService ScreenTranslate { get; private set; } = null!;
    public AudioMixerService AudioMixer { get; private set; } = null!;
    public MuteSoundService MuteSound { get; private set; } = null!;
    public RecSoundService RecSound { get; private set; } = null!;
    public RecordingService Recording { get; private set; } = null!;
    public HotkeyService Hotkeys { get; private set; } = null!;
    public GameDetectionService GameDetection { get; private set; } = null!;
    public StartupService AutoStart { get; private set; } = null!;
    public TrayService Tray { get; private set; } = null!;
    public Sdl2ControllerService Sdl { get; private set; } = null!;
    public ControllerProfileService ControllerProfiles { get; private set; } = null!;
    /// <summary>ViGEmBus virtual-controller bridge.</summary>
    public VirtualXInputService VirtualXInput { get; private set; } = null!;
    /// <summary>Installs ViGEmBus on demand.</summary>
    public ViGEmInstallService ViGEmInstaller { get; private set; } = null!;
    private MainWindow? _mainWindow;
    private System.Threading.Mutex? _instanceMutex;
    /// <summary>
    /// Set while an exit or restart is being prepared, so re-entrant requests return early.
    /// </summary>
    private bool _exitRequestInProgress;
    private RecIndicatorWindow? _recIndicator;
    private RecRegionFrameWindow? _recRegionFrame;
    private OverlayWindow? _overlayPreview;
    private System.Windows.Threading.DispatcherTimer? _overlayPreviewTimer;
    private AudioMixerWindow? _mixerFlyout;
    /// <summary>
    /// Client width:height used when no drag-start aspect is available. At this ratio, 930 wide
    /// goes with 875 high.
    /// </summary>
    private const double UiAspect = 1.062857142857143;
    /// <summary>
    /// 0 means no drag is in progress.
    /// </summary>
    private double _resizeAspect;

    // One managed mutex per user; a second launch signals the running instance to show itself
    // (registered window message) and exits. ViGEmBus also allows only one client at a time,
    // so duplicate instances would fight over the virtual controller.
    private static readonly int WmShowExisting = NativeMethods.RegisterWindowMessage("PELSATOShowExistingInstance_v1");
    /// <summary>
    /// The Local\ prefix puts the name in the current logon session's namespace, so instances in
    /// different sessions don't see each other.
    /// </summary>
    private static string SingleInstanceName => "Local\\PELSATO_SingleInstance_v1";

    public bool IsExiting { get; private set; }
    private bool _saveOnExit = true; // set false where the settings must not be persisted on exit

    public static new App Current => (App)Application.Current;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The handler marks UI exceptions as handled, so they never terminate the app.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // Registered before Log is assigned, hence Log?.: an exception raised before the
            // logger exists is not logged.
            Log?.Error("Unhandled domain exception.", args.ExceptionObject as Exception);
        };

        Log = new LoggingService();
        Log.Info("=== PELSATO starting ===");
        // 一回限りのブランド画像からアセット（タスクバー用ICO＋PNG）を生成する開発用途。
        // 通常起動では発火しない（--genassetsbrand が明示された時のみ）。アプリは生成後に即終了する。
        // 使い方: PELSATO.exe --genassetsbrand <brand.png> <tray.png> [outDir]
        if (e.Args.Any(a => a.Equals("--genassetsbrand", StringComparison.OrdinalIgnoreCase)))
        {
            // Everything after the flag: the brand image, then the tray image, then an optional
            // output directory. Missing items become null. The default output directory is
            // relative, so it resolves against the working directory.
            var rest = e.Args.SkipWhile(a => !a.Equals("--genassetsbrand", StringComparison.OrdinalIgnoreCase))
                             .Skip(1).ToArray();
            string? brand = rest.ElementAtOrDefault(0), tray = rest.ElementAtOrDefault(1);
            string outDir = rest.ElementAtOrDefault(2) ?? @"Assets/Branding";
            try
            {
                if (string.IsNullOrWhiteSpace(brand) || string.IsNullOrWhiteSpace(tray))
                    Log.Warn("--genassetsbrand: usage --genassetsbrand <brandPng> <trayPng> [outDir]");
                else
                {
                    Helpers.BrandingGenerator.GenerateFromBrandImages(brand!, tray!, outDir);
                    Log.Info($"--genassetsbrand: built brand assets from '{brand}' + '{tray}' into '{outDir}'.");
                }
            }
            catch (Exception ex) { Log.Error("--genassetsbrand failed.", ex); }
            // Settings were never loaded on this path, so there is nothing to save on exit.
            _saveOnExit = false;
            Shutdown();
            // Shutdown doesn't stop this method; the return keeps the rest of startup from
            // running.
            return;
        }
        SettingsService = new SettingsService(Log);
        Settings = SettingsService.Load();
        // Later code reads Settings.Audio without null checks, so a missing section is replaced
        // with defaults here.
        Settings.Audio ??= new AudioSettings();
        ThemeService.Apply(Settings.Basic.Theme);
        // The overlay follows the detected game window only; force the only supported rule
        // regardless of stale stored config.
        Settings.Overlay.DisplayRule = "InsideDetectedGameWindowOnly";
        // GameRunning / GameActive are the only gate modes now.
        Settings.GameDetection.Mode =
            string.Equals(Settings.GameDetection.Mode, "GameActive", StringComparison.OrdinalIgnoreCase)
                ? "GameActive" : "GameRunning";

        // Single instance (interactive launches only — the internal --selftest path must
        // always run, and must not steal the instance from a user's existing session).
        // A second launch signals the running instance to show itself, then exits.
        if (e.Args.Length == 0)
        {
            // Only argument-less launches reach this check; any argument, including an elevated
            // relaunch that forwards arguments, skips it. On false, Shutdown has already been
            // called.
            if (!AcquireSingleInstanceOrSignal()) return;
        }

        // AlwaysRunAsAdmin: prompt UAC at startup and relaunch elevated before the
        // normal window appears. If the user declines, continue under the current
        // account. (Manual restart continues to work from Basic settings.)
        if (TryAutoElevateAtStartup(e.Args)) return;

        SystemInfoService = new SystemInfoService(Log);
        HardwareMonitor = new HardwareMonitorService(Log);
        // Speed is measured on the user's selected adapter.
        NetworkMonitor = new NetworkMonitorService(Log, () => Settings.Monitoring.NetworkAdapter);
        FpsMonitor = new FpsMonitorService(Log);
        // Started before FpsTarget, which is handed FpsMonitor.HasRecentPresents.
        FpsMonitor.Start(); // always-on presentation counter so game detection can read a real FPS
        // GameDetection is read through a lambda because the service is only created further down.
        // On the --selftest path it is never created, so the lambda returns null there.
        FpsTarget = new FpsTargetService(Log, () => Settings.Fps, () => Settings.GameDetection,
            () => GameDetection, FpsMonitor.HasRecentPresents);
        FpsTarget.Changed += OnFpsTargetChanged;
        WindowTracking = new WindowTrackingService();
        Monitoring = new MonitoringService(HardwareMonitor, NetworkMonitor, Log);
        Capture = new CaptureService(Log, () => Settings);

        // Headless self-test before any other UI starts.
        if (e.Args.Any(a => string.Equals(a, "--selftest", StringComparison.OrdinalIgnoreCase)))
        {
            // Runs after Capture exists and before game detection, the overlay, tray and hotkeys.
            // RunSelfTest only uses the services created above, or builds its own.
            RunSelfTest();
            // The self-test must not persist settings.
            _saveOnExit = false;
            Shutdown();
            return;
        }

        GameDetection = new GameDetectionService(Log, () => Settings.GameDetection);
        // Subscribed before Start so the first state change isn't missed.
        GameDetection.StateChanged += OnGameStateChanged;
        GameDetection.Start();
        OverlayManager = new GameOverlayManager(() => Settings, FpsTarget, FpsMonitor,
            WindowTracking, Monitoring, SaveSettings, Log);

        Monitoring.Start(Settings.Monitoring.UpdateIntervalMs);
        OverlayManager.Start();
        ApplyOverlayVisibility();

        Sdl = new Sdl2ControllerService(Log);
        Sdl.Start();
        ControllerProfiles = new ControllerProfileService(Log);
        VirtualXInput = new VirtualXInputService(Log);
        ViGEmInstaller = new ViGEmInstallService(Log);

        AutoStart = new StartupService(Log);
        AutoStart.Set(Settings.Basic.RunAtStartup);

        if (!Settings.Basic.FirstRunCompleted)
        {
            try
            {
                var wizard = new FirstRunWindow(Settings);
                wizard.ShowDialog();
                // Saves whatever the wizard changed. If the wizard throws, the failure is only
                // logged and startup continues.
                SaveSettings();
            }
            catch (Exception ex)
            {
                Log.Warn("First-run setup failed: " + ex.Message);
            }
        }

        Ocr = new OcrService(Log);
        // A blank language leaves the OCR service on its own default.
        if (!string.IsNullOrWhiteSpace(Settings.Translation.OcrLanguage))
            Ocr.SetLanguage(Settings.Translation.OcrLanguage);
        OcrPack = new OcrPackService(Log);
        Translator = new TranslationService(Log, () => Settings.Translation.Engine);
        AudioMixer = new AudioMixerService(Log);
        MuteSound = new MuteSoundService(Log);

        var main = new MainWindow();
        try
        {
            main.Initialize(this);
            // Wiring errors are reported, but the window is still shown.
            if (!main.WiringComplete)
                Log.Error("Settings window: event wiring did not finish — some settings will " +
                    "not respond.");
        }
        catch (Exception ex)
        {
            // One failing control wiring must not bury the settings window in an unhandled
            // dispatcher exception.
            Log.Error("Settings window initialization failed — controls after the failure " +
                "will not respond.", ex);
            // Any language other than "en" gets the Japanese text.
            MessageBox.Show(
                (Settings.Basic.Language == "en"
                    ? "The settings window failed to initialize. Some settings will not respond.\n\n"
                    : "設定画面の初期化に失敗しました。一部の設定が反応しない状態です。\n\n") +
                ex.Message, "PELSATO", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        _mainWindow = main;
        MainWindow = main;
        main.Show();
        // The EnsureHandle call inside returns the handle that Show already created.
        RegisterShowMessageHook(main);

        if (Settings.Basic.CheckForUpdates)
        {
            // Queued at ApplicationIdle so the check runs after startup work and first rendering.
            // The async lambda catches its own exceptions because nothing awaits it.
            _ = main.Dispatcher.BeginInvoke(new Action(async () =>
            {
                try { await main.CheckForUpdateAsync(manual: false); }
                catch (Exception ex) { Log.Info("Update check skipped: " + ex.GetType().Name + "."); }
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        Tray = new TrayService(Log);
        Tray.OpenRequested += ShowMainWindow;
        Tray.ToggleOverlayRequested += () => SetOverlayEnabled(!Settings.Overlay.Enabled);
        Tray.ExitRequested += ExitApp;
        Tray.Initialize();

        // BeginInvoke moves the notification onto the UI thread, whichever thread raises
        // SaveProblem.
        SettingsService.SaveProblem += blocked => Dispatcher.BeginInvoke(() =>
            Tray?.Notify("PELSATO", blocked
                ? L("設定ファイルを読み込めなかったため、この起動中の変更は保存されません（ファイルはそのまま残しています）。PELSATO を再起動してください。", "Couldn't read the settings file, so changes won't be saved this session (the file itself is left untouched). Please restart PELSATO.")
                : L("設定を保存できませんでした。", "Couldn't save the settings.")));
        // A problem found during Load happened before the handler above existed; this reports it
        // now.
        SettingsService.ReportIfBlocked();

        Hotkeys = new HotkeyService(Log, HandleHotkey);
        // These action names must match the cases in HandleHotkey; an unmatched name does nothing
        // when pressed.
        Hotkeys.RegisterAll(new[]
        {
            ("openSettings", Settings.Hotkeys.OpenSettings),
            ("toggleOverlay", Settings.Hotkeys.ToggleOverlay),
            ("toggleEditMode", Settings.Hotkeys.ToggleEditMode),
            ("screenshot", Settings.Hotkeys.Screenshot),
            ("areaCapture", Settings.Hotkeys.AreaCapture),
            ("windowCapture", Settings.Hotkeys.WindowCapture),
            ("toggleTranslate", Settings.Hotkeys.ToggleTranslate),
            ("quickTranslate", Settings.Hotkeys.QuickTranslate),
            ("chatTranslate", Settings.Hotkeys.ChatTranslate),
            ("chatTranslateReplace", Settings.Hotkeys.ChatTranslateReplace),
            ("audioMixer", Settings.Hotkeys.OpenAudioMixer),
            ("toggleMicMute", Settings.Hotkeys.ToggleMicMute),
            ("toggleSpeakerMute", Settings.Hotkeys.ToggleSpeakerMute),
            ("recordFull", Settings.Hotkeys.RecordFull),
            ("recordRegion", Settings.Hotkeys.RecordRegion),
            ("recordWindow", Settings.Hotkeys.RecordWindow),
            ("videoEditor", Settings.Hotkeys.OpenVideoEditor)
        });
        // Applied after RegisterAll, to the registrations just made.
        Hotkeys.SetHighestPriority(Settings.Hotkeys.HighestPriority);
        main.RefreshHotkeyStatus();

        ScreenTranslate = new ScreenTranslateService(Log,
            () => Settings.Translation, Ocr, Translator, Dispatcher);
        // Lets the translate service recognize the settings window as its own.
        ScreenTranslate.RegisterOwnWindow(new System.Windows.Interop.WindowInteropHelper(main).Handle);
        ScreenTranslate.StatusChanged += () => _mainWindow?.RefreshTranslationUi();
        if (Settings.Translation.Enabled) ScreenTranslate.Start();

        RecSound = new RecSoundService(Log);
        Recording = new RecordingService(Log);
        // The hotkeys registered above are live before Recording exists, and ToggleRecord uses it
        // without a null check. Nothing between the registration and this line may run a message
        // loop.
        Recording.StateChanged += () => _mainWindow?.RefreshRecordingUi();

        // Verification hook: --vxfeed forces the virtual controller feed on.
        if (e.Args.Any(a => a.Equals("--vxfeed", StringComparison.OrdinalIgnoreCase)))
            StartVxFeedForVerification(e.Args);
    }

    /// <summary>
    /// Dev/verification hook: `--vxfeed [deviceIndex]` forces the virtual-X feed on at startup
    /// (deviceIndex defaults to the first Switch-like pad, else the first pad). The feed pumps
    /// SDL and reads the physical pad each time the virtual pad requests a state.
    /// </summary>
    private void StartVxFeedForVerification(string[] args)
    {
        Sdl.RefreshDevices();
        var devices = Sdl.GetDevices();
        if (devices.Count == 0) { Log.Warn("--vxfeed: no controllers connected."); return; }

        int idx = -1;
        var after = args.SkipWhile(a => !a.Equals("--vxfeed", StringComparison.OrdinalIgnoreCase)).Skip(1).FirstOrDefault();
        // An explicit index counts only when it is in range; otherwise the name search decides.
        // Example: "--vxfeed 5" with two pads falls through to the search.
        if (int.TryParse(after, out int parsed) && parsed >= 0 && parsed < devices.Count) idx = parsed;
        if (idx < 0)
            idx = devices.FindIndex(d => System.Text.RegularExpressions.Regex.IsMatch(
                d.Name, "switch|pro controller|dualsense|dualshock|8bitdo",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase));
        // No name match: the first pad.
        if (idx < 0) idx = 0;

        var device = devices[idx];
        // Fallbacks in order: a saved profile matching the device, SDL's default for that index,
        // then an empty profile.
        var profile = ControllerProfiles.Match(device) ?? Sdl.BuildDefaultProfile(idx) ?? new ControllerMappingProfile();
        // Both callbacks capture idx and profile, so the feed keeps reading the same device index
        // with the same profile. SDL is pumped before each read so the state is current.
        bool ok = VirtualXInput.Enable(
            () => { Sdl.Pump(); return Sdl.ReadByIndex(idx); },
            () => profile);
        Log.Info($"--vxfeed: device[{idx}]='{device.Name}' enable={ok} status='{VirtualXInput.Status}'");
    }

    private void HandleHotkey(string action)
    {
        // The hotkey that opened an area selection cancels it when pressed again.
        if (TryCancelActiveAreaSelect(action)) { Log.Info("Hotkey '" + action + "' cancelled the open area selection."); return; }
        // Every other action is dropped until the capture flow ends, including stopping a
        // recording and toggling mute.
        if (_captureBusy) { Log.Info("Hotkey '" + action + "' ignored: area selection / capture in progress."); return; }
        switch (action)
        {
            case "openSettings":
                {
                    var w = _mainWindow;
                    if (w is null) break;
                    // IsActive is required so a window that is visible but behind the game gets
                    // raised instead of hidden.
                    if (w.IsVisible && w.WindowState != WindowState.Minimized && w.IsActive)
                    {
                        // Toggle close: resident users get the tray-hide; everyone else
                        // (tray off) gets a minimize.
                        if (Settings.Basic.ResidentInTray) w.Hide();
                        else w.WindowState = WindowState.Minimized;
                    }
                    else
                    {
                        // Un-minimize before Show/Activate: a minimized window can never
                        // become foreground, so Activate() would silently no-op.
                        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
                        w.Show();
                        w.Activate();
                        // Toggling Topmost lifts the window above the others without leaving it
                        // pinned.
                        w.Topmost = true; w.Topmost = false; // bring above the game window
                    }
                    break;
                }
            case "toggleOverlay": SetOverlayEnabled(!Settings.Overlay.Enabled); break;
            case "toggleEditMode": SetOverlayEditMode(!Settings.Overlay.EditMode); break;
            case "screenshot": DoFullScreenCapture(); break;
            case "areaCapture": DoAreaCapture(); break;
            case "windowCapture": DoWindowCapture(); break;
            case "toggleTranslate": SetTranslationEnabled(!Settings.Translation.Enabled); break;
            case "quickTranslate": DoQuickTranslate(); break;
            case "chatTranslate":
                if (!DismissChatNotice()) DoChatTranslate(false);
                break;
            case "chatTranslateReplace":
                // Replace mode additionally writes the target-language text back into the game.
                if (!DismissChatNotice()) DoChatTranslate(true);
                break;
            case "audioMixer": ShowAudioMixerFlyout(); break;
            case "toggleMicMute": ToggleMicMute(); break;
            case "toggleSpeakerMute": ToggleSpeakerMute(); break;
            case "recordFull": ToggleRecord("full"); break;
            case "recordRegion": ToggleRecord("region"); break;
            case "recordWindow": ToggleRecord("window"); break;
            case "videoEditor":
                _mainWindow?.ToggleVideoEditor();
                break;
        }
    }

    // ---------------------------- Recording ----------------------------

    public void ToggleRecord(string mode)
    {
        // Any record hotkey stops an active recording, whatever mode started it.
        if (Recording.IsRecording) { StopRecording(); return; }

        Rectangle rect;
        if (mode == "full")
        {
            // "full" records the primary screen only.
            var screen = Forms.Screen.PrimaryScreen?.Bounds ?? Rectangle.Empty;
            if (screen.Width <= 0) { _mainWindow?.NotifyInfo(L("画面サイズを取得できません。", "Could not determine screen size.")); return; }
            rect = screen;
        }
        else if (mode == "region")
        {
            var rr = PickRegion("recordRegion");
            // PickRegion also returns null when another capture flow holds the busy flag; that
            // shows here as cancelled.
            if (!rr.HasValue || rr.Value.Width <= 0) { _mainWindow?.NotifyInfo(L("録画をキャンセルしました。", "Recording cancelled.")); return; }
            rect = new Rectangle(rr.Value.X, rr.Value.Y, rr.Value.Width, rr.Value.Height);
        }
        else if (mode == "window")
        {
            var self = _mainWindow is null ? IntPtr.Zero
                : new System.Windows.Interop.WindowInteropHelper(_mainWindow).Handle;
            var fg = NativeMethods.GetForegroundWindow();
            // The settings window itself is refused as a target.
            if (fg == IntPtr.Zero || fg == self || !NativeMethods.GetWindowRect(fg, out var rRect))
            { _mainWindow?.NotifyInfo(L("対象ウィンドウを取得できません（PELSATO以外を前面に）。", "Could not get the target window (focus a non-PELSATO window).")); return; }
            rect = Rectangle.FromLTRB(rRect.Left, rRect.Top, rRect.Right, rRect.Bottom);
        }
        else return;

        // Environment variables in the save directory, such as %USERPROFILE%, are expanded here.
        string dir = Environment.ExpandEnvironmentVariables(Settings.Recording.SaveDirectory);
        var result = Recording.Start(mode, rect, dir, Settings.Recording.Fps, Settings.Recording.JpegQuality, Settings.Recording.CaptureAudio);
        if (result.Success)
        {
            PlayRecordSound(start: true);
            ShowRecordIndicator(rect); // pass the captured rect so the REC widget avoids it
            ShowRegionFrame(rect);     // thin frame around the captured area
            if (Settings.Basic.Notifications) Tray?.Notify("PELSATO", L("録画を開始しました。", "Recording started."));
        }
        else _mainWindow?.NotifyInfo(L("録画開始に失敗: ", "Recording failed: ") + result.Error);
    }

    public void StopRecording()
    {
        if (!Recording.IsRecording) return;
        var result = Recording.Stop();
        // Indicator and frame close before the stop sound plays.
        HideRecordIndicator();
        HideRegionFrame();
        PlayRecordSound(start: false);
        if (result.Success && Settings.Basic.Notifications)
            Tray?.Notify("PELSATO", L("録画を保存しました: " + System.IO.Path.GetFileName(result.Path), "Recording saved: " + System.IO.Path.GetFileName(result.Path)));
        // In-app confirmation: tray balloons aren't reliably visible everywhere.
        if (result.Success) _mainWindow?.NotifyInfo(L("録画を保存しました: " + result.Path, "Recording saved: " + result.Path));
    }

    private void PlayRecordSound(bool start)
    {
        RecSound.Play(Settings.Recording.SoundTheme, start, Settings.Recording.SoundVolume);
    }

    private void ShowRecordIndicator(System.Drawing.Rectangle recordedRect)
    {
        // Closing any previous indicator first keeps at most one open. The style is passed as a
        // factory, so it is read from the current settings whenever the window asks for it.
        HideRecordIndicator();
        if (!Settings.Recording.ShowIndicator) return;
        try
        {
            _recIndicator = new RecIndicatorWindow(Recording, () => new RecIndicatorStyle(
                Settings.Recording.IndicatorColor, Settings.Recording.IndicatorOpacity,
                Settings.Recording.IndicatorScale, Settings.Recording.IndicatorPosition),
                recordedRect); // avoid covering what's being recorded when it's in a corner
            _recIndicator.Show();
        }
        catch (Exception ex) { Log.Warn("REC indicator failed: " + ex.Message); }
    }

    private void HideRecordIndicator()
    {
        // Close failures are ignored; the field is cleared either way so a new window can be
        // created.
        try { _recIndicator?.Close(); } catch { }
        _recIndicator = null;
    }

    // Region frame: outline of the captured area, shown when enabled in the recording settings.
    private void ShowRegionFrame(Rectangle recordedRect)
    {
        HideRegionFrame();
        if (!Settings.Recording.ShowRegionFrame) return;
        try
        {
            _recRegionFrame = new RecRegionFrameWindow(Recording, () => new RecIndicatorStyle(
                Settings.Recording.IndicatorColor, Settings.Recording.IndicatorOpacity,
                Settings.Recording.IndicatorScale, Settings.Recording.IndicatorPosition),
                recordedRect);
            _recRegionFrame.Show();
        }
        catch (Exception ex) { Log.Warn("REC region frame failed: " + ex.Message); }
    }

    private void HideRegionFrame()
    {
        try { _recRegionFrame?.Close(); } catch { }
        _recRegionFrame = null;
    }

    // Overlay preview: show the gauge overlay near the top center of the work area with the
    // current readings for ~10 seconds, regardless of the gate.
    public void ShowOverlayPreview()
    {
        // A second call while the preview is visible closes it.
        if (_overlayPreview is { } existing && existing.IsVisible) { HideOverlayPreview(); return; }
        try
        {
            var ov = new OverlayWindow();
            ov.Initialize(Settings, Log);
            ov.SetEditMode(false);
            ov.Loaded += (_, _) =>
            {
                var wa = System.Windows.SystemParameters.WorkArea;
                // Placed in Loaded because ActualWidth is 0 before layout. Example: a 1920-wide
                // work area and a 400-wide overlay give Left = 760.
                ov.Left = wa.Left + (wa.Width - ov.ActualWidth) / 2;
                ov.Top = wa.Top + 90;
            };
            _overlayPreview = ov;
            ov.Show();
            // Rendered once immediately so the first readings don't wait for the timer.
            RenderOverlayPreview();
            int ticks = 0;
            _overlayPreviewTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _overlayPreviewTimer.Tick += (_, _) =>
            {
                RenderOverlayPreview();
                // 20 ticks at 500 ms make the ten seconds. The counter belongs to this preview
                // only.
                if (++ticks >= 20) HideOverlayPreview(); // ~10s
            };
            _overlayPreviewTimer.Start();
            _mainWindow?.NotifyInfo(L("オーバーレイをプレビュー表示中（約10秒・もう一度押すと消えます）。", "Previewing the overlay (~10s; press again to close)."));
        }
        catch (Exception ex) { Log.Warn("Overlay preview failed: " + ex.Message); }
    }

    private void RenderOverlayPreview()
    {
        // Preview renders the latest readings without a game target.
        try
        {
            _overlayPreview?.RenderExplicit(Monitoring.Latest, null, null, null, "Preview", "Preview", null);
        }
        catch { }
    }

    private void HideOverlayPreview()
    {
        try { _overlayPreviewTimer?.Stop(); } catch { }
        _overlayPreviewTimer = null;
        try { _overlayPreview?.Close(); } catch { }
        _overlayPreview = null;
    }

    // mute: single source of truth — the endpoint's real mute state, toggled via
    // the audio core; the overlay mic line reads the same value next tick.
    public void ToggleMicMute()
    {
        var newState = AudioMixer.ToggleCaptureMute();
        // Null means the toggle didn't take effect, and no sound plays.
        if (newState is null) return;
        // Play the configured mute/unmute sound.
        MuteSound.Play(Settings.Audio.MuteSoundTheme, newState.Value, Settings.Audio.MuteSoundVolume);
        Log.Info("Mic mute toggled -> " + (newState.Value ? "muted" : "unmuted"));
    }

    public void ToggleSpeakerMute()
    {
        var newState = AudioMixer.ToggleRenderMute();
        // Deliberately silent: the same shortcut mutes/unmutes the system volume, so any
        // earcon would play on the very device being silenced.
        if (newState is not null) Log.Info("Speaker mute toggled -> " + (newState.Value ? "muted" : "unmuted"));
    }

    public void ShowAudioMixerFlyout()
    {
        // IsLoaded is false once the window has closed, so a stale reference opens a fresh flyout.
        if (_mixerFlyout is { IsLoaded: true })
        {
            // A second invocation closes the open flyout.
            try { _mixerFlyout.Close(); } catch { }
            _mixerFlyout = null;
            return;
        }
        try
        {
            // bounds persisted in settings.json so reopening restores size+position;
            // seed from saved values, save on resize via onBoundsChange.
            var w = new AudioMixerWindow(AudioMixer, global::PelsaTo.App.Helpers.Loc.Lang == "en",
                Settings.Audio.FlyoutX, Settings.Audio.FlyoutY, Settings.Audio.FlyoutW, Settings.Audio.FlyoutH,
                (x, y, wd, ht) =>
                {
                    Settings.Audio.FlyoutX = x; Settings.Audio.FlyoutY = y;
                    Settings.Audio.FlyoutW = wd; Settings.Audio.FlyoutH = ht;
                    // Settings are saved on every bounds report.
                    SaveSettings();
                });
            // The reference check keeps a late Closed from an older flyout from clearing a newer
            // one.
            w.Closed += (_, _) => { if (ReferenceEquals(_mixerFlyout, w)) _mixerFlyout = null; };
            _mixerFlyout = w;
            w.Show();
            w.Activate();
        }
        catch (Exception ex)
        {
            Log.Warn("Audio mixer flyout failed: " + ex.Message);
        }
    }

    public void SetTranslationEnabled(bool enabled)
    {
        Settings.Translation.Enabled = enabled;
        if (enabled) ScreenTranslate?.Start(); else ScreenTranslate?.Stop();
        SaveSettings();
        _mainWindow?.RefreshTranslationUi();
    }

    public void SetOverlayEnabled(bool enabled)
    {
        Settings.Overlay.Enabled = enabled;
        // Background activity is updated before the visibility refresh, so monitoring is already
        // running when the overlay shows.
        UpdateBackgroundActivity();
        ApplyOverlayVisibility();
        SaveSettings();
        _mainWindow?.SyncFromSettings();
    }

    /// <summary>
    /// Heavy telemetry only runs while something consumes it: the settings window being
    /// visible, the overlay feature enabled, or edit mode. Otherwise monitoring pauses and
    /// the overlay host idles.
    /// </summary>
    public void UpdateBackgroundActivity()
    {
        var w = _mainWindow;
        bool active = (w is not null && w.IsVisible && w.WindowState != WindowState.Minimized)
                   || Settings.Overlay.Enabled || Settings.Overlay.EditMode;
        // Null-conditional because this can run before the services exist.
        Monitoring?.SetActive(active);
        OverlayManager?.SetBackgroundActive(active);
    }

    public void ApplyOverlayVisibility()
    {
        OverlayManager?.Refresh();
    }

    /// <summary>PID-driven target/mode changes must take effect immediately, not on the
    /// next unrelated UI refresh.</summary>
    private void OnFpsTargetChanged(FpsTargetInfo info)
    {
        // BeginInvoke runs the refresh on the UI thread, whichever thread raised Changed.
        Dispatcher.BeginInvoke(() => ApplyOverlayVisibility());
    }

    public void RefreshGameGate()
    {
        if (GameDetection is null) return;
        // Invalidated before the refresh and the evaluation so both see a fresh scan.
        FpsTarget?.InvalidateRegisteredScan(); // explicit rescan request → fresh snapshot
        OverlayManager?.Refresh();
        var state = GameDetection.Evaluate();
        ApplyOverlayVisibility();
        _mainWindow?.UpdateGameDetection(state);
    }

    private void OnGameStateChanged(GameDetectionState state)
    {
        Dispatcher.BeginInvoke(() =>
        {
            ApplyOverlayVisibility();
            _mainWindow?.UpdateGameDetection(state);
        });
    }

    public void ResetOverlayOffset()
    {
        // The manual reset to 20,20 applies only when the overlay manager doesn't exist, as on the
        // self-test path.
        if (OverlayManager is not null) OverlayManager.ResetActivePosition();
        else
        {
            Settings.Overlay.OffsetX = 20;
            Settings.Overlay.OffsetY = 20;
            Settings.Overlay.AppPositions.Clear();
            SaveSettings();
        }
    }

    public void SetOverlayEditMode(bool enabled)
    {
        Settings.Overlay.EditMode = enabled;
        OverlayManager?.SetEditMode(enabled);
        UpdateBackgroundActivity();
        ApplyOverlayVisibility();
        SaveSettings();
        _mainWindow?.SyncFromSettings();
    }

    public void SaveSettings()
    {
        SettingsService.Save(Settings);
    }

    /// <summary>Hotkey priority: takes effect immediately and the choice persists.</summary>
    public void SetHotkeyHighestPriority(bool enabled)
    {
        Settings.Hotkeys.HighestPriority = enabled;
        Hotkeys?.SetHighestPriority(enabled);
        SaveSettings();
    }

    // ---------------- Single instance ----------------

    private bool AcquireSingleInstanceOrSignal()
    {
        bool created;
        // initiallyOwned is false: the named object only has to exist. Holding the handle for the
        // whole process lifetime is what marks an instance as running.
        try { _instanceMutex = new System.Threading.Mutex(false, SingleInstanceName, out created); }
        catch (System.UnauthorizedAccessException)
        {
            // Existing mutex owned by a different identity (e.g. an elevated instance):
            // count as "running".
            created = false;
        }
        if (created) return true;

        // Ask the running instance to show itself (broadcast registered message), then exit.
        try { NativeMethods.AllowSetForegroundWindow(-1); }
        catch { }
        // 0xFFFF is HWND_BROADCAST. Every top-level window receives the post, but only the running
        // instance's hook matches the registered message ID.
        try { NativeMethods.PostMessage(0xFFFF, WmShowExisting, IntPtr.Zero, IntPtr.Zero); }
        catch { }
        Log.Info("PELSATO is already running; asked it to show and exiting this instance.");
        // Dropping the handle means this exiting copy does not keep the name alive.
        _instanceMutex?.Dispose();
        _instanceMutex = null;
        // This duplicate loaded its own copy of the settings at startup. Saving it on exit would
        // overwrite changes made by the running instance.
        _saveOnExit = false;
        Shutdown();
        return false;
    }

    /// <summary>Takes the single-instance mutex back after a relaunch handoff did not happen.</summary>
    private void ReacquireSingleInstance()
    {
        if (_instanceMutex is not null) return;
        try { _instanceMutex = new System.Threading.Mutex(false, SingleInstanceName, out _); }
        catch (Exception ex) { Log.Warn("Single-instance mutex could not be reacquired: " + ex.Message); }
    }

    private void RegisterShowMessageHook(Window w)
    {
        try
        {
            var h = new System.Windows.Interop.WindowInteropHelper(w).EnsureHandle();
            System.Windows.Interop.HwndSource.FromHwnd(h)?.AddHook(ShowMessageHook);
            // Let an elevated instance accept the registered message from an unelevated one.
            NativeMethods.ChangeWindowMessageFilterEx(h, WmShowExisting, NativeMethods.MSGFLT_ALLOW, IntPtr.Zero);
        }
        catch (Exception ex) { Log.Warn("Show-message hook setup failed: " + ex.Message); }
    }

    private IntPtr ShowMessageHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Without the != 0 test, a failed registration would match message 0 (WM_NULL) and raise
        // the window on every such message.
        if (msg == WmShowExisting && WmShowExisting != 0) // 0 = registration failed
        {
            Dispatcher.BeginInvoke(() => ShowMainWindow());
            handled = true;
            return IntPtr.Zero;
        }

        // The settings window keeps the UI design's width:height aspect while being
        // resized by dragging an edge (resize hit-testing stays native).
        if (msg == NativeMethods.WM_ENTERSIZEMOVE) _resizeAspect = ClientAspect(hwnd);
        else if (msg == NativeMethods.WM_EXITSIZEMOVE) _resizeAspect = 0;
        else if (msg == NativeMethods.WM_SIZING)
        {
            // Returning TRUE from WM_SIZING tells Windows the rectangle in lParam was changed.
            // _resizeAspect is set from the client area on WM_ENTERSIZEMOVE and cleared on
            // WM_EXITSIZEMOVE, so a drag keeps the ratio the window had when it started.
            ConstrainAspect(hwnd, wParam.ToInt32(), lParam);
            handled = true;
            return new IntPtr(1);
        }
        return IntPtr.Zero;
    }

    private static double ClientAspect(IntPtr hwnd)
    {
        if (!NativeMethods.GetClientRect(hwnd, out var c)) return 0;
        double w = c.Right - c.Left, h = c.Bottom - c.Top;
        return h > 0 && w > 0 ? w / h : 0;
    }

    /// <summary>Adjust the dragged WINDOW rect so its client area matches the UI aspect
    /// (side edges and corners: the height follows the width; top/bottom edges are left as
    /// dragged), and clamp the height to the monitor's working area.</summary>
    private void ConstrainAspect(IntPtr hwnd, int edge, IntPtr lParam)
    {
        var r = Marshal.PtrToStructure<NativeMethods.RECT>(lParam);
        if (!NativeMethods.GetWindowRect(hwnd, out var wr) || !NativeMethods.GetClientRect(hwnd, out var c)) return;
        // Chrome is window size minus client size, measured from the current window and assumed
        // unchanged by the drag. Example: a 946x914 window with a 930x875 client gives chromeW 16
        // and chromeH 39.
        int chromeW = (wr.Right - wr.Left) - (c.Right - c.Left);
        int chromeH = (wr.Bottom - wr.Top) - (c.Bottom - c.Top);
        int clientW = (r.Right - r.Left) - chromeW, clientH = (r.Bottom - r.Top) - chromeH;
        // A drag that would leave no client area is passed through unchanged.
        if (clientW <= 0 || clientH <= 0) return;

        // Top and bottom edges keep both client sizes as dragged, so the ratio isn't enforced for
        // them.
        bool heightDriven = edge is NativeMethods.WMSZ_TOP or NativeMethods.WMSZ_BOTTOM;
        if (!heightDriven) // side edges/corners: height follows width
        {
            double aspect = _resizeAspect > 0 ? _resizeAspect : UiAspect;
            // Example with UiAspect: a client width of 930 gives round(930 / 1.062857…) = 875.
            clientH = (int)Math.Round(clientW / aspect);
            // cap to the work area, shrinking the width to keep the aspect
            var wa = Forms.Screen.FromHandle(hwnd).WorkingArea;
            int maxH = wa.Height - chromeH;
            // Example: a work area 1040 high with chromeH 39 gives maxH 1001. A client width of
            // 1200 first yields 1129, which is capped to 1001, and the width becomes round(1001 ×
            // 1.062857…) = 1064.
            if (maxH > 0 && clientH > maxH)
            {
                clientH = maxH;
                clientW = (int)Math.Round(clientH * aspect);
            }
        }
        int winW = clientW + chromeW, winH = clientH + chromeH;

        bool fixLeft = edge is NativeMethods.WMSZ_LEFT or NativeMethods.WMSZ_TOPLEFT or NativeMethods.WMSZ_BOTTOMLEFT;
        // The edge opposite the dragged one stays put: dragging the left edge keeps Right and
        // moves Left.
        if (fixLeft) r.Left = r.Right - winW; else r.Right = r.Left + winW;
        bool fixTop = edge is NativeMethods.WMSZ_TOP or NativeMethods.WMSZ_TOPLEFT or NativeMethods.WMSZ_TOPRIGHT;
        if (fixTop) r.Top = r.Bottom - winH; else r.Bottom = r.Top + winH;
        // Writing the struct back into lParam is what makes Windows use the adjusted rectangle.
        Marshal.StructureToPtr(r, lParam, false);
    }

    public void ShowMainWindow()
    {
        if (_mainWindow is null) return;
        // Show comes first so a window hidden to the tray can be restored and activated.
        _mainWindow.Show();
        if (_mainWindow.WindowState == WindowState.Minimized) _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();
        // A minimized/background resident window makes Activate() alone insufficient on
        // recent Windows; also request the foreground explicitly.
        try
        {
            var h = new System.Windows.Interop.WindowInteropHelper(_mainWindow).Handle;
            if (h != IntPtr.Zero) NativeMethods.SetForegroundWindow(h);
        }
        catch { }
        _mainWindow.Topmost = true;
        _mainWindow.Topmost = false;
    }

    /// <summary>
    /// AlwaysRunAsAdmin (startup block): if enabled and we are not elevated, relaunch
    /// elevated via UAC *before* showing the normal window, then exit this instance.
    /// Returns true when a handoff was initiated (caller must not continue init).
    /// If the user cancels UAC, returns false and the app continues unelevated.
    /// </summary>
    private bool TryAutoElevateAtStartup(string[] args)
    {
        // An already-elevated process returns here, so the relaunched copy doesn't relaunch again.
        if (!Settings.Basic.AlwaysRunAsAdmin || IsElevated()) return false;

        var exePath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exePath)) return false; // cannot relaunch reliably -> continue unelevated
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = System.IO.Path.GetDirectoryName(exePath) ?? "",
            };
            // Arguments containing a space are wrapped in quotes: ["--a", "C:\My Dir"] becomes --a
            // "C:\My Dir".
            psi.Arguments = string.Join(" ", args.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a));
            // The mutex is released before Process.Start so the elevated copy can create it. If
            // the start throws, the catch blocks take it back.
            _instanceMutex?.Dispose(); _instanceMutex = null; // hand the single-instance over to the elevated copy
            Process.Start(psi);
            Log.Info("AlwaysRunAsAdmin: relaunching elevated at startup; exiting this instance.");
            _saveOnExit = false;
            Shutdown();
            return true;
        }
        catch (System.ComponentModel.Win32Exception wex) when (wex.NativeErrorCode == 1223)
        {
            // Native error 1223 is ERROR_CANCELLED, raised when the user declines the UAC prompt.
            // Any other failure goes to the general catch below.
            Log.Info("AlwaysRunAsAdmin: UAC cancelled; continuing without elevation.");
            ReacquireSingleInstance();
            return false;
        }
        catch (Exception ex)
        {
            Log.Error("AlwaysRunAsAdmin relaunch failed.", ex);
            ReacquireSingleInstance();
            return false;
        }
    }

    private static string L(string ja, string en) => Loc.L(ja, en);

    public static bool IsElevated()
    {
        try
        {
            using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var principal = new System.Security.Principal.WindowsPrincipal(identity);
            // Under UAC, IsInRole(Administrator) is true only for an elevated token. Any failure
            // counts as not elevated.
            return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    public void RestartAsAdmin()
    {
        // Returns without action when already elevated, or when an exit or restart is under way.
        if (IsElevated()) return;
        if (IsExiting || _exitRequestInProgress) return;

        var exePath = Environment.ProcessPath
                      ?? Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrEmpty(exePath))
        {
            Log.Warn("RestartAsAdmin: exe path unknown.");
            return;
        }
        _exitRequestInProgress = true;
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = System.IO.Path.GetDirectoryName(exePath) ?? "",
            };
            // Saved before the handover because _saveOnExit is cleared below, so OnExit won't
            // save.
            SaveSettings();
            _instanceMutex?.Dispose(); _instanceMutex = null; // the elevated copy takes over the single instance
            Process.Start(psi);
            Log.Info("Relaunching elevated; exiting current instance.");
            _saveOnExit = false;
            IsExiting = true;
            Shutdown();
        }
        catch (System.ComponentModel.Win32Exception wex) when (wex.NativeErrorCode == 1223)
        {
            // Same as at startup: 1223 means the UAC prompt was declined, and the name is taken
            // back because it was released before Process.Start.
            ReacquireSingleInstance();
            // User cancelled UAC.
            Log.Info("Elevation cancelled by user.");
            _mainWindow?.NotifyInfo(L("管理者昇格はキャンセルされました。", "Elevation cancelled."));
        }
        catch (Exception ex)
        {
            ReacquireSingleInstance();
            Log.Error("RestartAsAdmin failed.", ex);
            _mainWindow?.NotifyInfo(L("管理者再起動に失敗しました: ", "Restart failed: ") + ex.Message);
        }
        finally
        {
            // Cleared even after a successful Shutdown; IsExiting still blocks further requests.
            _exitRequestInProgress = false;
        }
    }

    /// <summary>
    /// Points the app's data (settings.json + logs/) at another directory: copies the current
    /// data there and registers the new location, effective after a restart.
    /// Returns true on success.
    /// </summary>
    public bool ChangeDataDirectory(string newDir)
    {
        try
        {
            var oldDir = Helpers.AppPaths.DataDir;
            // Compared as full paths, case-insensitively, so a relative path to the current
            // directory counts as unchanged.
            if (string.Equals(System.IO.Path.GetFullPath(newDir), System.IO.Path.GetFullPath(oldDir), StringComparison.OrdinalIgnoreCase))
                return true; // unchanged — nothing to do

            System.IO.Directory.CreateDirectory(newDir);
            // Saving first makes the copied settings.json carry the current values.
            SaveSettings(); // settings.json now exists in the CURRENT dir...
            // ...and migrate it (plus logs/) into the new dir:
            var oldSettings = System.IO.Path.Combine(oldDir, "settings.json");
            if (System.IO.File.Exists(oldSettings))
                System.IO.File.Copy(oldSettings, System.IO.Path.Combine(newDir, "settings.json"), overwrite: true);
            var oldLogs = System.IO.Path.Combine(oldDir, "logs");
            if (System.IO.Directory.Exists(oldLogs))
            {
                var newLogs = System.IO.Path.Combine(newDir, "logs");
                System.IO.Directory.CreateDirectory(newLogs);
                foreach (var f in System.IO.Directory.GetFiles(oldLogs))
                {
                    // A log file that can't be copied is skipped, and the others are still copied.
                    try { System.IO.File.Copy(f, System.IO.Path.Combine(newLogs, System.IO.Path.GetFileName(f)), overwrite: true); } catch { }
                }
            }
            // The new location is registered only after copying. An exception before that keeps
            // the old location in use. Old files are never deleted.
            if (!Helpers.AppPaths.SetDataDir(newDir)) return false;
            Log.Info("Data directory changed to '" + newDir + "' (effective after restart).");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("Change data directory failed.", ex);
            return false;
        }
    }

    public void Restart()
    {
        if (IsExiting || _exitRequestInProgress) return;
        var exePath = Environment.ProcessPath
                      ?? Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrEmpty(exePath))
        {
            Log.Warn("Restart: exe path unknown.");
            return;
        }
        _exitRequestInProgress = true;
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                UseShellExecute = true,
                WorkingDirectory = System.IO.Path.GetDirectoryName(exePath) ?? "",
            };
            // Saved here because _saveOnExit is cleared below.
            SaveSettings();
            _instanceMutex?.Dispose(); _instanceMutex = null; // the relaunch takes over the single instance
            Process.Start(psi);
            Log.Info("Restarting.");
            _saveOnExit = false;
            IsExiting = true;
            Shutdown();
        }
        catch (Exception ex)
        {
            ReacquireSingleInstance();
            Log.Error("Restart failed.", ex);
        }
        finally
        {
            _exitRequestInProgress = false;
        }
    }

    public void ExitApp()
    {
        if (IsExiting || _exitRequestInProgress) return;
        _exitRequestInProgress = true;
        try
        {
            // IsExiting is set before Shutdown so a repeated exit request from the tray or a
            // hotkey returns early. _saveOnExit stays true, so OnExit saves.
            IsExiting = true;
            Shutdown();
        }
        catch (Exception ex)
        {
            Log?.Error("Exit preparation failed.", ex);
        }
        finally
        {
            _exitRequestInProgress = false;
        }
    }

    // ---------------------------- Capture ----------------------------

    private AreaSelectWindow? _activeAreaSelect;
    private string? _activeAreaSelectAction;

    /// <summary>
    /// Queued or repeated screenshot/translate hotkeys must not launch fresh modal area-selection
    /// windows. Pressing the same hotkey that opened the selection cancels it; pressing a
    /// different one stays suppressed.
    /// </summary>
    private bool TryCancelActiveAreaSelect(string action)
    {
        var sel = _activeAreaSelect;
        if (sel is null || _activeAreaSelectAction != action) return false;
        try
        {
            sel.Dispatcher.Invoke(() =>
            {
                // Setting DialogResult closes a window shown with ShowDialog. It throws when the
                // window isn't modal, so Close is the fallback.
                try { sel.DialogResult = false; } catch { try { sel.Close(); } catch { } }
            });
        }
        catch { }
        // The hotkey is consumed even if closing failed.
        return true;
    }

    /// <summary>
    /// Entry guard for every capture flow: a second request while one is in progress is
    /// ignored instead of stacking captures/overlays on the dispatcher.
    /// </summary>
    private bool BeginCapture()
    {
        // A plain flag. Every capture method pairs this with EndCapture in a finally, so an
        // exception can't leave captures blocked.
        if (_captureBusy)
        {
            Log.Info("Capture ignored: another capture is already in progress.");
            return false;
        }
        _captureBusy = true;
        return true;
    }

    private void EndCapture() => _captureBusy = false;

    public void DoFullScreenCapture()
    {
        if (!BeginCapture()) return;
        try
        {
            var r = Capture.CaptureFullScreen();
            Log.Info(r.Success ? "Screenshot saved: " + r.Path : "Screenshot failed: " + r.Error);
            _mainWindow?.NotifyCaptureResult(r);
        }
        finally { EndCapture(); }
    }

    public void DoAreaCapture()
    {
        if (!BeginCapture()) return;
        try
        {
            // The overlay is suspended so it doesn't appear in the selection or in the captured
            // pixels. The finally restores it even when the flow throws.
            OverlayManager.Suspended = true;
            OverlayManager.Refresh();
            var sel = new AreaSelectWindow();
            _activeAreaSelect = sel;
            _activeAreaSelectAction = "areaCapture";
            bool ok;
            try { ok = sel.ShowDialog() == true; }
            finally { _activeAreaSelect = null; _activeAreaSelectAction = null; }
            // The fields are cleared in the inner finally, before the result is used, so the
            // cancel path stops matching as soon as the dialog returns.
            if (ok && sel.SelectionPx.Width > 0)
            {
                var r = Capture.CaptureRegion(sel.SelectionPx.X, sel.SelectionPx.Y,
                    sel.SelectionPx.Width, sel.SelectionPx.Height);
                _mainWindow?.NotifyCaptureResult(r);
            }
            else _mainWindow?.NotifyInfo(L("領域キャプチャをキャンセルしました。", "Area capture cancelled."));
        }
        catch (Exception ex)
        {
            Log.Error("Area capture flow failed.", ex);
            _mainWindow?.NotifyInfo(L("領域キャプチャ失敗: ", "Area capture failed: ") + ex.Message);
        }
        finally
        {
            OverlayManager.Suspended = false;
            OverlayManager.Refresh();
            EndCapture();
        }
    }

    /// <summary>Region selection that RETURNS the rect instead of capturing (null when cancelled). Pauses the live screen-translate during the drag and restores it after.</summary>
    public System.Windows.Int32Rect? PickRegion(string cancelAction = "recordRegion")
    {
        if (!BeginCapture()) return null;
        // Read before the try so the finally only restarts translation when this call stopped it.
        // A busy return above leaves translation untouched.
        bool throttled = ScreenTranslate?.Running ?? false;
        try
        {
            // Pause live screen-translate while the selection is open.
            if (throttled) ScreenTranslate!.Stop();
            var sel = new AreaSelectWindow();
            _activeAreaSelect = sel;
            _activeAreaSelectAction = cancelAction;
            bool ok;
            // ShowDialog runs a nested message loop, so hotkeys keep arriving while the selection
            // is open and HandleHotkey re-enters. _activeAreaSelect and the busy flag exist for
            // that case.
            try { ok = sel.ShowDialog() == true; }
            finally { _activeAreaSelect = null; _activeAreaSelectAction = null; }
            // A zero width counts as cancelled, so callers get null in both cases.
            return (ok && sel.SelectionPx.Width > 0) ? sel.SelectionPx : (System.Windows.Int32Rect?)null;
        }
        catch (Exception ex) { Log.Warn("PickRegion failed: " + ex.Message); return null; }
        finally
        {
            if (throttled) ScreenTranslate?.Start(); // resume live translate if it was on
            EndCapture();
        }
    }

    /// <summary>
    /// Screen translation of a selected region. The same hotkey dismisses an open result.
    /// </summary>
    public async void DoQuickTranslate()
    {
        if (ScreenTranslate is null) return;
        // Pressing the hotkey while a result is shown only dismisses it; no new selection opens.
        if (ScreenTranslate.QuickActive) { ScreenTranslate.DismissQuick(); return; }
        // Passing the action name lets the same hotkey cancel the selection.
        var sel = PickRegion("quickTranslate");
        if (sel is not { } r || r.Width <= 0 || r.Height <= 0) return;
        // async void: an exception thrown here reaches the dispatcher's unhandled-exception
        // handler, which logs it and keeps the app running.
        await ScreenTranslate.QuickTranslateAsync(r.X, r.Y, r.Width, r.Height);
    }

    /// <summary>
    /// Closes the bottom notice bar via its chat-translate hotkey. Returns false when no
    /// notice is showing, so the hotkey falls through to a normal new chat translate.
    /// </summary>
    private bool DismissChatNotice()
    {
        var svc = ScreenTranslate;
        if (svc is null || !svc.ChatNoticeVisible) return false;
        svc.DismissQuick();
        return true;
    }

    /// <summary>
    /// Chat-log translation, delegated to the screen-translate service.
    /// </summary>
    public async void DoChatTranslate(bool autoReplace)
    {
        if (ScreenTranslate is null) return;
        // async void as well, so failures end up in the dispatcher handler.
        await ScreenTranslate.ChatTranslateAsync(autoReplace);
    }

    public void DoWindowCapture()
    {
        if (!BeginCapture()) return;
        try
        {
            var self = _mainWindow is null ? IntPtr.Zero
                : new System.Windows.Interop.WindowInteropHelper(_mainWindow).Handle;
            var r = Capture.CaptureActiveWindow(self);
            _mainWindow?.NotifyCaptureResult(r);
        }
        finally { EndCapture(); }
    }

    // ---------------------------- Self-test ----------------------------

    private void RunSelfTest()
    {
        Log.Info("--- SELFTEST begin ---");

        // Hardware metrics (LHM provider).
        HardwareMonitor.Start();
        // With --dumpsensors the full sensor list is written to the log.
        if (System.Environment.GetCommandLineArgs().Any(a => a.Equals("--dumpsensors", StringComparison.OrdinalIgnoreCase)))
            Log.Info("SENSOR DUMP:\n" + HardwareMonitor.DumpSensors());
        var hw = HardwareMonitor.Read();
        Log.Info($"SELFTEST hw: CPU%={fmt(hw.CpuUsagePercent)} CPUtemp={fmt(hw.CpuTemperatureC)} " +
                 $"GPU%={fmt(hw.GpuUsagePercent)} GPUtemp={fmt(hw.GpuTemperatureC)} " +
                 $"VRAM={fmt(hw.VramUsedGb)}/{fmt(hw.VramTotalGb)}GB " +
                 $"RAM={fmt(hw.RamUsedGb)}/{fmt(hw.RamTotalGb)}GB ({fmt(hw.RamUsagePercent)}%)");

        // Network speed (two samples to get a delta).
        NetworkMonitor.Read();
        // Two reads 1.1 s apart give the monitor a delta to turn into bytes per second; the first
        // result is discarded.
        System.Threading.Thread.Sleep(1100);
        var (dNet, uNet) = NetworkMonitor.Read();
        Log.Info($"SELFTEST net: adapter='{NetworkMonitor.ActiveAdapterName}' down={fmt(dNet)}B/s up={fmt(uNet)}B/s " +
                 $"({UnitFormatter.NetSpeed(dNet, "Mbps")} / {UnitFormatter.NetSpeed(uNet, "Mbps")})");

        // System info.
        var si = SystemInfoService.Collect();
        Log.Info("SELFTEST spec:\n" + si.ToClipboardText());

        // Screenshot + region + window capture actually write files.
        var shot = Capture.CaptureFullScreen();
        Log.Info($"SELFTEST screenshot: success={shot.Success} path={shot.Path ?? shot.Error}");
        var region = Capture.CaptureRegion(100, 100, 320, 200);
        Log.Info($"SELFTEST region: success={region.Success} path={region.Path ?? region.Error}");
        var win = Capture.CaptureActiveWindow(IntPtr.Zero); // whole foreground window (no self)
        Log.Info($"SELFTEST window: success={win.Success} path={win.Path ?? win.Error}");

        // Game detection against the current foreground application.
        {
            var fgExe = GameDetectionService.GetForegroundExe();
            // A separate detector with default settings, so the result doesn't depend on the
            // user's detection rules.
            using var gd = new GameDetectionService(Log, () => new GameDetectionSettings());
            var st = gd.Evaluate();
            Log.Info($"SELFTEST gamedetect foreground='{fgExe}' detected={st.GameDetected}");
        }

        // FPS counter, measured against this process.
        FpsMonitor.Start();
        Log.Info($"SELFTEST fps: available={FpsMonitor.Available} reason='{FpsMonitor.UnavailableReason}'");
        if (FpsMonitor.Available)
        {
            int pid = Environment.ProcessId;
            FpsMonitor.SetTargets(new[] { pid });
            for (int i = 0; i < 3; i++)
            {
                System.Threading.Thread.Sleep(1000);
                int? f = FpsMonitor.ReadFor(pid);
                Log.Info($"SELFTEST fps read#{i} (pid {pid}): fps={f?.ToString() ?? "N/A"} " +
                         $"totalPresentsSeen={FpsMonitor.TotalPresentsSeen}");
            }
        }
        FpsMonitor.Dispose();

        // Controller enumeration via SDL2 GameController.
        var sdl = new Sdl2ControllerService(Log);
        sdl.Start();
        sdl.RefreshDevices();
        var devs = sdl.GetDevices();
        Log.Info($"SELFTEST controllers(SDL): count={devs.Count} available={sdl.Available}");
        foreach (var dv in devs)
            Log.Info($"SELFTEST controller: name='{dv.Name}' VID={dv.VendorId} PID={dv.ProductId} buttons={dv.ButtonCount} axes={dv.AxisCount} hats={dv.SwitchCount} type={dv.InputType}");

        // Per-device input geometry + default mapping fidelity.
        for (int i = 0; i < devs.Count; i++)
        {
            var prof = sdl.BuildDefaultProfile(i);
            if (prof is null)
                Log.Info($"SELFTEST default[{i}]: none (not an SDL GameController)");
            else
                Log.Info($"SELFTEST default[{i}] '{prof.ProfileName}': entries={prof.Mapping.Count} " +
                         $"A={prof.Mapping.GetValueOrDefault("A")} B={prof.Mapping.GetValueOrDefault("B")} " +
                         $"LSX={prof.Mapping.GetValueOrDefault("LeftStickX")} LT={prof.Mapping.GetValueOrDefault("LT")} " +
                         $"DPadUp={prof.Mapping.GetValueOrDefault("DPadUp")}");
        }
        sdl.Dispose();

        // Controller profile save/load round-trip.
        var profSvc = new ControllerProfileService(Log);
        var testProf = new Models.ControllerMappingProfile { ProfileName = "SELFTEST_RoundTrip" };
        testProf.Mapping["A"] = "Button1";
        testProf.Mapping["LeftStickX"] = "Axis0";
        testProf.StickSettings.LeftStick.InvertY = true;
        testProf.StickSettings.LeftStick.Deadzone = 0.12;
        profSvc.Save(testProf);
        var loaded = profSvc.LoadByName("SELFTEST_RoundTrip");
        Log.Info($"SELFTEST profile roundtrip: loaded={loaded is not null} A={loaded?.Mapping.GetValueOrDefault("A")} " +
                 $"LSX={loaded?.Mapping.GetValueOrDefault("LeftStickX")} dzL={loaded?.StickSettings.LeftStick.Deadzone} invY={loaded?.StickSettings.LeftStick.InvertY}");
        // Cleanup deletes <ProfileName>.json from ProfilesDir; a failed delete is ignored.
        try { System.IO.File.Delete(System.IO.Path.Combine(profSvc.ProfilesDir, "SELFTEST_RoundTrip.json")); } catch { }

        // Virtual XInput bridge (ViGEmBus) — the driver may be absent; with --vxhold a
        // neutral pad is kept connected briefly for external verification.
        var vx = new VirtualXInputService(Log);
        // The reader returns null, so the virtual pad gets no physical input.
        bool enabled = vx.Enable(() => null, () => new ControllerMappingProfile());
        Log.Info($"SELFTEST vxinput: enabled={enabled} status='{vx.Status}' reason='{vx.UnavailableReason}'");
        if (enabled && System.Linq.Enumerable.Any(System.Environment.GetCommandLineArgs(),
                a => a.Equals("--vxhold", StringComparison.OrdinalIgnoreCase)))
        {
            Log.Info("SELFTEST vxinput: holding virtual pad 9s for external verification…");
            System.Threading.Thread.Sleep(9000);
        }
        vx.Dispose();

        // Startup toggle test (enable, disable, then restore the configured value).
        var startup = new StartupService(Log);
        startup.Set(true);
        bool enabledAfterSet = startup.IsEnabled();
        startup.Set(false);
        bool enabledAfterUnset = startup.IsEnabled();
        // The two calls above overwrite the real startup registration, so the configured value is
        // put back.
        startup.Set(Settings.Basic.RunAtStartup); // restore to configured value
        Log.Info($"SELFTEST startup: afterSet(true)={enabledAfterSet} afterSet(false)={enabledAfterUnset} (expect True/False)");

        // Unit conversion sanity.
        Log.Info($"SELFTEST tempunit: 50C->C='{UnitFormatter.Temp(50, "C")}' 50C->F='{UnitFormatter.Temp(50, "F")}'");

        // Hotkey manager (just conflict-detection + registration round trip).
        var hk = new HotkeyService(Log, _ => { });
        hk.RegisterAll(new[] { ("openSettings", Settings.Hotkeys.OpenSettings), ("screenshot", Settings.Hotkeys.Screenshot) });
        var conflict = hk.FindConflict("openSettings", Settings.Hotkeys.Screenshot);
        Log.Info($"SELFTEST hotkey conflict(openSettings vs screenshot-key '{Settings.Hotkeys.Screenshot}') => {conflict ?? "none"}");
        // The rebind registers Ctrl+Shift+F9 system-wide until hk.Dispose below releases it.
        var rb = hk.Rebind("screenshot", "Ctrl+Shift+F9");
        Log.Info($"SELFTEST hotkey rebind screenshot->Ctrl+Shift+F9: registered={rb.Registered} err={rb.Error ?? "-"}");
        hk.Dispose();

        HardwareMonitor.Dispose();
        Log.Info("--- SELFTEST end ---");

        // One decimal, invariant culture, null as "N/A": 37.46 logs as "37.5".
        static string fmt(double? v) => v is null ? "N/A" : Math.Round(v.Value, 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    // ---------------------------- Lifecycle ----------------------------

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log?.Error("Unhandled UI exception (kept alive).", e.Exception);
        e.Handled = true;
    }

    private bool _captureBusy;

    protected override void OnExit(ExitEventArgs e)
    {
        Log?.Info("=== PELSATO exiting ===");
        // The tray goes first so its icon disappears at once.
        try { Tray?.Dispose(); } catch { }
        try { ScreenTranslate?.DismissQuick(); } catch { }
        try { ScreenTranslate?.CloseQuickOverlay(); } catch { }
        try { ScreenTranslate?.Stop(); } catch { }
        try { _mixerFlyout?.Close(); } catch { }
        try { HideOverlayPreview(); } catch { }
        try { AudioMixer?.Dispose(); } catch { }
        try { Recording?.Dispose(); } catch { }
        try { VirtualXInput?.Dispose(); } catch { } // virtual pad off + driver client freed on normal shutdown too
        try { Sdl?.Dispose(); } catch { }
        try { Hotkeys?.Dispose(); } catch { }
        try { GameDetection?.Dispose(); } catch { }
        try { Monitoring?.Dispose(); } catch { }
        try { FpsMonitor?.Dispose(); } catch { }
        try { HardwareMonitor?.Dispose(); } catch { }
        try { Capture?.ClearTempCaptures(); } catch { }
        try { _instanceMutex?.Dispose(); } catch { }
        // Saved last, after every service has stopped. Paths that cleared _saveOnExit skip it.
        if (_saveOnExit) { try { SaveSettings(); } catch { } }
        base.OnExit(e);
    }
}
