/*
 * General application preferences: UI language, sidebar order, elevation, startup and tray
 * behaviour, last window size, update-check state and theme.
 */
using System.Collections.Generic;

namespace PelsaTo.App.Models;

public sealed class BasicSettings
{
    public string Language { get; set; } = "ja";
    /// <summary>
    /// Starts empty when no order has been saved.
    /// </summary>
    public List<string> SidebarOrder { get; set; } = new();
    public bool AlwaysRunAsAdmin { get; set; } = true;
    public bool RunAtStartup { get; set; }
    public bool ResidentInTray { get; set; } = true;
    /// <summary>ウィンドウの最後のサイズ。</summary>
    public double WindowW { get; set; }
    /// <summary>
    /// WindowW and WindowH both default to 0 until a size has been stored.
    /// </summary>
    public double WindowH { get; set; }
    public bool Notifications { get; set; } = true;
    public string UiFont { get; set; } = "Default";
    public bool CheckForUpdates { get; set; } = true;
    /// <summary>最後に通知したバージョン。</summary>
    public string NotifiedUpdateVersion { get; set; } = "";
    /// <summary>
    /// Defaults to false, so a fresh settings object counts as a first run.
    /// </summary>
    public bool FirstRunCompleted { get; set; }
    public string Theme { get; set; } = "LimeNoir";
}
