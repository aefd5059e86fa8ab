using PelsaTo.App.Helpers;

namespace PelsaTo.App.Services
{
    /// <summary>
    /// Minimal file logger, never throws into the UI. Logs go to one file per
    /// day in the app's logs folder. Files older than the retention window are
    /// pruned at startup so the folder can't grow without bound.
    /// </summary>
    public sealed class LoggingService
    {
        // Hard cap: a wedged loop or error-spam could otherwise hammer the
        // disk. Once today's file crosses this, the day goes silent and a
        // one-line [WARN] marks the cut-off.
        private const long MaxFileBytes = 8L * 1024 * 1024;
        private readonly string _logDir;
        private readonly object _gate = new object();
        private string _cappedDay = "";

        // 2 weeks — together with the daily cap this keeps the worst case at
        // roughly 14 × 8 MB of logs on disk.
        private const int RetentionDays = 14;

        public LoggingService()
        {
            _logDir = AppPaths.LogsDir;
            try { Directory.CreateDirectory(_logDir); } catch { }
            PruneOldLogs();
        }

        /// <summary>Sweep our own log files (and only ours) past the retention
        /// window. Any IO error is swallowed — pruning is opportunistic, never
        /// load-bearing for the rest of the run.</summary>
        private void PruneOldLogs()
        {
            try
            {
                // Cutoff is midnight 14 days back, so a file stamped 15 days ago is deleted and
                // one stamped exactly 14 days ago is kept.
                var cutoff = DateTime.Now.Date.AddDays(-RetentionDays);
                foreach (var path in Directory.EnumerateFiles(_logDir, "PELSATO_*.log"))
                {
                    var stem = Path.GetFileNameWithoutExtension(path);
                    // The date is the last 8 characters of the stem. Shorter or unparsable names
                    // are skipped, so other files matching the pattern are never deleted.
                    var day = stem.Length >= 8 ? stem[^8..] : "";
                    if (!DateTime.TryParseExact(day, "yyyyMMdd", null,
                            System.Globalization.DateTimeStyles.None, out var dt)) continue;
                    if (dt < cutoff)
                    {
                        try { File.Delete(path); } catch { }
                    }
                }
            }
            catch { }
        }

        public string LogDirectory => _logDir;

        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message, Exception? ex = null) =>
            Write("ERROR", ex == null ? message : $"{message} :: {ex}");

        private void Write(string level, string message)
        {
            try
            {
                var now = DateTime.Now;
                var day = now.ToString("yyyyMMdd");
                var path = Path.Combine(_logDir, $"PELSATO_{day}.log");
                // The day and the line's timestamp come from the same `now`, so a line written at
                // midnight lands in the file matching its stamp.
                var line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
                // The lock covers both the size check and the append, so concurrent callers can't
                // interleave lines or both slip past the cap.
                lock (_gate)
                {
                    // Past the cap, drop everything (only the once-a-day rule
                    // matters; no extra "still capped" lines).
                    if (_cappedDay == day) return;
                    var info = new FileInfo(path);
                    // Size is checked before appending, so the file can end up over the cap by one
                    // line plus the warning.
                    if (info.Exists && info.Length >= MaxFileBytes)
                    {
                        // Set before the append, so even if writing the warning throws, the rest
                        // of the day stays silent.
                        _cappedDay = day;
                        File.AppendAllText(path,
                            $"{now:yyyy-MM-dd HH:mm:ss.fff} [WARN] Log reached {MaxFileBytes >> 20} MB; " +
                            $"further entries for today are dropped.{Environment.NewLine}");
                        return;
                    }
                    File.AppendAllText(path, line);
                }
            }
            catch
            {
                // logging must never break the app
            }
        }
    }
}
