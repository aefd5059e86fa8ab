using System.Linq;
using System.Management;
using Microsoft.Win32;
using PelsaTo.App.Models;

namespace PelsaTo.App.Services;

// Snapshot of the host machine. .NET 8 has no API for phys mem capacity / GPU
// VRAM / board product / storage model, so this queries WMI (System.Management)
// directly. Every probe is best-effort: a failure degrades to "N/A" for that
// field instead of costing the whole snapshot, and nothing here ever throws to
// the caller.
public sealed class SystemInfoService
{
    readonly LoggingService _log;
    public SystemInfoService(LoggingService log) => _log = log;

    public SystemInfo Collect()
    {
        // GetMemory returns a pair, so the fallback is a pair too.
        var (ram, mem) = Safe(GetMemory, ("N/A", new List<string>()), nameof(GetMemory));
        return new SystemInfo
        {
            Os = Safe(GetOs, nameof(GetOs)),
            Cpu = Safe(GetCpu, nameof(GetCpu)),
            CpuClock = Safe(GetCpuClock, nameof(GetCpuClock)),
            Gpus = Safe(GetGpus, new List<string>(), nameof(GetGpus)),
            RamTotal = ram,
            MemoryModules = mem,
            Motherboard = Safe(GetMotherboard, nameof(GetMotherboard)),
            Storage = Safe(GetStorage, new List<string>(), nameof(GetStorage)),
            Display = Safe(GetDisplay, nameof(GetDisplay)),
            DotNetRuntime = Safe(GetDotNet, nameof(GetDotNet)),
        };
    }

    string Safe(Func<string> fn, string name)
    {
        // Empty or whitespace results become "N/A".
        try { var v = fn(); return string.IsNullOrWhiteSpace(v) ? "N/A" : v.Trim(); }
        catch (Exception ex) { _log.Warn("SystemInfo." + name + " failed: " + ex.Message); return "N/A"; }
    }

    // Same, but for members that don't return a string.
    T Safe<T>(Func<T> fn, T fallback, string name)
    {
        try { return fn(); }
        catch (Exception ex) { _log.Warn("SystemInfo." + name + " failed: " + ex.Message); return fallback; }
    }

    static string? QueryFirst(string query, string property)
    {
        using var s = new ManagementObjectSearcher(query);
        foreach (ManagementObject o in s.Get())
        {
            var v = o[property]?.ToString();
            // Takes the first instance with a non-empty value, e.g. the first processor or
            // adapter.
            if (!string.IsNullOrWhiteSpace(v)) return v;
        }
        return null;
    }

    static string GetOs()
    {
        var caption = QueryFirst("SELECT Caption FROM Win32_OperatingSystem", "Caption") ?? "";
        var arch = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
        // With an empty caption the result is just "64-bit" or "32-bit".
        return (caption + " " + arch).Trim();
    }

    static string GetCpu() => QueryFirst("SELECT Name FROM Win32_Processor", "Name") ?? "N/A";

    static string GetCpuClock()
    {
        using var s = new ManagementObjectSearcher(
            "SELECT MaxClockSpeed, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor");
        foreach (ManagementObject o in s.Get())
        {
            var parts = new List<string>();
            if (uint.TryParse(o["MaxClockSpeed"]?.ToString(), out uint mhz) && mhz > 0)
                parts.Add($"{mhz / 1000.0:0.00} GHz");
            var cores = o["NumberOfCores"]?.ToString();
            var threads = o["NumberOfLogicalProcessors"]?.ToString();
            if (!string.IsNullOrWhiteSpace(cores) && !string.IsNullOrWhiteSpace(threads))
                parts.Add(cores + " cores / " + threads + " threads");
            // Returns the first processor that yields anything; later processors are not reported.
            if (parts.Count > 0) return string.Join("  ", parts);
        }
        return "N/A";
    }

    static List<string> GetGpus()
    {
        var list = new List<string>();
        using var s = new ManagementObjectSearcher("SELECT Name, AdapterRAM FROM Win32_VideoController");
        foreach (ManagementObject o in s.Get())
        {
            var name = o["Name"]?.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(name)) continue;
            // Win32_VideoController.AdapterRAM is a 32-bit uint and caps at 4 GB; the
            // registry DisplayAdapter key has HardwareInformation.qwMemorySize (a QWORD)
            // with the real VRAM, so the fetch prefers that and only falls back to
            // AdapterRAM if no registry match.
            long vramBytes = GpuVramBytes(name);
            // AdapterRAM is used only when the registry lookup found nothing.
            if (vramBytes <= 0 && long.TryParse(o["AdapterRAM"]?.ToString(), out long ram) && ram > 0)
                vramBytes = ram;
            string row = name + "  (VRAM " + (vramBytes > 0 ? FormatBytesGb(vramBytes) : "N/A") + ")";
            // Identical rows collapse, so two cards of the same model and VRAM show once.
            if (!list.Contains(row)) list.Add(row);
        }
        return list;
    }

    // The display adapter class key (HKLM\SYSTEM\CurrentControlSet\Control\Class\{4d36e968-…}\####)
    // carries a QWORD `HardwareInformation.qwMemorySize` with the true VRAM size. It is
    // matched to the WMI row on DriverDesc == the WMI Name; returns 0 when nothing matches.
    static long GpuVramBytes(string gpuName)
    {
        const string classKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(classKey);
            if (root is null) return 0;
            foreach (var sub in root.GetSubKeyNames())
            {
                // only "0000".."9999"-style adapter subkeys, skip "Properties" etc.
                if (sub.Length != 4 || !int.TryParse(sub, out _)) continue;
                using var adapter = root.OpenSubKey(sub);
                var desc = adapter?.GetValue("DriverDesc")?.ToString();
                // Names are compared after trimming and ignoring case.
                if (string.IsNullOrWhiteSpace(desc) || !string.Equals(desc.Trim(), gpuName, StringComparison.OrdinalIgnoreCase))
                    continue;
                var q = adapter?.GetValue("HardwareInformation.qwMemorySize");
                // A registry QWORD comes back as a long.
                if (q is long qwMemorySize && qwMemorySize > 0) return qwMemorySize;
                // some drivers store it in another value type instead of a QWORD
                if (q is not null && long.TryParse(q.ToString(), out long strMem) && strMem > 0)
                    return strMem;
            }
        }
        catch { }
        return 0;
    }

    static (string ram, List<string> modules) GetMemory()
    {
        ulong total = 0;
        var modules = new List<string>();
        var memTypes = new List<string>();
        using var s = new ManagementObjectSearcher(
            "SELECT Capacity, Manufacturer, PartNumber, ConfiguredClockSpeed, Speed, SMBIOSMemoryType FROM Win32_PhysicalMemory");
        foreach (ManagementObject o in s.Get())
        {
            // A failed parse leaves cap at 0. The module is then listed as "?" and adds nothing to
            // the total.
            ulong.TryParse(o["Capacity"]?.ToString(), out ulong cap);
            if (cap > 0) total += cap;
            string speed = "";
            if (uint.TryParse(o["ConfiguredClockSpeed"]?.ToString(), out uint cfg) && cfg > 0)
                speed = cfg + " MHz";
            else if (uint.TryParse(o["Speed"]?.ToString(), out uint spd) && spd > 0)
                speed = spd + " MHz";
            var type = DdrType(o["SMBIOSMemoryType"]?.ToString());
            if (!string.IsNullOrEmpty(type) && !memTypes.Contains(type)) memTypes.Add(type);
            var mfr = o["Manufacturer"]?.ToString()?.Trim();
            var part = o["PartNumber"]?.ToString()?.Trim();
            var line = new List<string> { cap > 0 ? FormatBytesGb(cap) : "?" };
            if (!string.IsNullOrEmpty(speed)) line.Add(speed);
            if (!string.IsNullOrEmpty(type)) line.Add(type);
            if (!string.IsNullOrWhiteSpace(mfr) && !mfr.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
                && mfr.Trim('0').Length > 0) line.Add(mfr);
            if (!string.IsNullOrWhiteSpace(part)) line.Add(part);
            modules.Add(string.Join("  ", line));
        }
        if (total == 0) return ("N/A", modules);
        string ram = FormatBytesGb(total);
        // The type is shown only when every module reports the same one.
        if (memTypes.Count == 1) ram += " (" + memTypes[0] + ")";
        // For example "32 GB (DDR4) / 2 modules".
        if (modules.Count > 0) ram += $" / {modules.Count} module{(modules.Count > 1 ? "s" : "")}";
        return (ram, modules);
    }

    /// <summary>
    /// SMBIOS memory type codes. Unlisted codes give no type.
    /// </summary>
    static string DdrType(string? smbios) => smbios switch
    {
        "18" => "DDR",
        "19" => "DDR2",
        "24" => "DDR3",
        "26" => "DDR4",
        "34" => "DDR5",
        _ => "",
    };

    static string GetMotherboard()
    {
        var maker = QueryFirst("SELECT Manufacturer FROM Win32_BaseBoard", "Manufacturer") ?? "";
        var product = QueryFirst("SELECT Product FROM Win32_BaseBoard", "Product") ?? "";
        var line = (maker + " " + product).Trim();
        return string.IsNullOrWhiteSpace(line) ? "N/A" : line;
    }

    static List<string> GetStorage()
    {
        var list = new List<string>();
        using var s = new ManagementObjectSearcher("SELECT Model, Size FROM Win32_DiskDrive");
        foreach (ManagementObject o in s.Get())
        {
            var model = o["Model"]?.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(model)) continue;
            if (ulong.TryParse(o["Size"]?.ToString(), out ulong size) && size > 0)
            {
                // Decimal units here, unlike FormatBytesGb. 1000204886016 bytes is about 1000.2
                // GB, shown as "1 TB"; 512110190592 shows as "512 GB".
                double gb = size / 1000.0 / 1000.0 / 1000.0;
                var sizeText = gb >= 1000 ? $"{Math.Round(gb / 1000.0, 1)} TB" : $"{Math.Round(gb)} GB";
                list.Add(model + "  " + sizeText);
            }
            else list.Add(model);
        }
        return list;
    }

    // Primary screen only: WIDTH x HEIGHT, refresh rate, and an "(N monitors)"
    // suffix when more than one screen is attached. WMI's CurrentRefreshRate can
    // report 0 — it's omitted in that case (and when WMI fails) rather than shown
    // as "0Hz".
    static string GetDisplay()
    {
        var screens = System.Windows.Forms.Screen.AllScreens;
        if (screens.Length == 0) return "N/A";
        int? refreshHz = null;
        try
        {
            // The refresh rate comes from the first adapter reporting one, which may not be the
            // one driving the primary screen.
            var hz = QueryFirst("SELECT CurrentRefreshRate FROM Win32_VideoController", "CurrentRefreshRate");
            if (int.TryParse(hz, out int n) && n > 0) refreshHz = n;
        }
        catch { }
        // PrimaryScreen can be null, in which case the first screen is used.
        var primary = System.Windows.Forms.Screen.PrimaryScreen ?? screens[0];
        var b = primary.Bounds;
        var hzText = refreshHz.HasValue ? $" / {refreshHz}Hz" : "";
        var monitors = screens.Length > 1 ? $" ({screens.Length} monitors)" : "";
        return $"{b.Width}x{b.Height}{hzText}{monitors}";
    }

    // Whole GB when within 0.05 of an integer, otherwise one decimal (e.g. 15.8);
    // below 1 GB, whole MB (e.g. 512 MB).
    static string FormatBytesGb(double bytes)
    {
        // Binary units: 17179869184 bytes is 16 GB, and 17000000000 bytes is about 15.83, shown as
        // "15.8 GB".
        double gb = bytes / 1024.0 / 1024.0 / 1024.0;
        if (gb >= 1.0)
        {
            // 15.97 is within 0.05 of 16 and is shown as "16".
            var v = Math.Abs(gb - Math.Round(gb)) < 0.05 ? Math.Round(gb).ToString("0") : gb.ToString("0.0");
            return v + " GB";
        }
        // 536870912 bytes gives "512 MB".
        double mb = Math.Round(bytes / 1024.0 / 1024.0);
        return mb.ToString("0") + " MB";
    }

    static string GetDotNet() => System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription ?? "";
}
