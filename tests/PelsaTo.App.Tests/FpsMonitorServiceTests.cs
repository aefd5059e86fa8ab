using PelsaTo.App.Services;

namespace PelsaTo.App.Tests;

[Collection("AppState")]
public class FpsMonitorServiceTests
{
    [Fact]
    public void Start_OnLinux_IsUnavailableWithReason()
    {
        var fps = new FpsMonitorService(new LoggingService());
        fps.Start();
        fps.Start();
        Assert.False(fps.Available);
        Assert.False(string.IsNullOrWhiteSpace(fps.UnavailableReason));
    }

    [Fact]
    public void Unavailable_AnswersUnknown()
    {
        var fps = new FpsMonitorService(new LoggingService());
        fps.Start();
        int pid = Environment.ProcessId;
        fps.SetTargets(new[] { pid });
        Assert.Null(fps.ReadFor(pid));
        Assert.Null(fps.SyncFor(pid));
        Assert.Null(fps.TearingFor(pid));
        Assert.False(fps.HasRecentPresents(pid));
        fps.SetTargets(Array.Empty<int>());
        Assert.Equal(0, fps.TotalPresentsSeen);
    }

    [Fact]
    public void Dispose_Twice_DoesNotThrow()
    {
        var fps = new FpsMonitorService(new LoggingService());
        fps.Start();
        fps.Dispose();
        fps.Dispose();
        Assert.False(fps.Available);
        Assert.Null(fps.ReadFor(Environment.ProcessId));
    }
}
