/*
 * Checks that HardwareMonitorService reports CPU load only once started, and then as a percentage
 * from 0 to 100.
 */
using PelsaTo.App.Services;

namespace PelsaTo.App.Tests;

[Collection("AppState")]
public class HardwareMonitorServiceTests
{
    [Fact]
    public void Read_GivesCpuLoadOnlyAfterStart()
    {
        using var hw = new HardwareMonitorService(new LoggingService());
        Assert.Null(hw.Read().CpuUsagePercent);

        hw.Start();
        // Gives the monitor time to take a first sample before reading.
        Thread.Sleep(200);
        var r = hw.Read();
        Assert.True(hw.SensorsAvailable);
        Assert.InRange(r.CpuUsagePercent!.Value, 0, 100);
    }
}
