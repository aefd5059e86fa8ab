/*
 * Checks MonitoringService's timer over real hardware and network readers with no pinned adapter.
 * Each tick raises SnapshotUpdated and sets Latest. SetActive pauses and resumes the timer, and a
 * handler that throws does not stop it.
 */
using PelsaTo.App.Models;
using PelsaTo.App.Services;

namespace PelsaTo.App.Tests;

[Collection("AppState")]
public class MonitoringServiceTests
{
    private static MonitoringService Create()
    {
        var log = new LoggingService();
        return new MonitoringService(new HardwareMonitorService(log), new NetworkMonitorService(log, () => null), log);
    }

    [Fact]
    public void Start_RaisesSnapshot_LatestIsIt()
    {
        using var m = Create();
        MonitoringSnapshot? got = null;
        using var raised = new ManualResetEventSlim();
        m.SnapshotUpdated += s => { got = s; raised.Set(); };
        m.Start(100);
        Assert.True(raised.Wait(1000));
        // The snapshot passed to the handler is the same object that Latest returns.
        Assert.Same(got, m.Latest);
    }

    [Fact]
    public void SetActive_PausesAndResumesAtOnce_IntervalChangeStaysPaused()
    {
        using var m = Create();
        int ticks = 0;
        m.SnapshotUpdated += _ => Interlocked.Increment(ref ticks);
        m.Start(1000);
        m.SetActive(false);
        Thread.Sleep(150);   // lets a tick already running finish
        Interlocked.Exchange(ref ticks, 0);
        // Changing the interval while paused must not restart ticking.
        m.UpdateInterval(500);
        Thread.Sleep(600);
        Assert.Equal(0, Volatile.Read(ref ticks));

        // The next interval is 500 ms away, so a tick within 400 ms is the immediate one.
        m.SetActive(true);
        var until = DateTime.UtcNow.AddMilliseconds(400);
        while (Volatile.Read(ref ticks) == 0 && DateTime.UtcNow < until) Thread.Sleep(10);
        // Exactly one: resuming fires one tick at once, and the next one waits out the 500 ms
        // interval.
        Assert.Equal(1, Volatile.Read(ref ticks));
    }

    [Fact]
    public void ThrowingSubscriber_DoesNotStopTicks()
    {
        using var m = Create();
        int ticks = 0;
        // Every handler call throws, so reaching two ticks shows the timer survived the first
        // throw.
        m.SnapshotUpdated += _ => { Interlocked.Increment(ref ticks); throw new InvalidOperationException("boom"); };
        m.Start(250);
        var until = DateTime.UtcNow.AddSeconds(2);
        while (Volatile.Read(ref ticks) < 2 && DateTime.UtcNow < until) Thread.Sleep(20);
        Assert.True(Volatile.Read(ref ticks) >= 2);
    }
}
