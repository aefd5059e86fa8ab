/*
 * Finds a process's main visible window and reports its screen rectangle and state as
 * GameWindowInfo. ForPid passes the process id to FindAppWindow, which enumerates top-level
 * windows, filters out hidden, owned, tool-window and transient-class windows, and keeps the one
 * with the largest area. It then hands that handle to ForWindow to read the rectangle and the
 * minimized and visible flags. The class-name set is the only state shared between calls.
 */
using System.Text;
using PelsaTo.App.Helpers;
using PelsaTo.App.Models;

namespace PelsaTo.App.Services;

public sealed class WindowTrackingService
{
    /// <summary>
    /// Window class names that are skipped as candidates, compared ignoring case.
    /// </summary>
    private static readonly HashSet<string> TransientClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "#32768",            // popup menu / dropdown / context menu
        "tooltips_class32",  // tooltip
        "DV2ControlHost",    // context-menu host (Chromium / Edge)
        "Auto-Suggest Dropdown",
        "SysShadow",         // window drop-shadow surface
    };

    /// <summary>
    /// このプロセスの「アプリ本体の主ウィンドウ」を見つけて矩形を返す。見つからなければ矩形ゼロ（非表示扱い）。
    /// </summary>
    public GameWindowInfo? ForPid(int pid)
    {
        // A pid of zero or less returns null without enumerating windows.
        if (pid <= 0) return null;
        // Any exception during lookup also returns null.
        try
        {
            nint hwnd = FindAppWindow(pid);
            // When no window qualifies, a zero-handle, zero-size result marked minimized and not
            // visible is returned instead of null.
            if (hwnd == nint.Zero) return new GameWindowInfo(nint.Zero, pid, 0, 0, 0, 0, true, false);
            return ForWindow(hwnd, pid);
        }
        catch { return null; }
    }

    /// <summary>
    /// このプロセスのアプリ本体の主ウィンドウを 1 つ選ぶ。
    /// 絞り込み: 表示中である／所有者(owned)を持たない／ツールウィンドウでない／右クリックメニュー・
    ///           コンテキストメニュー・ポップアップ・ツールチップ類でない／サイズがあるもの。
    ///           候補のうち面積が最大のものを選ぶ。
    /// </summary>
    private static nint FindAppWindow(int pid)
    {
        // Starting bestArea at -1 means the first candidate with positive area always replaces it.
        nint best = nint.Zero;
        long bestArea = -1;
        // One buffer is reused and cleared for every window. Its capacity of 64 limits how much of
        // a class name is read.
        var cls = new StringBuilder(64);

        // The callback returns true in every branch, so enumeration always visits all top-level
        // windows. The lParam is unused.
        NativeMethods.EnumWindows((h, _) =>
        {
            // The owning process id is compared by casting it to int.
            NativeMethods.GetWindowThreadProcessId(h, out uint owner);
            if ((int)owner != pid) return true;

            // 非表示のウィンドウはアプリの「今見えている本体」ではない(非表示の一時ウィンドウへの誤アタッチ防止)。
            if (!NativeMethods.IsWindowVisible(h)) return true;
            // 所有者を持つウィンドウ（メニュー/ポップアップ等）はアプリ本体ではない。
            if (NativeMethods.GetWindow(h, NativeMethods.GW_OWNER) != nint.Zero) return true;
            // ツールウィンドウは除外。
            if ((NativeMethods.GetWindowLong(h, NativeMethods.GWL_EXSTYLE) & NativeMethods.WS_EX_TOOLWINDOW) != 0) return true;
            // 一時ポップアップ系のウィンドウクラスは除外（右クリックメニューは所有者なし WS_POPUP の #32768 で来る）。
            cls.Clear();
            // A return of 0 means the class name could not be read, and the window then stays a
            // candidate.
            if (NativeMethods.GetClassName(h, cls, cls.Capacity) > 0 && TransientClasses.Contains(cls.ToString()))
                return true;
            // A window whose rectangle cannot be read is skipped.
            if (!NativeMethods.GetWindowRect(h, out var r)) return true;
            // Negative widths or heights clamp to 0, and the product is taken as a long. For
            // example, 1920 by 1080 gives 2,073,600.
            long area = (long)Math.Max(0, r.Right - r.Left) * Math.Max(0, r.Bottom - r.Top);
            if (area <= 0) return true;

            // Strict greater-than keeps the earliest enumerated window when two have equal area.
            if (area > bestArea) { bestArea = area; best = h; }
            return true;
        }, nint.Zero);

        // Returns zero when no window passed the filters.
        return best;
    }

    /// <summary>指定ウィンドウの矩形・状態を GameWindowInfo にして返す。</summary>
    public GameWindowInfo? ForWindow(nint hwnd, int pid)
    {
        // A zero handle returns null.
        if (hwnd == nint.Zero) return null;
        bool minimized = NativeMethods.IsIconic(hwnd);
        bool visible = NativeMethods.IsWindowVisible(hwnd);
        // If the rectangle cannot be read, the size is reported as zero but the real minimized and
        // visible flags are kept.
        if (!NativeMethods.GetWindowRect(hwnd, out var rect))
            return new GameWindowInfo(hwnd, pid, 0, 0, 0, 0, minimized, visible);

        // Width and height come from subtracting edges. For example, Left 100 and Right 1380 give
        // a width of 1280.
        return new GameWindowInfo(
            hwnd, pid,
            rect.Left, rect.Top,
            rect.Right - rect.Left, rect.Bottom - rect.Top,
            minimized, visible);
    }
}
