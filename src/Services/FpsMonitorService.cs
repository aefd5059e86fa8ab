using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;
using PelsaTo.App.Helpers;

namespace PelsaTo.App.Services;

/// <summary>
/// ETW でフレームの Present を数える常時稼働のカウンタ（DXGI と D3D9）。
/// 全プロセスの最終 Present 時刻（ゲーム検知用）と、対象 pid だけのレート・sync・tearing を保持する。
/// ETW のセッションには管理者権限が要るので、権限が無ければ Available=false のまま N/A を返す。
/// </summary>
public sealed class FpsMonitorService : IDisposable
{
    private static readonly Guid DxgiProvider = new("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9");
    private static readonly Guid D3D9Provider = new("783ACA0A-790E-4D7F-8451-AA850511C6B9");
    private const int DxgiPresentStart = 42;
    private const int D3D9PresentStart = 1;
    private const long DxgiPresentAllowTearing = 0x200;

    // Real-time ETW delivers in batches up to about a second late, so "recent" spans two seconds.
    private static readonly TimeSpan RecentWindow = TimeSpan.FromSeconds(2);

    private readonly LoggingService _log;
    private readonly object _gate = new();
    // pid → 最終 Present 時刻（全プロセス）。
    private readonly Dictionary<int, DateTime> _lastPresent = new();
    // 対象 pid だけの計測状態。
    private readonly Dictionary<int, Target> _targets = new();
    private TraceEventSession? _session;
    private Thread? _thread;
    private bool _started;
    private bool _disposed;
    private long _total;

    // The reason is kept as a kind and localized on read, so it follows a language switch.
    private enum Off { None, NotElevated, Failed, Stopped }
    private Off _off;
    private string _failMessage = "";

    private sealed class Target
    {
        public bool Seen;            // a present arrived since this pid became a target
        public DateTime WindowStart; // timestamp of the present that opened the current window
        public DateTime Last;
        public int Count;            // presents after WindowStart
        public int? Sync;
        public bool? Tearing;
    }

    public FpsMonitorService(LoggingService log)
    {
        _log = log;
    }

    public bool Available { get; private set; }

    public string? UnavailableReason => _off switch
    {
        Off.NotElevated => Loc.L("管理者権限なし", "not elevated"),
        Off.Failed => Loc.L("ETWエラー: ", "ETW failed: ") + _failMessage,
        Off.Stopped => Loc.L("ETW停止", "ETW stopped"),
        _ => null,
    };

    public long TotalPresentsSeen => Interlocked.Read(ref _total);

    public void Start()
    {
        // The self-test calls Start again after startup did; only the first call opens a session.
        if (_started || _disposed) return;
        _started = true;

        try
        {
            if (TraceEventSession.IsElevated() != true)
            {
                _off = Off.NotElevated;
                _log.Info("FPS monitor unavailable: not elevated (ETW needs administrator rights).");
                return;
            }

            // One name per process: --selftest runs beside a user's instance, and opening a session
            // of the same name would close that instance's session.
            var session = new TraceEventSession("PELSATO-FPS-" + Environment.ProcessId) { StopOnDispose = true };
            _session = session;
            // Only the Present/Start events are asked for; all keywords so the providers' "Events"
            // keyword is covered whatever its bit; the events are level Always, which any level passes.
            session.EnableProvider(DxgiProvider, TraceEventLevel.Informational, ulong.MaxValue,
                new TraceEventProviderOptions { EventIDsToEnable = new List<int> { DxgiPresentStart } });
            session.EnableProvider(D3D9Provider, TraceEventLevel.Informational, ulong.MaxValue,
                new TraceEventProviderOptions { EventIDsToEnable = new List<int> { D3D9PresentStart } });
            new RegisteredTraceEventParser(session.Source).All += OnEvent;

            // Process blocks until the session is disposed, so it gets its own thread.
            _thread = new Thread(() => Pump(session)) { IsBackground = true, Name = "FpsMonitor ETW" };
            Available = true;
            _off = Off.None;
            _thread.Start();
            _log.Info("FPS monitor started (ETW DXGI/D3D9 presents).");
        }
        catch (Exception ex)
        {
            Available = false;
            _failMessage = ex.Message;
            _off = Off.Failed;
            try { _session?.Dispose(); } catch { }
            _session = null;
            _log.Error("FPS monitor failed to start; FPS will be N/A.", ex);
        }
    }

    private void Pump(TraceEventSession session)
    {
        try { session.Source.Process(); }
        catch (Exception ex)
        {
            _failMessage = ex.Message;
            _off = Off.Failed;
            _log.Warn("FPS monitor session failed: " + ex.Message);
        }
        // Process also returns when someone else stops the session; FPS then reads N/A.
        if (!_disposed && _off == Off.None)
        {
            _off = Off.Stopped;
            _log.Warn("FPS monitor session stopped.");
        }
        Available = false;
    }

    private void OnEvent(TraceEvent e)
    {
        int id = (int)e.ID;
        bool dxgi = e.ProviderGuid == DxgiProvider && id == DxgiPresentStart;
        // Start only, so each frame counts once; Stop and other events (where the id filter is
        // unsupported) are skipped.
        if (!dxgi && !(e.ProviderGuid == D3D9Provider && id == D3D9PresentStart)) return;

        int pid = e.ProcessID;
        var ts = e.TimeStamp;
        Interlocked.Increment(ref _total);

        lock (_gate)
        {
            _lastPresent[pid] = ts;
            if (!_targets.TryGetValue(pid, out var t)) return;

            if (!t.Seen) { t.Seen = true; t.WindowStart = ts; t.Count = 0; }
            else t.Count++;
            t.Last = ts;

            // D3D9 flags are not DXGI flags, so only DXGI presents set sync and tearing.
            if (dxgi)
            {
                if (ToLong(e.PayloadByName("SyncInterval")) is long sync) t.Sync = (int)sync;
                if (ToLong(e.PayloadByName("Flags")) is long flags) t.Tearing = (flags & DxgiPresentAllowTearing) != 0;
            }
        }
    }

    private static long? ToLong(object? v)
    {
        try { return v is null ? null : Convert.ToInt64(v); }
        catch { return null; }
    }

    /// <summary>pid が直近に Present したか（対象でなくても答える。UI スレッドから毎 tick 呼ばれる）。</summary>
    public bool HasRecentPresents(int pid)
    {
        if (!Available) return false;
        lock (_gate)
            return _lastPresent.TryGetValue(pid, out var last) && DateTime.Now - last <= RecentWindow;
    }

    /// <summary>レート・sync・tearing を保持する pid。同じ集合なら何も変わらない。</summary>
    public void SetTargets(IEnumerable<int> pids)
    {
        var set = pids.ToHashSet();
        lock (_gate)
        {
            foreach (var pid in _targets.Keys.Where(p => !set.Contains(p)).ToList())
                _targets.Remove(pid);
            foreach (var pid in set)
                if (!_targets.ContainsKey(pid)) _targets[pid] = new Target();
        }
    }

    /// <summary>
    /// 前回の読み取り以降の FPS。Present の間隔はイベント時刻で測る（到着は最大 1 秒ほど遅れる）。
    /// null は「不明」: 計測不可・対象外・まだ Present なし、または新しい Present がまだ届いていない。
    /// </summary>
    public int? ReadFor(int pid)
    {
        if (!Available) return null;
        lock (_gate)
        {
            if (!_targets.TryGetValue(pid, out var t) || !t.Seen) return null;

            if (t.Count == 0 || t.Last <= t.WindowStart)
            {
                // Nothing new: a late batch may still be on its way, unless the pid has been
                // silent for longer than that delay, in which case it really stopped presenting.
                if (DateTime.Now - t.Last <= RecentWindow) return null;
                // The next present opens a fresh window, so the pause is not averaged into it.
                t.Seen = false;
                return 0;
            }

            // Count presents follow WindowStart, so Count frames span WindowStart..Last.
            double fps = t.Count / (t.Last - t.WindowStart).TotalSeconds;
            t.WindowStart = t.Last;
            t.Count = 0;
            return (int)Math.Round(fps);
        }
    }

    /// <summary>直近の DXGI Present の SyncInterval（0 = vsync なし）。不明なら null。</summary>
    public int? SyncFor(int pid)
    {
        if (!Available) return null;
        lock (_gate) return _targets.TryGetValue(pid, out var t) ? t.Sync : null;
    }

    /// <summary>直近の DXGI Present が DXGI_PRESENT_ALLOW_TEARING 付きか。不明なら null。</summary>
    public bool? TearingFor(int pid)
    {
        if (!Available) return null;
        lock (_gate) return _targets.TryGetValue(pid, out var t) ? t.Tearing : null;
    }

    public void Dispose()
    {
        // Runs twice on the --selftest path (after the test, then on exit).
        if (_disposed) return;
        _disposed = true;
        Available = false;
        try
        {
            // Disposing the session makes Process return, which ends the pump thread.
            _session?.Dispose();
            _thread?.Join(1000);
        }
        catch (Exception ex) { _log.Warn("FPS monitor stop failed: " + ex.Message); }
        _session = null;
        _thread = null;
        lock (_gate) { _lastPresent.Clear(); _targets.Clear(); }
    }
}
