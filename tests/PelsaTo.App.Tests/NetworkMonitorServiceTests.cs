using PelsaTo.App.Services;

namespace PelsaTo.App.Tests;

[Collection("AppState")]
public class NetworkMonitorServiceTests
{
    [Fact]
    public void AvailableAdapters_SkipsLoopback()
    {
        var net = new NetworkMonitorService(new LoggingService(), () => null);
        Assert.DoesNotContain("lo", net.AvailableAdapters());
    }

    [Fact]
    public void Read_FirstIsBaseline_ThenRates()
    {
        var net = new NetworkMonitorService(new LoggingService(), () => null);
        Assert.Equal((null, null), net.Read());
        Thread.Sleep(200);
        var (down, up) = net.Read();
        Assert.True(down >= 0);
        Assert.True(up >= 0);
    }

    [Fact]
    public void Read_MissingPinnedAdapter_FallsBackToAnother()
    {
        var net = new NetworkMonitorService(new LoggingService(), () => "no-such-adapter");
        net.Read();
        Assert.NotNull(net.ActiveAdapterName);
    }
}
