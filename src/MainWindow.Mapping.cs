/*
 * Runs the controller-mapping tab of the main window, plus a few small status and list helpers for
 * other tabs. UI controls edit one in-memory _profile; choosing a device replaces that profile
 * with a matching saved one, an SDL default, or an empty profile carrying the device identity.
 * Assigning an input is two steps: StartListen records a target and a baseline snapshot, then each
 * CaptureTick call compares a fresh reading against that baseline until DetectChange finds a new
 * input. The _mapLoading flag is set while LoadProfileIntoUi pushes values into controls, so the
 * change handlers do not write them back into the profile. Driver install and uninstall and the
 * virtual XInput toggle share RefreshDriverStatus to keep the buttons matched to the detected
 * driver state.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MediaImage = System.Windows.Controls.Image;
using PelsaTo.App.Models;
using PelsaTo.App.Services;

namespace PelsaTo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Fills the controls first and attaches handlers afterwards. Because of this order, selecting
    /// a device during RefreshMapDevices raises no handled SelectionChanged, which is why
    /// OnMapDeviceChanged is called by hand at the end.
    /// </summary>
    private void InitMappingTab()
    {
        ChkAutoApply.IsChecked = Settings.Controller.AutoApplyProfile;
        RefreshMapDevices();
        RefreshProfileList();
        LoadProfileIntoUi(_profile);

        // Click fires only on user clicks, so the programmatic IsChecked assignment above does not
        // save anything.
        ChkAutoApply.Click += (_, _) => { Settings.Controller.AutoApplyProfile = ChkAutoApply.IsChecked == true; Save(); };
        CmbMapDevice.SelectionChanged += (_, _) => OnMapDeviceChanged();
        BtnSaveProfile.Click += (_, _) => SaveCurrentProfile();
        BtnLoadProfile.Click += (_, _) => LoadSelectedProfile();

        // Each handler writes straight into the current _profile, skipping writes while
        // LoadProfileIntoUi sets the controls. Replacing _profile later is picked up without
        // rewiring, because the lambdas read the field.
        ChkInvLX.Click += (_, _) => { if (!_mapLoading) _profile.StickSettings.LeftStick.InvertX = ChkInvLX.IsChecked == true; };
        ChkInvLY.Click += (_, _) => { if (!_mapLoading) _profile.StickSettings.LeftStick.InvertY = ChkInvLY.IsChecked == true; };
        ChkInvRX.Click += (_, _) => { if (!_mapLoading) _profile.StickSettings.RightStick.InvertX = ChkInvRX.IsChecked == true; };
        ChkInvRY.Click += (_, _) => { if (!_mapLoading) _profile.StickSettings.RightStick.InvertY = ChkInvRY.IsChecked == true; };
        // Deadzones are stored rounded to two decimals: a slider value of 0.157 is saved as 0.16.
        SldDzL.ValueChanged += (_, _) => { if (!_mapLoading) _profile.StickSettings.LeftStick.Deadzone = Math.Round(SldDzL.Value, 2); };
        SldDzR.ValueChanged += (_, _) => { if (!_mapLoading) _profile.StickSettings.RightStick.Deadzone = Math.Round(SldDzR.Value, 2); };
        CmbLtMode.SelectionChanged += (_, _) => { if (!_mapLoading) _profile.TriggerSettings.LT.Mode = SelectedContent(CmbLtMode); };
        CmbRtMode.SelectionChanged += (_, _) => { if (!_mapLoading) _profile.TriggerSettings.RT.Mode = SelectedContent(CmbRtMode); };

        ChkXInputEnable.Click += (_, _) => ToggleXInput();
        XInputStatus.Text = _app.VirtualXInput.Status;
        BtnInstallDriver.Click += async (_, _) => await InstallDriverAsync();
        BtnUninstallDriver.Click += (_, _) => UninstallDriver();

        RefreshDriverStatus();
        // Applies the initial device selection, because SelectionChanged was attached only after
        // RefreshMapDevices had set SelectedIndex.
        OnMapDeviceChanged();
    }

    private void RefreshDriverStatus()
    {
        // Install is enabled only when the driver is missing and uninstall only when it is
        // present, so exactly one of the two is usable.
        bool installed = _app.VirtualXInput.IsDriverInstalled();
        DriverStatus.Text = installed ? L("ドライバ状態: 導入済み (ViGEmBus OK)", "Driver: installed (ViGEmBus OK)")
                                      : L("ドライバ状態: 未導入 (要 ViGEmBus)", "Driver: not installed (ViGEmBus required)");
        DriverStatus.Foreground = installed ? Brushes.LightGreen : Brushes.Orange;
        BtnInstallDriver.IsEnabled = !installed;
        BtnInstallDriver.Content = installed ? L("ViGEmBus 導入済み", "ViGEmBus installed") : L("ViGEmBusドライバを導入", "Install ViGEmBus driver");
        BtnUninstallDriver.IsEnabled = installed;
    }

    private void UninstallDriver()
    {
        // Virtual output is switched off and the checkbox cleared before the uninstaller is
        // launched.
        if (_app.VirtualXInput.Enabled) _app.VirtualXInput.Disable();
        ChkXInputEnable.IsChecked = false;
        var (ok, message) = _app.ViGEmInstaller.Uninstall();
        DriverStatus.Text = message;
        DriverStatus.Foreground = ok ? Brushes.LightGreen : Brushes.IndianRed;
        if (ok)
            MessageBox.Show(L("アンインストーラーを起動しました。完了後、状態は再起動で反映されます。",
                              "Uninstaller launched. The status updates after a restart."),
                            "PELSATO — ViGEmBus", MessageBoxButton.OK, MessageBoxImage.Information);
        // Re-checks the driver two seconds later without awaiting. The status may still read
        // installed until a restart, as the message says.
        _ = Dispatcher.InvokeAsync(async () =>
        {
            await Task.Delay(2000);
            RefreshDriverStatus();
        });
    }

    private async Task InstallDriverAsync()
    {
        // The button stays disabled during the download. RefreshDriverStatus turns it back on only
        // if the driver is still not detected. The Progress instance is created on the UI thread,
        // so its reports are posted back to that thread's context before updating the status text.
        BtnInstallDriver.IsEnabled = false;
        var prog = new Progress<string>(s => DriverStatus.Text = s);
        var (ok, message) = await _app.ViGEmInstaller.DownloadAndLaunchAsync(prog);
        DriverStatus.Text = message;
        DriverStatus.Foreground = ok ? Brushes.LightGreen : Brushes.IndianRed;
        if (ok)
        {
            MessageBox.Show(L("インストーラーを起動しました。UACを承認しウィザードを完了したら、『仮想XInput出力を有効化』を押し直してください。",
                              "Installer launched. Approve UAC and finish the wizard, then toggle 'Enable virtual XInput output' again."),
                            "PELSATO — ViGEmBus", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        // Success means only that the installer was launched, so the re-check after 1.5 s may
        // still report the driver as missing.
        await Task.Delay(1500);
        RefreshDriverStatus();
    }

    private void ToggleXInput()
    {
        // Runs after the click has already flipped IsChecked, so the new checkbox state is the
        // user's request.
        if (ChkXInputEnable.IsChecked == true)
        {
            if (!_app.VirtualXInput.IsDriverInstalled())
            {
                // The box is unchecked before asking. Even if installation is started here, the
                // user must toggle the box again afterwards to enable output.
                ChkXInputEnable.IsChecked = false;
                var r = MessageBox.Show(L("仮想XInput出力には ViGEmBus ドライバが必要です。今すぐ導入しますか？\n(公式の署名済みインストーラーをダウンロードし、UAC承認で導入します)",
                                          "Virtual XInput output requires the ViGEmBus driver. Install it now?\n(Downloads the official signed installer and installs via UAC.)"),
                                        L("PELSATO — ドライバ未導入", "PELSATO — driver not installed"),
                                        MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (r == MessageBoxResult.Yes)
                    _ = InstallDriverAsync();
                return;
            }
            // Enable receives two callbacks: one that reads the controller and one that returns
            // the profile. The reader looks up the combo's current index on every call, so
            // changing the selected device redirects output. It returns null while nothing is
            // selected. The profile callback returns the field itself, so a later load or
            // auto-apply takes effect without re-enabling.
            bool ok = _app.VirtualXInput.Enable(
                () =>
                {
                    int idx = CmbMapDevice.SelectedIndex;
                    if (idx < 0) return null;
                    _app.Sdl.Pump();
                    return _app.Sdl.ReadByIndex(idx);
                },
                () => _profile);
            XInputStatus.Text = _app.VirtualXInput.Status;
            // On failure the checkbox is reset, and the service's reason is shown on the mapping
            // status line.
            if (!ok)
            {
                ChkXInputEnable.IsChecked = false;
                MapStatus.Text = L("仮想XInputを有効化できません: " + _app.VirtualXInput.UnavailableReason + "（ViGEmBusドライバの導入が必要）",
                                   "Cannot enable virtual XInput: " + _app.VirtualXInput.UnavailableReason + " (ViGEmBus driver required)");
            }
        }
        else
        {
            _app.VirtualXInput.Disable();
            XInputStatus.Text = _app.VirtualXInput.Status;
        }
    }

    /// <summary>
    /// Rebuilds the list, keeping the previous index if it is still in range. For example, with
    /// index 2 selected and only two devices left, the selection falls back to 0. With no devices
    /// the list is left empty and nothing is selected.
    /// </summary>
    private void RefreshMapDevices()
    {
        var devs = _app.Sdl.GetDevices();
        int previous = CmbMapDevice.SelectedIndex;
        CmbMapDevice.Items.Clear();
        for (int i = 0; i < devs.Count; i++)
            CmbMapDevice.Items.Add(new ComboBoxItem { Content = $"[{i}] {devs[i].Name}" });
        if (devs.Count > 0)
            CmbMapDevice.SelectedIndex = (previous >= 0 && previous < devs.Count) ? previous : 0;
    }

    private void RefreshProfileList()
    {
        CmbLoadProfile.Items.Clear();
        foreach (var n in _app.ControllerProfiles.ListProfileNames())
            CmbLoadProfile.Items.Add(new ComboBoxItem { Content = n });
    }

    /// <summary>
    /// Re-queries the device list and indexes it by combo position. This relies on GetDevices
    /// returning the same order that RefreshMapDevices used to build the items. It returns null
    /// when the index is out of range.
    /// </summary>
    private ControllerDeviceInfo? SelectedMapDevice()
    {
        var devs = _app.Sdl.GetDevices();
        int i = CmbMapDevice.SelectedIndex;
        return (i < 0 || i >= devs.Count) ? null : devs[i];
    }

    /// <summary>
    /// Device selection: auto-apply a matching saved profile; otherwise prepare a default
    /// controller-type mapping; otherwise leave the empty-but-correctly-identified profile.
    /// </summary>
    private void OnMapDeviceChanged()
    {
        var d = SelectedMapDevice();
        if (d == null) return;

        if (Settings.Controller.AutoApplyProfile)
        {
            var match = _app.ControllerProfiles.Match(d);
            if (match != null)
            {
                _profile = match;
                LoadProfileIntoUi(_profile);
                MapStatus.Text = L("自動適用: プロファイル『" + match.ProfileName + "』を読み込みました。",
                                   "Auto-applied profile '" + match.ProfileName + "'.");
                _app.Log.Info("Controller profile auto-applied: " + match.ProfileName + " <- " + d.Name);
                return;
            }
        }

        // Looks up the default by combo index and falls through when no default exists for the
        // device.
        var def = _app.Sdl.BuildDefaultProfile(CmbMapDevice.SelectedIndex);
        if (def != null)
        {
            _profile = def;
            LoadProfileIntoUi(_profile);
            MapStatus.Text = L("既定マッピングを用意しました（未保存）。" + d.Name + " に合わせて調整し保存してください。",
                               "Default mapping prepared (unsaved) for " + d.Name + ". Adjust and save if needed.");
            return;
        }

        // The fallback still records the vendor, product and instance identity, so that saving it
        // later produces a profile Match can find for this device.
        _profile = new ControllerMappingProfile
        {
            ProfileName = d.Name + " - Default",
            DeviceIdentity = new ProfileDeviceIdentity { VendorId = d.VendorId, ProductId = d.ProductId, ProductName = d.Name, ConnectionType = d.Connection, DeviceInstanceId = d.DeviceInstanceId }
        };
        LoadProfileIntoUi(_profile);
        MapStatus.Text = L("このデバイスはSDL標準マッピング非対応。手動で割り当ててください。", "No built-in SDL default mapping for this device — assign manually.");
    }

    /// <summary>
    /// The flag is cleared before BuildMapRows, which only creates new elements and does not touch
    /// the guarded handlers.
    /// </summary>
    private void LoadProfileIntoUi(ControllerMappingProfile p)
    {
        _mapLoading = true;
        TxtProfileName.Text = p.ProfileName;
        ChkInvLX.IsChecked = p.StickSettings.LeftStick.InvertX;
        ChkInvLY.IsChecked = p.StickSettings.LeftStick.InvertY;
        ChkInvRX.IsChecked = p.StickSettings.RightStick.InvertX;
        ChkInvRY.IsChecked = p.StickSettings.RightStick.InvertY;
        SldDzL.Value = p.StickSettings.LeftStick.Deadzone;
        SldDzR.Value = p.StickSettings.RightStick.Deadzone;
        SelectComboByContent(CmbLtMode, p.TriggerSettings.LT.Mode);
        SelectComboByContent(CmbRtMode, p.TriggerSettings.RT.Mode);
        _mapLoading = false;
        BuildMapRows();
    }

    /// <summary>
    /// Throws away and recreates every row on each change, one row per VirtualTargets entry. Each
    /// row has four columns: the target name, the mapped source (or an em dash when unmapped), an
    /// assign button and a clear button.
    /// </summary>
    private void BuildMapRows()
    {
        MapRows.Children.Clear();
        foreach (var target in ControllerMappingProfile.VirtualTargets)
        {
            var g = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });

            var label = new TextBlock { Text = target, Foreground = Brushes.WhiteSmoke, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(label, 0);

            // At most one row shows the orange prompt: the one whose target matches _listenTarget.
            bool listening = _listenTarget == target;
            string value = _profile.Mapping.TryGetValue(target, out var v) ? v : "—";
            var vb = new TextBlock
            {
                Text = listening ? L("▶ 操作してください…", "▶ press input…") : value,
                Foreground = listening ? Brushes.Orange : (value == "—" ? Brushes.Gray : Brushes.LightGreen),
                FontFamily = new FontFamily("Consolas, Cascadia Mono, Courier New"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(vb, 1);

            var btnSet = new Button { Content = "割り当て", Padding = new Thickness(4, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 2, 0) };
            string captured = target;
            btnSet.Click += (_, _) => StartListen(captured);
            Grid.SetColumn(btnSet, 2);

            var btnClear = new Button { Content = "クリア", Padding = new Thickness(4, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center };
            // Clearing removes only this target's entry and then redraws all rows.
            btnClear.Click += (_, _) => { _profile.Mapping.Remove(captured); BuildMapRows(); };
            Grid.SetColumn(btnClear, 3);

            g.Children.Add(label);
            g.Children.Add(vb);
            g.Children.Add(btnSet);
            g.Children.Add(btnClear);
            MapRows.Children.Add(g);
        }
        LocalizeStatics(MapRows);
    }

    /// <summary>
    /// The baseline is taken when listening starts, so inputs already held at that moment are not
    /// reported as the new assignment.
    /// </summary>
    private void StartListen(string target)
    {
        int idx = CmbMapDevice.SelectedIndex;
        if (idx < 0) { MapStatus.Text = L("先にデバイスを選択してください。", "Select a device first."); return; }
        _listenTarget = target;
        _listenBaseline = _app.Sdl.ReadByIndex(idx);
        MapStatus.Text = L("『" + target + "』に割り当てる物理入力を操作してください…", "Press the physical input to assign to '" + target + "'…");
        BuildMapRows();
    }

    /// <summary>
    /// Does one poll per call. It stops listening if no device is selected, and keeps waiting while
    /// the device reads as disconnected or there is no baseline.
    /// </summary>
    private void CaptureTick()
    {
        if (_listenTarget == null) return;
        int idx = CmbMapDevice.SelectedIndex;
        if (idx < 0) { _listenTarget = null; return; }
        var cur = _app.Sdl.ReadByIndex(idx);
        var baseSt = _listenBaseline;
        if (!cur.Connected || baseSt == null) return;

        string? source = DetectChange(baseSt, cur);
        if (source == null) return;

        // Overwrites any earlier source for this target. The same source can still be assigned to
        // several targets.
        _profile.Mapping[_listenTarget] = source;
        _app.Log.Info("Controller mapping: " + _listenTarget + " <- " + source);
        MapStatus.Text = L("割り当て: " + _listenTarget + " ← " + source, "Assigned: " + _listenTarget + " ← " + source);
        _listenTarget = null;
        _listenBaseline = null;
        BuildMapRows();
    }

    /// <summary>押されているボタン／傾いた軸／切り替わったHATを、ボタン・軸・HAT の順で拾う。</summary>
    private static string? DetectChange(ControllerInputState baseSt, ControllerInputState cur)
    {
        // Buttons come first: the lowest-numbered button that is pressed now and was not pressed
        // at the baseline wins. Each loop stops at the shorter of the two arrays.
        for (int i = 0; i < cur.Buttons.Length && i < baseSt.Buttons.Length; i++)
        {
            if (cur.Buttons[i] && !baseSt.Buttons[i]) return "Button" + i;
        }
        // An axis counts only if it moved more than 0.6 from its baseline, and the largest move
        // wins. For example, if axis 1 went from 0.0 to -0.8 and axis 3 from 0.1 to 0.8, the
        // changes are 0.8 and 0.7, so "Axis1" is returned. Because the comparison is strict, ties
        // keep the lower index.
        int bestAxis = -1; double bestMag = 0.6;
        for (int i = 0; i < cur.Axes.Length && i < baseSt.Axes.Length; i++)
        {
            double d = Math.Abs(cur.Axes[i] - baseSt.Axes[i]);
            if (d > bestMag) { bestMag = d; bestAxis = i; }
        }
        if (bestAxis >= 0) return "Axis" + bestAxis;
        for (int i = 0; i < cur.Switches.Length && i < baseSt.Switches.Length; i++)
        {
            // A hat counts only when it left "Center" after being centered at the baseline. Its
            // current direction text is appended after the index.
            if (cur.Switches[i] != "Center" && baseSt.Switches[i] == "Center") return "Hat" + i + cur.Switches[i];
        }
        return null;
    }

    /// <summary>
    /// Saving stamps the profile with the currently selected device's identity, when there is one.
    /// A blank name becomes "New Profile", and other names are trimmed.
    /// </summary>
    private void SaveCurrentProfile()
    {
        var d = SelectedMapDevice();
        if (d != null)
            _profile.DeviceIdentity = new ProfileDeviceIdentity { VendorId = d.VendorId, ProductId = d.ProductId, ProductName = d.Name, ConnectionType = d.Connection, DeviceInstanceId = d.DeviceInstanceId };
        _profile.ProfileName = string.IsNullOrWhiteSpace(TxtProfileName.Text) ? "New Profile" : TxtProfileName.Text.Trim();
        _app.ControllerProfiles.Save(_profile);
        // Reloads the names so a newly saved profile appears in the load list.
        RefreshProfileList();
        MapStatus.Text = L("保存しました: " + _profile.ProfileName, "Saved: " + _profile.ProfileName);
    }

    private void LoadSelectedProfile()
    {
        var n = SelectedContent(CmbLoadProfile);
        if (string.IsNullOrWhiteSpace(n)) { MapStatus.Text = L("読込するプロファイルを選択してください。", "Select a profile to load."); return; }
        // A null result leaves the current _profile and the controls unchanged.
        var p = _app.ControllerProfiles.LoadByName(n);
        if (p == null) { MapStatus.Text = L("プロファイルの読込に失敗しました。", "Failed to load the profile."); return; }
        _profile = p;
        LoadProfileIntoUi(p);
        MapStatus.Text = L("読み込みました: " + p.ProfileName, "Loaded: " + p.ProfileName);
    }

    private void UpdateStartupStatus()
    {
        bool en = _app.AutoStart.IsEnabled();
        StartupStatus.Text = L("レジストリ登録状態: " + (en ? "登録あり" : "なし"), "Registry: " + (en ? "registered" : "not registered"));
    }

    private void UpdateElevationStatus()
    {
        bool elevated = App.IsElevated();
        ElevationStatus.Text = elevated
            ? L("現在の権限: 管理者 — FPS・温度が利用可能", "Privilege: Administrator — FPS and temperatures available")
            : L("現在の権限: 通常 — FPS・CPU温度は N/A", "Privilege: Standard — FPS and CPU temperature are N/A");
        ElevationStatus.Foreground = elevated ? Brushes.LightGreen : Brushes.Orange;
        // The button caption is changed only when elevated; otherwise the existing caption stays.
        BtnRunAsAdmin.IsEnabled = !elevated;
        if (elevated) BtnRunAsAdmin.Content = L("管理者で実行中", "Already elevated");
    }

    private void RefreshItemOrder()
    {
        // Assigning the same list instance again would not refresh the ListBox, so ItemsSource is
        // cleared first to force a re-read. The selection is restored by value afterwards.
        var sel = LstItemOrder.SelectedItem as string;
        LstItemOrder.ItemsSource = null;
        LstItemOrder.ItemsSource = Settings.Overlay.ItemOrder;
        if (sel != null) LstItemOrder.SelectedItem = sel;
    }

    /// <summary>
    /// Swaps the selected entry with its neighbour, with delta -1 moving it up and +1 moving it
    /// down. For example, the top entry with delta -1 gives j = -1, so nothing changes. After
    /// swapping it saves, redraws the list, reselects the moved item at j and reapplies the
    /// overlay.
    /// </summary>
    private void MoveItem(int delta)
    {
        var list = Settings.Overlay.ItemOrder;
        int i = LstItemOrder.SelectedIndex;
        if (i < 0) return;
        int j = i + delta;
        if (j < 0 || j >= list.Count) return;
        (list[i], list[j]) = (list[j], list[i]);
        Save();
        RefreshItemOrder();
        LstItemOrder.SelectedIndex = j;
        ApplyOverlay();
    }

    /// <summary>Enabling FPS inserts FPS at the top of the render order (only when it is not already present).</summary>
    private bool EnsureFpsInItemOrder()
    {
        // Returns true only when it actually inserted "FPS". Any existing entry, in any letter
        // case, counts as present.
        if (!Settings.Fps.Enabled) return false;
        var list = Settings.Overlay.ItemOrder;
        if (list.Any(x => string.Equals(x, "FPS", StringComparison.OrdinalIgnoreCase))) return false;
        list.Insert(0, "FPS");
        return true;
    }

    private void RefreshGameLists()
    {
        // The rebuilt lists contain new row objects, so the selection is remembered by executable
        // name and looked up again with EqExe. If a search box is null, null is passed as its
        // text.
        string? selReg = (LstRegistered.SelectedItem as GameAppRow)?.Exe;
        string? selExc = (LstExcluded.SelectedItem as GameAppRow)?.Exe;
        var gd = Settings.GameDetection;
        LstRegistered.ItemsSource = BuildGameRows(gd.RegisteredExecutables, TxtRegSearch?.Text, SelectedTag(CmbRegSort), gd.RegisteredSortAscending);
        LstExcluded.ItemsSource   = BuildGameRows(gd.ExcludedExecutables, TxtExcSearch?.Text, SelectedTag(CmbExcSort), gd.ExcludedSortAscending);
        if (selReg != null) LstRegistered.SelectedItem = LstRegistered.ItemsSource is IEnumerable<GameAppRow> r2 ? r2.FirstOrDefault(r => EqExe(r.Exe, selReg)) : null;
        if (selExc != null) LstExcluded.SelectedItem   = LstExcluded.ItemsSource   is IEnumerable<GameAppRow> r3 ? r3.FirstOrDefault(r => EqExe(r.Exe, selExc)) : null;
    }
}
