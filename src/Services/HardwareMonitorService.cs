/*
 * Collects CPU, GPU and RAM readings through LibreHardwareMonitor, with RAM taken from the Windows
 * GlobalMemoryStatusEx call instead. Start opens the Computer once. Each Read fills RAM first.
 * Only if opening succeeded does Read refresh all hardware through the visitor, take CPU load and
 * temperature, and read the GPU that reports the largest total memory. Read and DumpSensors share
 * _gate, so their refresh-and-traverse passes never overlap. Dispose closes the Computer only when
 * Start opened it, and any field left null means no usable value was found.
 */
using LibreHardwareMonitor.Hardware;
using PelsaTo.App.Helpers;

namespace PelsaTo.App.Services;

/// <summary>
/// One snapshot per Read; every field starts null and stays null when no matching sensor or API
/// value exists, and sizes are in binary gigabytes.
/// </summary>
public sealed class HwReadings
{
    public double? CpuUsagePercent;
    public double? CpuTemperatureC;
    public double? RamUsedGb;
    public double? RamTotalGb;
    public double? RamUsagePercent;
    public double? GpuUsagePercent;
    public double? GpuTemperatureC;
    public double? VramUsedGb;
    public double? VramTotalGb;
}

public sealed class HardwareMonitorService : IDisposable
{
    private readonly LoggingService _log;
    private readonly Computer _computer;
    /// <summary>
    /// Set only after Open succeeds; Read and Dispose skip the library entirely while it is false.
    /// </summary>
    private bool _opened;
    private readonly UpdateVisitor _visitor = new UpdateVisitor();
    /// <summary>
    /// Serializes Accept and the sensor traversal between Read and DumpSensors; Start does not take
    /// it.
    /// </summary>
    private readonly object _gate = new object();

    public bool SensorsAvailable { get; private set; }

    public HardwareMonitorService(LoggingService log)
    {
        _log = log;
        // Only CPU, GPU and memory hardware are enumerated, which keeps each refresh pass limited
        // to what Read and DumpSensors use.
        _computer = new Computer
        {
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsMemoryEnabled = true,
            IsNetworkEnabled = false,
            IsStorageEnabled = false
        };
    }

    public void Start()
    {
        try
        {
            _computer.Open();
            _opened = true;
            SensorsAvailable = true;

            // Runs two update passes right after opening; errors here are swallowed so that
            // opening still counts as success.
            try { _computer.Accept(_visitor); _computer.Accept(_visitor); } catch { }
            _log.Info("HardwareMonitor opened (LibreHardwareMonitor).");
        }
        catch (Exception ex)
        {
            SensorsAvailable = false;
            _log.Error("HardwareMonitor failed to open; sensor values will be N/A.", ex);
        }
    }

    public HwReadings Read()
    {
        var r = new HwReadings();

        // Filled before the _opened check, so RAM figures appear even when sensors are
        // unavailable; memory hardware values from the library are never read.
        ReadRamFallback(r);

        if (!_opened) return r;

        // Any failure during refresh or parsing is logged as a warning, and r is returned with
        // whatever fields were already set.
        try
        {
            lock (_gate)
            {
                _computer.Accept(_visitor);
                var gpuHardwares = new List<IHardware>();
                foreach (var hw in _computer.Hardware)
                {
                    switch (hw.HardwareType)
                    {
                        case HardwareType.Cpu:
                            ReadCpu(hw, r);
                            break;
                        case HardwareType.GpuNvidia:
                        case HardwareType.GpuAmd:
                        case HardwareType.GpuIntel:
                            gpuHardwares.Add(hw);
                            break;
                    }
                }

                var primaryGpu = SelectPrimaryGpu(gpuHardwares);
                if (primaryGpu is not null)
                    ReadGpu(primaryGpu, r);
            }
        }
        catch (Exception ex)
        {
            _log.Warn("HardwareMonitor.Read failed: " + ex.Message);
        }

        return r;
    }

    private void ReadRamFallback(HwReadings r)
    {
        try
        {
            var status = new NativeMethods.MEMORYSTATUSEX();
            status.dwLength = (uint)System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.MEMORYSTATUSEX>();

            // When the call fails or reports zero total, all three RAM fields stay null.
            if (NativeMethods.GlobalMemoryStatusEx(ref status) && status.ullTotalPhys > 0)
            {
                // Bytes are divided by 1024 three times, e.g. 17179869184 total and 6442450944
                // available give 16.0 GB total and 10.0 GB used.
                var totalGb = status.ullTotalPhys / 1024.0 / 1024.0 / 1024.0;
                var availGb = status.ullAvailPhys / 1024.0 / 1024.0 / 1024.0;

                r.RamTotalGb = totalGb;
                r.RamUsedGb = totalGb - availGb;
                r.RamUsagePercent = status.dwMemoryLoad;
            }
        }
        catch (Exception ex)
        {
            _log.Warn("RAM read failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Only top-level CPU sensors are scanned; sub-hardware sensors are not read here.
    /// </summary>
    private static void ReadCpu(IHardware hw, HwReadings r)
    {
        foreach (var s in hw.Sensors)
        {
            if (s.Value is null) continue;

            if (s.SensorType == SensorType.Load && s.Name.Contains("Total", StringComparison.OrdinalIgnoreCase))
            {
                // Unlike the other fields this is not guarded, so a later load sensor whose name
                // contains "Total" overwrites an earlier one.
                r.CpuUsagePercent = s.Value;
            }
            else if (s.SensorType == SensorType.Temperature)
            {
                if (s.Name.Contains("Package", StringComparison.OrdinalIgnoreCase)
                    || s.Name.Contains("Tctl", StringComparison.OrdinalIgnoreCase)
                    || s.Name.Contains("Tdie", StringComparison.OrdinalIgnoreCase))
                {
                    // The first plausible package, Tctl or Tdie temperature wins; later matches
                    // are ignored.
                    if (IsPlausibleTemp(s.Value) && r.CpuTemperatureC is null)
                        r.CpuTemperatureC = s.Value;
                }
            }
        }

        // Fallback when no "Total" load exists: the highest of all load sensors, e.g. 12, 40 and 7
        // give 40; stays null if none has a value.
        if (r.CpuUsagePercent is null)
        {
            double? maxLoad = null;
            foreach (var s in hw.Sensors)
            {
                if (s.SensorType == SensorType.Load && s.Value is not null)
                    maxLoad = maxLoad is null ? s.Value.Value : Math.Max(maxLoad.Value, s.Value.Value);
            }
            r.CpuUsagePercent = maxLoad;
        }
    }

    /// <summary>
    /// Each field takes the first matching sensor in enumeration order.
    /// </summary>
    private static void ReadGpu(IHardware hw, HwReadings r)
    {
        foreach (var s in hw.Sensors)
        {
            if (s.Value is null) continue;

            switch (s.SensorType)
            {
                case SensorType.Load:
                    if (s.Name.Contains("Core", StringComparison.OrdinalIgnoreCase) && r.GpuUsagePercent is null)
                        r.GpuUsagePercent = s.Value;
                    break;

                case SensorType.Temperature:
                    if (s.Name.Contains("Core", StringComparison.OrdinalIgnoreCase) && IsPlausibleTemp(s.Value) && r.GpuTemperatureC is null)
                        r.GpuTemperatureC = s.Value;
                    break;

                case SensorType.SmallData:
                    if (s.Name.Equals("GPU Memory Used", StringComparison.OrdinalIgnoreCase) && r.VramUsedGb is null)
                        r.VramUsedGb = (s.Value ?? 0f) / 1024.0;
                    else if (s.Name.Equals("GPU Memory Total", StringComparison.OrdinalIgnoreCase) && r.VramTotalGb is null)
                        r.VramTotalGb = (s.Value ?? 0f) / 1024.0;
                    break;
            }
        }

        // Fallback: the first load sensor with a value, whatever its name.
        if (r.GpuUsagePercent is null)
        {
            foreach (var s in hw.Sensors)
            {
                if (s.SensorType == SensorType.Load && s.Value is not null)
                {
                    r.GpuUsagePercent = s.Value;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Bounds are exclusive, so 0 and 150 are rejected, 149.9 is accepted, and null fails.
    /// </summary>
    private static bool IsPlausibleTemp(double? v) => v is > 0 and < 150;

    /// <summary>
    /// With several GPUs, picks the one reporting the largest "GPU Memory Total"; e.g. totals 0,
    /// 8192, 8192 select the second, because the strict comparison keeps the earlier of equal
    /// values.
    /// </summary>
    private static IHardware? SelectPrimaryGpu(List<IHardware> gpus)
    {
        if (gpus.Count == 0) return null;
        if (gpus.Count == 1) return gpus[0];

        IHardware? best = null;
        double bestVram = -1;
        foreach (var g in gpus)
        {
            // A GPU without that sensor counts as 0, which still beats the initial -1.
            double vram = 0;
            foreach (var s in g.Sensors)
            {
                if (s.SensorType == SensorType.SmallData &&
                    s.Name.Equals("GPU Memory Total", StringComparison.OrdinalIgnoreCase) &&
                    s.Value is not null)
                {
                    vram = Math.Max(vram, s.Value.Value);
                }
            }
            if (vram > bestVram)
            {
                bestVram = vram;
                best = g;
            }
        }
        return best ?? gpus[0];
    }

    /// <summary>
    /// Refreshes under the lock, then writes every hardware item, its sensors and one level of
    /// sub-hardware as aligned text; a failure is appended to the output rather than thrown.
    /// </summary>
    public string DumpSensors()
    {
        var sb = new System.Text.StringBuilder();
        try
        {
            lock (_gate)
            {
                _computer.Accept(_visitor);
                foreach (var hw in _computer.Hardware)
                {
                    sb.AppendLine($"[{hw.HardwareType}] {hw.Name}");
                    foreach (var s in hw.Sensors)
                        sb.AppendLine($"    {s.SensorType,-12} | {s.Name,-28} | {s.Value}");
                    foreach (var sub in hw.SubHardware)
                    {
                        sb.AppendLine($"  SUB [{sub.HardwareType}] {sub.Name}");
                        foreach (var s in sub.Sensors)
                            sb.AppendLine($"      {s.SensorType,-12} | {s.Name,-28} | {s.Value}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine("dump failed: " + ex.Message);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Close errors are logged rather than thrown.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (_opened)
                _computer.Close();
        }
        catch (Exception ex)
        {
            _log.Warn("HardwareMonitor close failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Calls Update on every hardware item and recurses into sub-hardware; sensors and parameters
    /// need no per-item work.
    /// </summary>
    private sealed class UpdateVisitor : IVisitor
    {
        public void VisitComputer(IComputer computer) => computer.Traverse(this);

        public void VisitHardware(IHardware hardware)
        {
            hardware.Update();
            foreach (var sub in hardware.SubHardware) sub.Accept(this);
        }

        public void VisitSensor(ISensor sensor) { }
        public void VisitParameter(IParameter parameter) { }
    }
}
