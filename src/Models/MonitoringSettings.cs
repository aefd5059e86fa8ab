/*
 * Chooses which hardware metrics the monitor shows, how often they refresh, and the units and
 * formats they are shown in.
 */
namespace PelsaTo.App.Models;

public sealed class MonitoringSettings
{
    public bool GpuUsage { get; set; } = true;
    public bool GpuTemperature { get; set; } = true;
    public bool VramUsage { get; set; } = true;
    public bool CpuUsage { get; set; } = true;
    public bool CpuTemperature { get; set; } = true;
    public bool RamUsage { get; set; } = true;
    public bool NetworkUsage { get; set; } = true;
    public bool ShowClock { get; set; }
    /// <summary>
    /// A .NET custom time format. "HH" gives a 24-hour clock, so 3:05:09 pm shows as 15:05:09.
    /// </summary>
    public string ClockFormat { get; set; } = "HH:mm:ss";
    /// <summary>
    /// Defaults to 1000 ms.
    /// </summary>
    public int UpdateIntervalMs { get; set; } = 1000;
    public string RamDisplayMode { get; set; } = "UsedTotal";
    public string NetworkUnit { get; set; } = "Mbps";

    public string TemperatureUnit { get; set; } = "C";
    /// <summary>
    /// Defaults to an empty string.
    /// </summary>
    public string NetworkAdapter { get; set; } = "";
}
