using System.Net.NetworkInformation;

namespace PelsaTo.App.Services
{
    /// <summary>
    /// Measures download/upload throughput for the active network adapter.
    /// Adapter choice can be pinned (preferred name) or auto-selected as the
    /// busiest non-loopback up adapter; re-selection is automatic if the
    /// pinned/active adapter disappears.
    /// </summary>
    public sealed class NetworkMonitorService
    {
        private readonly LoggingService _log;
        /// <summary>
        /// Read on every sample, so a changed pin takes effect on the next tick without a restart.
        /// </summary>
        private readonly Func<string?> _preferredAdapter;
        private NetworkInterface? _nic;
        private long _lastRx;
        private long _lastTx;
        private bool _hasBaseline;
        private readonly System.Diagnostics.Stopwatch _sw = new();

        public NetworkMonitorService(LoggingService log, Func<string?> preferredAdapter)
        {
            _log = log;
            _preferredAdapter = preferredAdapter;
        }

        public string? ActiveAdapterName => _nic?.Name;

        public IEnumerable<string> AvailableAdapters()
        {
            try
            {
                // ToList runs inside the try, so enumeration failures are caught here.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(IsCandidate)
                    .Select(n => n.Name)
                    .ToList();
            }
            catch (Exception ex)
            {
                _log.Warn($"Network adapter enumeration failed: {ex.Message}");
                return Array.Empty<string>();
            }
        }

        // Up adapters only, excluding loopback and tunnels.
        private static bool IsCandidate(NetworkInterface n) =>
            n.OperationalStatus == OperationalStatus.Up &&
            n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
            n.NetworkInterfaceType != NetworkInterfaceType.Tunnel;

        private void SelectAdapter()
        {
            try
            {
                var candidates = NetworkInterface.GetAllNetworkInterfaces().Where(IsCandidate).ToList();
                var pinned = _preferredAdapter();
                if (!string.IsNullOrWhiteSpace(pinned))
                {
                    var match = candidates.FirstOrDefault(n => string.Equals(n.Name, pinned, StringComparison.OrdinalIgnoreCase));
                    // A pinned name that is down or absent falls back to the busiest adapter.
                    if (match != null) { SetNic(match); return; }
                }
                // Otherwise pick the busiest adapter.
                var best = candidates
                    .OrderByDescending(n => { try { return n.GetIPv4Statistics().BytesReceived; } catch { return 0L; } })
                    .FirstOrDefault();
                // Re-picking the same adapter skips SetNic, so its rate baseline isn't reset.
                if (best != null && !string.Equals(best.Name, _nic?.Name, StringComparison.OrdinalIgnoreCase)) SetNic(best);
            }
            catch (Exception ex)
            {
                _log.Warn($"Network adapter selection failed: {ex.Message}");
            }
        }

        private void SetNic(NetworkInterface nic)
        {
            _nic = nic;
            // A new adapter's counters are unrelated to the old one's, so the next read only sets
            // a baseline and returns nulls.
            _hasBaseline = false;
            _sw.Restart();
            _log.Info($"Network adapter selected: {nic.Name}");
        }

        /// <summary>Returns (downBytesPerSec, upBytesPerSec); null values on first sample.</summary>
        public (double? down, double? up) Read()
        {
            try
            {
                // && binds tighter than ||. Re-select when there is no adapter, it isn't Up, or a
                // pin is set and differs from the current one. With no pin, a working auto-picked
                // adapter is kept. The status comes from a fresh list, as an adapter object keeps
                // the status it had when it was listed.
                if (_nic == null || !NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Id == _nic.Id && n.OperationalStatus == OperationalStatus.Up) ||
                    !string.Equals(_nic.Name, _preferredAdapter(), StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(_preferredAdapter()))
                {
                    // Re-check: re-select if the active adapter went down.
                    SelectAdapter();
                }
                // No candidate adapter yields nulls; selection is retried on the next tick.
                if (_nic == null) return (null, null);

                var stats = _nic.GetIPv4Statistics();
                var rx = stats.BytesReceived;
                var tx = stats.BytesSent;
                var elapsed = _sw.Elapsed.TotalSeconds;

                // The elapsed <= 0 check also keeps the division below from dividing by zero.
                if (!_hasBaseline || elapsed <= 0)
                {
                    _lastRx = rx; _lastTx = tx; _sw.Restart(); _hasBaseline = true;
                    return (null, null);
                }
                // 64-bit counters: wrap is negligible in practice, but
                // guard against negative deltas (adapter reset) anyway.
                var down = Math.Max(0, rx - _lastRx) / elapsed;
                var up = Math.Max(0, tx - _lastTx) / elapsed;
                _lastRx = rx; _lastTx = tx; _sw.Restart();
                return (down, up);
            }
            catch (Exception ex)
            {
                _log.Warn($"Network read failed: {ex.Message}");
                return (null, null);
            }
        }
    }
}
