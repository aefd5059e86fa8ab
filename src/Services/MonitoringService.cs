using PelsaTo.App.Models;

namespace PelsaTo.App.Services
{
    /// <summary>
    /// Periodically samples hardware + network and broadcasts a snapshot.
    /// Sampling runs off the UI thread; the UI subscribes to the event.
    /// </summary>
    public sealed class MonitoringService : IDisposable
    {
        private readonly HardwareMonitorService _hw;
        private readonly NetworkMonitorService _net;
        private readonly LoggingService _log;
        private System.Threading.Timer? _timer;
        private int _sampling;
        private int _intervalMs = 1000;
        private bool _active = true; // false while the window is hidden / asleep (poll idle)

        public MonitoringSnapshot Latest { get; private set; } = new();
        public event Action<MonitoringSnapshot>? SnapshotUpdated;

        public MonitoringService(HardwareMonitorService hw, NetworkMonitorService net, LoggingService log)
        {
            _hw = hw;
            _net = net;
            _log = log;
        }

        public void Start(int intervalMs)
        {
            // 250 ms floor: a requested 100 becomes 250.
            _intervalMs = Math.Max(250, intervalMs);
            _hw.Start();
            // A due time of 0 takes the first sample immediately instead of one interval later.
            _timer = new System.Threading.Timer(OnTick, null, 0, _intervalMs);
            _log.Info($"Monitoring started (interval {_intervalMs} ms).");
        }

        public void UpdateInterval(int intervalMs)
        {
            _intervalMs = Math.Max(250, intervalMs);
            // While paused the new interval is only stored; SetActive applies it on resume.
            if (_active) _timer?.Change(0, _intervalMs);
        }

        /// <summary>Suspend/resume polling. While inactive (window hidden or system asleep) the timer is
        /// fully stopped — no hardware/network reads at all — and resumes immediately on wake.</summary>
        public void SetActive(bool active)
        {
            if (_active == active) return;
            _active = active;
            if (active) _timer?.Change(0, _intervalMs);
            else        _timer?.Change(Timeout.Infinite, Timeout.Infinite);
            _log.Info("Monitoring " + (active ? "resumed" : "paused (idle)") + ".");
        }

        private void OnTick(object? _)
        {
            // Timer callbacks can run in parallel on pool threads when a read outlasts the
            // interval. Ticks that arrive during a read are dropped, not queued.
            if (Interlocked.Exchange(ref _sampling, 1) == 1) return; // skip overlapping ticks if a read is slow
            try
            {
                var hw = _hw.Read();
                var (down, up) = _net.Read();

                var snap = new MonitoringSnapshot
                {
                    CpuUsagePercent = hw.CpuUsagePercent,
                    CpuTemperatureC = hw.CpuTemperatureC,
                    RamUsedGb = hw.RamUsedGb,
                    RamTotalGb = hw.RamTotalGb,
                    RamUsagePercent = hw.RamUsagePercent,
                    GpuUsagePercent = hw.GpuUsagePercent,
                    GpuTemperatureC = hw.GpuTemperatureC,
                    VramUsedGb = hw.VramUsedGb,
                    VramTotalGb = hw.VramTotalGb,
                    NetDownBytesPerSec = down,
                    NetUpBytesPerSec = up
                };
                Latest = snap;
                // Runs on the timer thread, so subscribers must marshal to the UI themselves. A
                // subscriber exception is caught below and logged as a tick failure.
                SnapshotUpdated?.Invoke(snap);
            }
            catch (Exception ex)
            {
                _log.Warn($"Monitoring tick failed: {ex.Message}");
            }
            finally { Volatile.Write(ref _sampling, 0); }
        }

        public void Dispose()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
