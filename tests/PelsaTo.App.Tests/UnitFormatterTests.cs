/*
 * Pins UnitFormatter's text: percentages round to whole numbers, GB and network speeds keep one
 * decimal, null values read N/A, and the decimal point stays a dot even under de-DE.
 */
using System.Globalization;
using PelsaTo.App.Helpers;

namespace PelsaTo.App.Tests;

public class UnitFormatterTests
{
    [Fact]
    public void Formats()
    {
        Assert.Equal("45%", UnitFormatter.Percent(45.4));
        Assert.Equal("61°C", UnitFormatter.Temp(61, "C"));
        Assert.Equal("5.2 / 16.0 GB", UnitFormatter.UsedTotalGb(5.24, 16));
        // 1,500,000 bytes per second is 12,000,000 bits per second, shown as 12.0 Mbps.
        Assert.Equal("12.0 Mbps", UnitFormatter.NetSpeed(1500000, "Mbps"));
    }

    [Fact]
    public void Rules()
    {
        // The culture is restored in finally, so a failing assertion still leaves it unchanged for
        // later tests.
        var saved = CultureInfo.CurrentCulture;
        try
        {
            foreach (var culture in new[] { CultureInfo.InvariantCulture, new CultureInfo("de-DE") })
            {
                CultureInfo.CurrentCulture = culture;
                Assert.Equal("N/A", UnitFormatter.Percent(null));
                Assert.Equal("N/A", UnitFormatter.Temp(null, "C"));
                Assert.Equal("N/A", UnitFormatter.UsedTotalGb(null, 16));
                Assert.Equal("N/A", UnitFormatter.NetSpeed(null, "Mbps"));
                // 50°C converts to 122°F (50 × 9/5 + 32).
                Assert.Equal("122°F", UnitFormatter.Temp(50, "F"));
                Assert.Equal("1.0 MB/s", UnitFormatter.NetSpeed(1000000, "MB/s"));
                // An unknown unit falls back to Mbps.
                Assert.Equal("8.0 Mbps", UnitFormatter.NetSpeed(1000000, "bogus"));
                Assert.Equal("5.2 GB", UnitFormatter.UsedTotalGb(5.2, null));
                Assert.Equal("5.2 / 16.0 GB", UnitFormatter.UsedTotalGb(5.24, 16));
            }
        }
        finally { CultureInfo.CurrentCulture = saved; }
    }
}
