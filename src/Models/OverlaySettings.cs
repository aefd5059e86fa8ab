/*
 * Overlay appearance and placement. The three offset methods share the AppPositions list, match
 * exe names case-insensitively, and fall back to OffsetX and OffsetY when there is no usable exe
 * name.
 */
using System;
using System.Collections.Generic;

namespace PelsaTo.App.Models;

public sealed class OverlaySettings
{
    public bool Enabled { get; set; } = true;
    public bool ClickThrough { get; set; } = true;
    public bool EditMode { get; set; }
    public double Opacity { get; set; } = 0.85;
    public double FontSize { get; set; } = 16;
    public string Font { get; set; } = "Default";
    public string TextColor { get; set; } = "#F0FAFF";
    public string Layout { get; set; } = "Vertical";
    public OverlayPosition Position { get; set; } = new();
    public bool ShowBackground { get; set; } = true;
    public double BackgroundOpacity { get; set; } = 0.69;
    public string DisplayMode { get; set; } = "AlwaysShow";
    /// <summary>dynamic-auto anchor。ManualPosition 以外は、検出したゲームウィンドウの矩形を各コーナーの位置規則へ当てて表示位置を算出する(DisplayMode=DynamicFollowWindow のとき有効)。</summary>
    public string AnchorMode { get; set; } = "ManualPosition";
    /// <summary>
    /// Defaults to "InsideDetectedGameWindowOnly".
    /// </summary>
    public string DisplayRule { get; set; } = "InsideDetectedGameWindowOnly";
    public string PositionPreset { get; set; } = "TopLeft";

    // ---- 表示位置 微調整（自動配置の上に足す補正。プリセットとして保存するより小さいクランプ運用）----
    public double OffsetX { get; set; } = 20;
    /// <summary>
    /// OffsetX and OffsetY both default to 20 and act as the fallback for any exe without an entry.
    /// </summary>
    public double OffsetY { get; set; } = 20;

    /// <summary>アプリ(exe)ごとの表示位置。起動したアプリの exe が一致すれば、その値を適用する。</summary>
    public List<OverlayAppPosition> AppPositions { get; set; } = new();

    /// <summary>exe に対応する表示位置。登録が無ければ既定の表示位置を返す。</summary>
    public (double X, double Y) OffsetForExe(string? exe)
    {
        // A null or blank exe skips the lookup. Otherwise the first entry that matches ignoring
        // case wins, so "Game.EXE" finds an entry stored as "game.exe".
        if (!string.IsNullOrWhiteSpace(exe))
            foreach (var p in AppPositions)
                if (string.Equals(p.Exe, exe, StringComparison.OrdinalIgnoreCase))
                    return (p.OffsetX, p.OffsetY);
        // Reached when the exe is blank or has no entry.
        return (OffsetX, OffsetY);
    }

    /// <summary>exe に対応する表示位置を保存(登録が無ければ追加)。exe 不明なら既定を更新。</summary>
    public void SetOffsetForExe(string? exe, double x, double y)
    {
        // A blank exe overwrites the shared default offsets instead of adding an entry.
        if (string.IsNullOrWhiteSpace(exe)) { OffsetX = x; OffsetY = y; return; }
        // Only the first matching entry is updated in place, and the method stops there.
        foreach (var p in AppPositions)
            if (string.Equals(p.Exe, exe, StringComparison.OrdinalIgnoreCase)) { p.OffsetX = x; p.OffsetY = y; return; }
        // Appends a new entry only when no existing entry matched.
        AppPositions.Add(new OverlayAppPosition { Exe = exe!, OffsetX = x, OffsetY = y });
    }

    /// <summary>exe に対応する表示位置の登録を削除(★トグル解除時)。</summary>
    public void ClearOffsetForExe(string? exe)
    {
        // A blank exe is ignored, so the default offsets are never cleared here.
        if (string.IsNullOrWhiteSpace(exe)) return;
        // Removes every entry that matches ignoring case, not just the first.
        AppPositions.RemoveAll(p => string.Equals(p.Exe, exe, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Seven items by default, starting with FPS.
    /// </summary>
    public List<string> ItemOrder { get; set; } = new() { "FPS", "CPU", "GPU", "VRAM", "RAM", "NET", "Clock" };
}

public sealed class OverlayAppPosition
{
    public string Exe { get; set; } = "";
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
}

public sealed class OverlayPosition
{
    /// <summary>
    /// Defaults to 30 and 30, separately from the 20 and 20 offsets.
    /// </summary>
    public double X { get; set; } = 30;
    public double Y { get; set; } = 30;
}
