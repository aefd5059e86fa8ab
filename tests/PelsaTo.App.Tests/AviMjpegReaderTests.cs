/*
 * Checks that AviMjpegReader reads back the frame rate AviMjpegWriter stores, and that it falls
 * back to 12 fps and no frames when the file is missing or too short to parse.
 */
using PelsaTo.App.Helpers;

namespace PelsaTo.App.Tests;

public class AviMjpegReaderTests
{
    private static string TempAvi() => Path.Combine(Path.GetTempPath(), "pelsato-avi-" + Guid.NewGuid().ToString("N") + ".avi");

    // The header keeps whole microseconds per frame (30 fps -> 33333), so the reader must round.
    [Theory]
    [InlineData(30)]
    public void ReadFps_RoundTrips(int fps)
    {
        var path = TempAvi();
        using (var w = new AviMjpegWriter(path, 64, 48, fps)) w.AddFrame([1, 2]);
        Assert.Equal(fps, AviMjpegReader.ReadFps(path));
    }

    [Fact]
    public void Fallbacks()
    {
        // The fresh temp path was never written, so this covers a missing file rather than a bad
        // one.
        Assert.Equal(12, AviMjpegReader.ReadFps(TempAvi()));
        var path = TempAvi();
        File.WriteAllBytes(path, [1, 2, 3]);
        Assert.Empty(AviMjpegReader.ReadFrames(path));
        Assert.Equal(12, AviMjpegReader.ReadFps(path));
    }
}
