using System;
using System.Collections.Generic;

namespace PelsaTo.App.Models;

/// <summary>
/// Mode ごとの executable 名一覧。
/// - AutoGameDetection 用: ExcludedExecutables / RegisteredExecutables
///   (自動検出を弾く ゲーム外 ブロックリストと、強制表示の 登録済み ゲーム)
/// - GameRunning 用: RegisteredExecutables を「自分が表示したいゲーム」として使う。
///   ExcludedExecutables は無視。登録済み＝表示対象の判定だけで動く。
/// </summary>
public sealed class GameDetectionSettings
{
    /// <summary>"AutoGameDetection" または "GameRunning"。</summary>
    public string Mode { get; set; } = "GameRunning";

    /// <summary>自動検出をブロックする executable。AutoGameDetection モード専用。</summary>
    public List<string> ExcludedExecutables { get; set; } = new();

    /// <summary>登録済みゲーム。両モードに共通。</summary>
    public List<string> RegisteredExecutables { get; set; } = new();

    /// <summary>exe ごとのメタ情報（パスと追加日時）。ソート用。</summary>
    public List<GameAppMeta> AppMeta { get; set; } = new();

    /// <summary>登録済み一覧のソート列: "Name" / "Added"。</summary>
    public string RegisteredSortMode { get; set; } = "Name";
    /// <summary>
    /// Each list keeps its own sort column and direction, and both lists start ascending by name.
    /// </summary>
    public bool RegisteredSortAscending { get; set; } = true;

    /// <summary>ゲーム外一覧のソート列。</summary>
    public string ExcludedSortMode { get; set; } = "Name";
    public bool ExcludedSortAscending { get; set; } = true;
}

/// <summary>exe 一件のメタ情報。Path は実行ファイル本体のフルパス（解決できなければ null）。</summary>
public sealed class GameAppMeta
{
    public string Exe { get; set; } = "";
    /// <summary>
    /// This stays null when the executable's full path cannot be resolved.
    /// </summary>
    public string? Path { get; set; }
    /// <summary>
    /// If never set, this holds the minimum DateTimeOffset, so it sorts before every real date
    /// under "Added".
    /// </summary>
    public DateTimeOffset AddedAt { get; set; }
}
