using System.Globalization;

namespace PelsaTo.App.Helpers;

/// <summary>
/// Display texts for the readings. A missing value shows N/A (never guessed); numbers use the
/// invariant culture.
/// </summary>
public static class UnitFormatter
{
    private const string NA = "N/A";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string Percent(double? pct) =>
        pct is double p ? p.ToString("0", Inv) + "%" : NA;

    /// <summary>Unit "F" shows Fahrenheit; anything else Celsius.</summary>
    public static string Temp(double? celsius, string unit)
    {
        if (celsius is not double c) return NA;
        return unit == "F" ? (c * 9 / 5 + 32).ToString("0", Inv) + "°F" : c.ToString("0", Inv) + "°C";
    }

    /// <summary>Inputs are already in GB.</summary>
    public static string UsedTotalGb(double? usedGb, double? totalGb)
    {
        if (usedGb is not double used) return NA;
        return totalGb is double total
            ? string.Format(Inv, "{0:0.0} / {1:0.0} GB", used, total)
            : string.Format(Inv, "{0:0.0} GB", used);
    }

    /// <summary>"MB/s" shows megabytes per second; anything else megabits ("Mbps").</summary>
    public static string NetSpeed(double? bytesPerSec, string unit)
    {
        if (bytesPerSec is not double b) return NA;
        return unit == "MB/s"
            ? string.Format(Inv, "{0:0.0} MB/s", b / 1e6)
            : string.Format(Inv, "{0:0.0} Mbps", b * 8 / 1e6);
    }
}
