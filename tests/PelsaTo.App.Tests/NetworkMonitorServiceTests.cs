/*
 * Checks NetworkMonitorService on a Linux host. Loopback is never offered as an adapter, and the
 * first Read only sets a baseline. A missing pinned adapter falls back to another one. With no
 * pin, an active adapter that goes down is replaced.
 */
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
        // The first Read has no earlier counters to compare with, so both rates are null.
        Assert.Equal((null, null), net.Read());
        Thread.Sleep(200);
        var (down, up) = net.Read();
        Assert.True(down >= 0);
        Assert.True(up >= 0);
    }

    [Fact]
    public void Read_MissingPinnedAdapter_FallsBackToAnother()
    {
        // No adapter has this name, so Read must settle on some other adapter.
        var net = new NetworkMonitorService(new LoggingService(), () => "no-such-adapter");
        net.Read();
        Assert.NotNull(net.ActiveAdapterName);
    }
    [Fact]
    public void Read_ActiveAdapterGoesDown_SwitchesWithNoPin()
    {
        // Two veth pairs: pelsa0 is taken through a pin and then goes down once the pin is
        // cleared; pelsa2 stays up to switch to.
        Ip("link add pelsa0 type veth peer name pelsa1");
        Ip("link add pelsa2 type veth peer name pelsa3");
        try
        {
            foreach (var n in new[] { "pelsa0", "pelsa1", "pelsa2", "pelsa3" }) Ip($"link set {n} up");
            // The kernel may report the carrier up to a second later.
            for (int i = 0; i < 50 && new[] { "pelsa0", "pelsa2" }.Any(n => File.ReadAllText($"/sys/class/net/{n}/operstate").Trim() != "up"); i++)
                Thread.Sleep(100);
            // The lambda captures pin, so setting it to null later unpins without creating a new
            // service.
            string? pin = "pelsa0";
            var net = new NetworkMonitorService(new LoggingService(), () => pin);
            net.Read();
            Assert.Equal("pelsa0", net.ActiveAdapterName);
            pin = null;
            // The link is taken down only after the pin is cleared, so the switch checked next is
            // the unpinned fallback.
            Ip("link set pelsa0 down");
            net.Read();
            Assert.NotEqual("pelsa0", net.ActiveAdapterName);
        }
        finally
        {
            // Deleting one end of a veth pair also removes its peer, so two deletes clean up all
            // four links.
            Ip("link del pelsa0");
            Ip("link del pelsa2");
        }
    }

    /// <summary>
    /// Runs the ip command and asserts a zero exit code; adding and changing links needs network
    /// admin rights, so the adapter test fails on a host without them.
    /// </summary>
    private static void Ip(string args)
    {
        using var p = System.Diagnostics.Process.Start("ip", args);
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
    }
}
