// Stand-in for the LibreHardwareMonitorLib sensor library (not served by NuGet here). It lists one
// CPU with a total-load sensor computed from the OS's own CPU-time counters; GPU, memory and
// temperature sensors need vendor drivers and are not offered, so those readings stay N/A.
using System.Runtime.InteropServices;

namespace LibreHardwareMonitor.Hardware;

public class Computer : IComputer
{
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }

    public IList<IHardware> Hardware { get; } = new List<IHardware>();

    public void Open()
    {
        Hardware.Clear();
        if (IsCpuEnabled) Hardware.Add(new Cpu());
    }

    public void Close() => Hardware.Clear();

    public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

    public void Traverse(IVisitor visitor)
    {
        foreach (var hw in Hardware.ToArray()) hw.Accept(visitor);
    }

    private sealed class Cpu : IHardware
    {
        private readonly LoadSensor _total = new();
        private long _busy, _all;
        private bool _sampled;

        public HardwareType HardwareType => HardwareType.Cpu;
        public string Name => "CPU";
        public ISensor[] Sensors => [_total];
        public IHardware[] SubHardware => [];

        public void Accept(IVisitor visitor) => visitor.VisitHardware(this);

        public void Update()
        {
            if (!TryReadTimes(out long busy, out long all)) return;
            if (_sampled && all > _all)
                _total.Value = (float)(100.0 * Math.Clamp(busy - _busy, 0, all - _all) / (all - _all));
            _busy = busy;
            _all = all;
            _sampled = true;
        }

        // Busy and total CPU time since boot, in the OS's own units.
        private static bool TryReadTimes(out long busy, out long all)
        {
            busy = all = 0;
            if (OperatingSystem.IsWindows())
            {
                // Kernel time includes idle time.
                if (!GetSystemTimes(out long idle, out long kernel, out long user)) return false;
                all = kernel + user;
                busy = all - idle;
                return true;
            }
            try
            {
                // "cpu  user nice system idle iowait irq softirq steal ..."
                var line = File.ReadLines("/proc/stat").FirstOrDefault(l => l.StartsWith("cpu "));
                if (line is null) return false;
                var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8).Select(long.Parse).ToArray();
                all = f.Sum();
                busy = all - f[3] - (f.Length > 4 ? f[4] : 0);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);
    }

    private sealed class LoadSensor : ISensor
    {
        public SensorType SensorType => SensorType.Load;
        public string Name => "CPU Total";
        public float? Value { get; set; }
    }
}
