/*
 * Turns text like "Ctrl+Alt+F1" into global hotkeys and calls the onPressed callback with the
 * bound action name. Keyboard combos are registered with RegisterHotKey on a hidden message-only
 * window, whose WndProc receives WM_HOTKEY on the UI thread. Middle and extra mouse buttons, and
 * the optional highest-priority mode, instead use low-level hooks on a dedicated thread that runs
 * its own message loop. The UI thread only sets desired flags under _hookLock and posts a wake
 * message, and the hook thread then installs or removes hooks to match. Hook callbacks match input
 * against an immutable snapshot array that is rebuilt after every registration change, and they
 * hand the action back to the UI dispatcher.
 */
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;
using PelsaTo.App.Helpers;
using static PelsaTo.App.Helpers.NativeMethods;

namespace PelsaTo.App.Services;

public sealed class HotkeyService : IDisposable
{
    public const string ErrEmpty = "empty";
    public const string ErrInvalid = "invalid";
    public const string ErrInUse = "in-use";
    public const string ErrFailed = "failed";

    /// <summary>
    /// Posted to the hook thread's queue to make it run Reconcile.
    /// </summary>
    private const uint WmAppReconcile = 0x8000; // WM_APP

    /// <summary>
    /// Two-way map between RegisterHotKey ids and action names. Only keyboard combos that
    /// RegisterHotKey accepted get entries; mouse bindings never do.
    /// </summary>
    private readonly Dictionary<int, string> _idToAction = new();
    private readonly Dictionary<string, int> _actionToId = new();
    private readonly LoggingService _log;
    private readonly Action<string> _onPressed;
    private HwndSource? _source;
    /// <summary>
    /// Ids start at 1 and are used up by every registration attempt, successful or not, so no id is
    /// ever handed out twice.
    /// </summary>
    private int _nextId = 1;
    private readonly object _hookLock = new();
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private Thread? _hookThread;
    /// <summary>
    /// Zero until the hook thread has created its message queue. It is volatile because the UI
    /// thread reads it to post messages.
    /// </summary>
    private volatile uint _hookThreadId;
    private readonly ManualResetEventSlim _hookThreadReady = new(false);
    /// <summary>
    /// Desired hook state, written by the UI thread and read by Reconcile, always under _hookLock.
    /// </summary>
    private bool _desiredKeyboard, _desiredMouse;
    private nint _llHook = IntPtr.Zero;
    /// <summary>
    /// Virtual keys whose key-down the keyboard hook swallowed. The matching key-up is swallowed
    /// too and removes the entry. Only the hook thread touches this set.
    /// </summary>
    private readonly HashSet<uint> _swallowed = new();
    /// <summary>
    /// Keeps the delegate passed to SetWindowsHookEx alive, so the garbage collector can't reclaim
    /// it while Windows still calls it.
    /// </summary>
    private NativeMethods.LowLevelKeyboardProc? _llProc;
    private nint _mouseHook = IntPtr.Zero;
    private readonly HashSet<uint> _swallowedMouse = new();
    private NativeMethods.LowLevelKeyboardProc? _mouseProc;
    private volatile bool _hookThreadStop;
    /// <summary>
    /// Replaced as a whole and never changed in place, so hook callbacks can read it without the
    /// lock and always see one complete array.
    /// </summary>
    private volatile (string Action, uint Mods, uint Vk)[] _parsedSnapshot = System.Array.Empty<(string Action, uint Mods, uint Vk)>();

    private static bool IsMouseVk(uint vk) => vk == 0x04 || vk == 0x05 || vk == 0x06;

    public bool HighestPriority { get; private set; }

    public List<HotkeyBinding> Bindings { get; } = [];

    public HotkeyService(LoggingService log, Action<string> onPressed)
    {
        _log = log;
        _onPressed = onPressed;
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
    }

    /// <summary>
    /// If the message window can't be created, nothing is added to Bindings at all. Otherwise each
    /// pair is registered in order, and the snapshot and mouse hook are updated once at the end.
    /// </summary>
    public void RegisterAll(IEnumerable<(string action, string keyText)> bindings)
    {
        EnsureWindow();
        if (_source is null) return;
        foreach (var (action, keyText) in bindings)
            Bindings.Add(TryRegister(action, keyText));
        RebuildParsed();
    }

    private void EnsureWindow()
    {
        if (_source is not null) return;
        try
        {
            var p = new HwndSourceParameters("PELSATOHotkeyWindow")
            {
                Width = 0, Height = 0,
                ParentWindow = NativeMethods.HWND_MESSAGE,
                WindowStyle = 0,
            };
            _source = new HwndSource(p);
            _source.AddHook(WndProc);
        }
        catch (Exception ex)
        {
            _log.Error("Failed to create hotkey message window; hotkeys disabled.", ex);
            _source = null;
        }
    }

    /// <summary>
    /// Drops the action's old RegisterHotKey id, registers the new text and replaces the binding in
    /// place, so Bindings keeps its order; an action not yet present is appended. Unlike
    /// RegisterAll it carries on without a window, in which case keyboard combos end with
    /// ErrFailed.
    /// </summary>
    public HotkeyBinding Rebind(string action, string newKeyText)
    {
        EnsureWindow();

        if (_actionToId.TryGetValue(action, out var oldId))
        {
            try
            {
                if (_source is not null) UnregisterHotKey(_source.Handle, oldId);
            }
            catch { }
            _idToAction.Remove(oldId);
            _actionToId.Remove(action);
        }

        var nb = TryRegister(action, newKeyText);
        var idx = Bindings.FindIndex(b => b.Action == action);
        if (idx >= 0) Bindings[idx] = nb; else Bindings.Add(nb);
        RebuildParsed();
        return nb;
    }

    /// <summary>
    /// Every binding whose text parses is included, whether or not RegisterHotKey accepted it, so
    /// hook matching does not depend on registration success.
    /// </summary>
    private void RebuildParsed()
    {
        var list = new List<(string A, uint M, uint V)>();
        foreach (var b in Bindings)
        {
            if (TryParse(b.KeyText, out var mods, out var vk, out _))
                list.Add((b.Action, mods, vk));
        }
        _parsedSnapshot = list.ToArray();
        UpdateMouseHook();
    }

    private void UpdateMouseHook()
    {
        // The mouse hook is wanted only while some binding parses to one of the three mouse vks.
        // Removing the last such binding lets the hook thread unhook it.
        var needMouse = System.Linq.Enumerable.Any(_parsedSnapshot, p => IsMouseVk(p.Vk));
        SetDesiredMouse(needMouse);
    }

    /// <summary>
    /// Runs on the hook thread. Each trigger message fires its action and is eaten. The paired
    /// message for the same button is eaten only if its trigger was, so other programs never see
    /// half of the pair.
    /// </summary>
    private IntPtr LowLevelMouseProc(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode == 0 /*HC_ACTION*/)
        {
            int msg = wParam.ToInt32();
            uint vk;

            uint? mv = MouseVkFor(msg, lParam);

            if (mv is { } v)
            {
                vk = v;

                // Only 0x207 and 0x20B fire an action; 0x208 and 0x20C fall through to the branch
                // below.
                if (msg == 0x207 || msg == 0x20B)
                {
                    // Modifiers must match exactly, so a binding of plain "middle" (mods 0) fires
                    // only while no modifier is held.
                    uint mods = CurrentModifiers();
                    string? act = MatchAction(mods, vk);

                    if (act is not null)
                    {
                        _swallowedMouse.Add(vk);
                        FireAsync(act);
                        return (IntPtr)1;
                    }
                }
                else if (_swallowedMouse.Remove(vk))
                {
                    return (IntPtr)1;
                }
            }
        }
        return CallNextHookEx(_mouseHook, nCode, wParam, lParam);
    }

    /// <summary>
    /// Returns the vk that TryParse gives the same button, or null for any other message, which
    /// then passes through untouched.
    /// </summary>
    private static uint? MouseVkFor(int msg, IntPtr lParam)
    {
        switch (msg)
        {
            case 0x207: case 0x208: return 0x04;
            case 0x20B: case 0x20C:
            {
                // Reads the 32-bit field at byte offset 8 of the hook struct. Its high word tells
                // the two extra buttons apart, and any value other than 1 or 2 is ignored.
                int data = Marshal.ReadInt32(lParam, 8);
                int x = (data >> 16) & 0xFFFF;
                if (x == 1) return 0x05;
                if (x == 2) return 0x06;
                return null;
            }
            default: return null;
        }
    }

    /// <summary>
    /// Turning this on adds a low-level keyboard hook on top of the RegisterHotKey registrations,
    /// which stay in place either way.
    /// </summary>
    public void SetHighestPriority(bool enabled)
    {
        HighestPriority = enabled;
        SetDesiredKeyboard(enabled);
    }

    // ---- hook-thread lifecycle ---------------------------------------------

    private void SetDesiredKeyboard(bool want)
    {
        // The flag is stored before the thread starts, so the thread's first Reconcile already
        // sees it even if the wake below finds no thread id yet.
        lock (_hookLock) _desiredKeyboard = want;
        if (want) EnsureHookThread();
        WakeHookThread();
    }

    private void SetDesiredMouse(bool want)
    {
        lock (_hookLock) _desiredMouse = want;
        if (want) EnsureHookThread();
        WakeHookThread();
    }

    /// <summary>
    /// Starts at most one hook thread. The thread is not stopped when both flags go false; only
    /// Dispose or a failing GetMessage ends it.
    /// </summary>
    private void EnsureHookThread()
    {
        lock (_hookLock)
        {
            if (_hookThread != null) return;
            _hookThreadStop = false;
            _hookThreadReady.Reset();
            _hookThread = new Thread(HookThreadProc) { Name = "PELSATO-InputHooks", IsBackground = true };
            _hookThread.Start();
        }
        // Waits outside the lock, for up to 2 s, for the thread to publish its id, so the
        // WakeHookThread that follows has a target.
        _hookThreadReady.Wait(2000);
    }

    private void WakeHookThread()
    {
        // A zero id means no thread is ready yet. The post is skipped, and the thread's own
        // startup Reconcile picks up the change.
        uint tid = _hookThreadId;
        if (tid != 0) NativeMethods.PostThreadMessage(tid, WmAppReconcile, IntPtr.Zero, IntPtr.Zero);
    }

    private void HookThreadProc()
    {
        // PeekMessage forces this thread's message queue into existence before the id is
        // published, because PostThreadMessage to a thread without a queue fails.
        NativeMethods.PeekMessage(out _, IntPtr.Zero, 0, 0, 0);
        _hookThreadId = NativeMethods.GetCurrentThreadId();
        _hookThreadReady.Set();
        Reconcile();
        while (!_hookThreadStop)
        {
            // GetMessage returns 0 for the WM_QUIT that Dispose posts and -1 on error, and both
            // end the loop. The stop flag alone can't wake a blocked GetMessage.
            int r = NativeMethods.GetMessage(out NativeMethods.MSG m, IntPtr.Zero, 0, 0);
            if (r <= 0) break;
            if (m.message == WmAppReconcile) Reconcile();
        }
        // Clearing both wishes and reconciling once more unhooks everything on this thread before
        // it exits.
        lock (_hookLock) { _desiredKeyboard = false; _desiredMouse = false; }
        Reconcile();
        _hookThreadId = 0;
    }

    /// <summary>
    /// Runs only on the hook thread, so the hook handles and swallowed sets are never touched
    /// concurrently. Low-level hook callbacks are also delivered on this thread, through its
    /// GetMessage loop.
    /// </summary>
    private void Reconcile()
    {
        bool wantK, wantM;
        lock (_hookLock) { wantK = _desiredKeyboard; wantM = _desiredMouse; }

        if (wantK && _llHook == IntPtr.Zero) InstallKeyboardHookCore();
        else if (!wantK && _llHook != IntPtr.Zero) RemoveKeyboardHookCore();

        if (wantM && _mouseHook == IntPtr.Zero) InstallMouseHookCore();
        else if (!wantM && _mouseHook != IntPtr.Zero) RemoveMouseHookCore();
    }

    private void InstallKeyboardHookCore()
    {
        _llProc = LowLevelKeyboardProc;
        var hMod = NativeMethods.GetModuleHandle(null);
        _llHook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL, _llProc, hMod, 0);
        // On failure the delegate is dropped, and keyboard bindings keep working through
        // RegisterHotKey alone.
        if (_llHook == IntPtr.Zero)
        {
            _llProc = null;
            _log.Warn($"Highest-priority keyboard hook install failed (Win32 {Marshal.GetLastWin32Error()}); RegisterHotKey still active.");
        }
        else
        {
            _log.Info("Hotkeys: highest-priority low-level keyboard hook installed (dedicated thread).");
        }
    }

    private void RemoveKeyboardHookCore()
    {
        try { NativeMethods.UnhookWindowsHookEx(_llHook); } catch { }
        _llHook = IntPtr.Zero;
        _llProc = null;
        // Without this, stale entries would swallow an unrelated key-up after the hook is
        // reinstalled.
        _swallowed.Clear();
        _log.Info("Hotkeys: highest-priority keyboard hook removed.");
    }

    private void InstallMouseHookCore()
    {
        _mouseProc = LowLevelMouseProc;
        var hMod = NativeMethods.GetModuleHandle(null);
        _mouseHook = NativeMethods.SetWindowsHookEx(NativeMethods.WH_MOUSE_LL, _mouseProc, hMod, 0);
        if (_mouseHook == IntPtr.Zero)
        {
            _mouseProc = null;
            _log.Warn($"Mouse-button hotkey hook install failed (Win32 {Marshal.GetLastWin32Error()}); mouse hotkeys inactive.");
        }
        else
        {
            _log.Info("Hotkeys: low-level mouse hook installed (dedicated thread).");
        }
    }

    private void RemoveMouseHookCore()
    {
        try { NativeMethods.UnhookWindowsHookEx(_mouseHook); } catch { }
        _mouseHook = IntPtr.Zero;
        _mouseProc = null;
        _swallowedMouse.Clear();
        _log.Info("Hotkeys: low-level mouse hook removed.");
    }

    /// <summary>
    /// Runs on the hook thread for every key event system-wide. Modifier keys are let through, so
    /// pressing Ctrl on its own is never eaten.
    /// </summary>
    private IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode == 0 /*HC_ACTION*/)
        {
            int msg = wParam.ToInt32();
            if (msg == NativeMethods.WM_KEYDOWN || msg == NativeMethods.WM_SYSKEYDOWN)
            {
                var kb = Marshal.ReadInt32(lParam);   // leading DWORD vkCode of KBDLLHOOKSTRUCT
                uint vk = (uint)kb;
                if (!IsModifierVk(vk))
                {
                    uint mods = CurrentModifiers();
                    string? act = MatchAction(mods, vk);
                    if (act is not null)
                    {
                        // Auto-repeat key-downs of a held combo keep being swallowed but fire the
                        // action only once, because the vk stays in the set until its key-up
                        // arrives.
                        if (_swallowed.Add(vk)) FireAsync(act);
                        return (IntPtr)1;                                   // swallow
                    }
                }
            }
            else if (msg == NativeMethods.WM_KEYUP || msg == NativeMethods.WM_SYSKEYUP)
            {
                var kb = Marshal.ReadInt32(lParam);
                uint vk = (uint)kb;
                if (_swallowed.Remove(vk)) return (IntPtr)1;                // swallow the matching key-up
            }
        }
        return CallNextHookEx(_llHook, nCode, wParam, lParam);
    }

    /// <summary>Invoke onPressed on the UI thread without blocking the DLL-timeout-bound hook.</summary>
    private void FireAsync(string action) =>
        _dispatcher.BeginInvoke(new Action(() =>
        {
            try { _onPressed(action); }
            catch (Exception ex) { _log.Error("Hotkey handler '" + action + "' threw.", ex); }
        }));

    /// <summary>Map the currently-held modifiers + vk to an action from the parsed snapshot (no WPF KeyInterop — safe off-UI).</summary>
    private string? MatchAction(uint mods, uint vk)
    {
        // The first match in Bindings order wins. The foreach reads the volatile field once, so a
        // concurrent rebuild can't mix two arrays.
        foreach (var (a, m, v) in _parsedSnapshot)
            if (v == vk && m == mods) return a;
        return null;
    }

    /// <summary>
    /// These bits must equal the NativeMethods MOD_* values that TryParse produces, because
    /// MatchAction compares them with ==. Extra held modifiers therefore block a match: holding
    /// Ctrl+Shift never fires a Ctrl-only binding.
    /// </summary>
    private static uint CurrentModifiers()
    {
        uint m = 0;
        if (IsDown(0x11)) m |= 0x0002;   // VK_CONTROL
        if (IsDown(0x10)) m |= 0x0004;   // VK_SHIFT
        if (IsDown(0x12)) m |= 0x0001;   // VK_MENU
        if (IsDown(0x5B) || IsDown(0x5C)) m |= 0x0008;  // VK_LWIN / VK_RWIN
        return m;
    }

    /// <summary>
    /// The high bit of GetAsyncKeyState means the key is physically down right now, whatever any
    /// thread's message queue holds.
    /// </summary>
    private static bool IsDown(int vk) => (NativeMethods.GetAsyncKeyState(vk) & 0x8000) != 0;

    private static bool IsModifierVk(uint vk)
        => vk is (0x10 /*SHIFT*/ or 0x11 /*CTRL*/ or 0x12 /*ALT*/
              or 0x5B /*LWIN*/ or 0x5C /*RWIN*/
              or 0xA0 or 0xA1 or 0xA2 or 0xA3 or 0xA4 or 0xA5); // L/R shift/ctrl/alt

    /// <summary>
    /// Returns the first other action whose text parses to the same modifiers and key, or null when
    /// keyText doesn't parse or nothing collides. Texts are compared after parsing, so "ctrl+a" and
    /// "Control + A" collide.
    /// </summary>
    public string? FindConflict(string action, string keyText)
    {
        if (!TryParse(keyText, out var mods, out var vk, out _)) return null;
        foreach (var b in Bindings)
        {
            if (b.Action == action) continue;
            if (TryParse(b.KeyText, out var m2, out var v2, out _) && m2 == mods && v2 == vk)
                return b.Action;
        }
        return null;
    }

    /// <summary>
    /// Checks run in order: blank text, parse failure, mouse button, missing window, then
    /// RegisterHotKey. Mouse bindings report success without any OS registration, because the mouse
    /// hook handles them.
    /// </summary>
    private HotkeyBinding TryRegister(string action, string keyText)
    {
        if (string.IsNullOrWhiteSpace(keyText))
            return new HotkeyBinding(action, keyText, false, ErrEmpty);

        if (!TryParse(keyText, out var mods, out var vk, out var err))
        {
            _log.Warn($"Hotkey parse failed for {action} ('{keyText}'): {err}");
            return new HotkeyBinding(action, keyText, false, ErrInvalid);
        }

        if (IsMouseVk(vk))
        {
            _log.Info("Hotkey registered (mouse): " + action + " = " + keyText);
            return new HotkeyBinding(action, keyText, true, null);
        }

        // Without the message window (Rebind after it failed) there is nothing to register to.
        if (_source is null) return new HotkeyBinding(action, keyText, false, ErrFailed);

        int id = _nextId++;
        // MOD_NOREPEAT is added to the parsed modifiers so that holding the combo doesn't resend
        // WM_HOTKEY.
        if (NativeMethods.RegisterHotKey(_source.Handle, id, mods | NativeMethods.MOD_NOREPEAT, vk))
        {
            _idToAction[id] = action;
            _actionToId[action] = id;
            _log.Info("Hotkey registered: " + action + " = " + keyText);
            return new HotkeyBinding(action, keyText, true, null);
        }

        // Only the already-registered error maps to ErrInUse; any other Win32 code is reported as
        // ErrFailed.
        int e = Marshal.GetLastWin32Error();
        _log.Warn($"Hotkey registration failed for {action} ('{keyText}'): RegisterHotKey failed (Win32 {e}); combo may be in use.");
        return new HotkeyBinding(action, keyText, false, e == NativeMethods.ERROR_HOTKEY_ALREADY_REGISTERED ? ErrInUse : ErrFailed);
    }

    /// <summary>
    /// Runs on the UI thread that owns the window, so onPressed is called directly here, unlike on
    /// the hook path. Unknown ids are left unhandled.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == NativeMethods.WM_HOTKEY)
        {
            int id = wParam.ToInt32();
            if (_idToAction.TryGetValue(id, out var action))
            {
                handled = true;
                try { _onPressed(action); }
                catch (Exception ex) { _log.Error("Hotkey handler '" + action + "' threw.", ex); }
            }
        }
        return IntPtr.Zero;
    }

    /// Parse "Ctrl+Alt+F1" into modifiers + virtual-key.
    public static bool TryParse(string? text, out uint mods, out uint vk, out string error)
    {
        mods = 0; vk = 0; error = "";
        // Empty pieces are dropped, so "Ctrl++F1" and "Ctrl + F1" parse alike. Every non-modifier
        // piece overwrites key, so in "Ctrl+A+B" only B counts.
        var parts = text!.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string? key = null;

        foreach (var part in parts)
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl": case "control": mods |= NativeMethods.MOD_CONTROL; break;
                case "shift": mods |= NativeMethods.MOD_SHIFT; break;
                case "alt": mods |= NativeMethods.MOD_ALT; break;
                case "win": case "windows": mods |= NativeMethods.MOD_WIN; break;
                default: key = part; break;
            }
        }

        if (key is null) { error = "no key specified"; return false; }

        switch (key.ToLowerInvariant())
        {
            // Mouse names are checked before the modifier rule, so "middle" on its own is valid,
            // while a keyboard key needs at least one modifier.
            case "lbutton": case "rbutton": case "left": case "right":
                error = "left/right click cannot be used as a hotkey"; return false;
            case "mbutton": case "middle": vk = 0x04; return true; 
            case "back": case "xbutton1": vk = 0x05; return true; 
            case "forward": case "xbutton2": vk = 0x06; return true;
        }

        if (mods == 0) { error = "at least one modifier required"; return false; }

        // Example: "Ctrl+Alt+F1" gives mods Control|Alt and key "F1", which parses
        // case-insensitively to Key.F1 and converts through KeyInterop to its Win32 vk.
        if (!Enum.TryParse(key, true, out Key k)) { error = $"unknown key '{key}'"; return false; }
        var virt = KeyInterop.VirtualKeyFromKey(k);
        if (virt == 0) { error = $"unmappable key '{key}'"; return false; }
        vk = (uint)virt;
        return true;
    }

    /// <summary>
    /// The hook thread is stopped before the window is torn down. Posting WM_QUIT is what actually
    /// unblocks GetMessage, and the join waits up to 2 s for the thread to unhook and exit.
    /// </summary>
    public void Dispose()
    {
        Thread? ht;
        lock (_hookLock)
        {
            _hookThreadStop = true;
            ht = _hookThread;
            _hookThread = null;
        }

        if (ht != null)
        {
            uint tid = _hookThreadId;
            if (tid != 0) NativeMethods.PostThreadMessage(tid, NativeMethods.WM_QUIT, IntPtr.Zero, IntPtr.Zero);
            try { ht.Join(2000); } catch { }
        }
        try { _hookThreadReady.Dispose(); } catch { }

        if (_source is null) return;
        try
        {
            // Only keyboard combos have ids; mouse bindings were never registered with the OS.
            foreach (var id in _idToAction.Keys)
                NativeMethods.UnregisterHotKey(_source.Handle, id);
            _source.RemoveHook(WndProc);
            _source.Dispose();
        }
        catch (Exception ex) { _log.Warn("Hotkey dispose failed: " + ex.Message); }
        finally { _source = null; }
    }
}
