/*
 * Writes small AVI files with AviMjpegWriter, reads them back with AviMjpegReader, and checks raw
 * header fields at fixed byte offsets. The cases cover video with audio, video only, calls after
 * Finish, and Dispose standing in for Finish.
 */
using PelsaTo.App.Helpers;

namespace PelsaTo.App.Tests;

public class AviMjpegWriterTests
{
    private static string TempAvi() => Path.Combine(Path.GetTempPath(), "pelsato-avi-" + Guid.NewGuid().ToString("N") + ".avi");
    private static uint U32(byte[] b, int at) => BitConverter.ToUInt32(b, at);
    private static string Fcc(byte[] b, int at) => System.Text.Encoding.ASCII.GetString(b, at, 4);

    // idx1 is the last chunk; its size field follows the fourcc.
    private static int Idx1(byte[] b) => System.Text.Encoding.ASCII.GetString(b).LastIndexOf("idx1", StringComparison.Ordinal);

    [Fact]
    public void RoundTrip_WithAudio()
    {
        var path = TempAvi();
        byte[] f1 = [1, 2, 3, 4, 5], f2 = [6, 7, 8, 9, 10, 11];
        using (var w = new AviMjpegWriter(path, 64, 48, 30, 48000, 2))
        {
            w.AddFrame(f1);                 // odd: gets a pad byte
            w.AddAudio(new byte[8]);
            w.AddFrame(f2);
            w.AddAudio(new byte[8]);
            w.Finish();
        }
        var frames = AviMjpegReader.ReadFrames(path);
        Assert.Equal(2, frames.Count);
        Assert.Equal(f1, frames[0]);
        Assert.Equal(f2, frames[1]);
        Assert.Equal(30, AviMjpegReader.ReadFps(path));

        var b = File.ReadAllBytes(path);
        // The RIFF size at offset 4 counts everything after the 8 bytes of "RIFF" and the size
        // field itself.
        Assert.Equal((uint)(b.Length - 8), U32(b, 4));
        // The audio stream's header list adds 100 bytes over the video-only 192.
        Assert.Equal(292u, U32(b, 16));     // hdrl size
        Assert.Equal(2u, U32(b, 48));       // dwTotalFrames
        Assert.Equal(2u, U32(b, 56));       // dwStreams
        Assert.Equal(4u, U32(b, 264));      // audio dwLength: 16 bytes / block align 4
        // The movi list begins right after hdrl: 12 bytes of RIFF header plus the 8-byte LIST
        // header give 20, and 20 + 292 = 312.
        Assert.Equal("LIST", Fcc(b, 312));
        Assert.Equal("movi", Fcc(b, 320));
        // Four chunks (two frames and two audio blocks) at 16 bytes per index entry.
        Assert.Equal(4u * 16, U32(b, Idx1(b) + 4));
    }

    [Fact]
    public void VideoOnly()
    {
        var path = TempAvi();
        using (var w = new AviMjpegWriter(path, 64, 48, 30))
        {
            w.AddFrame([1, 2]);
            w.AddAudio(new byte[8]);        // no audio stream: ignored
            w.AddFrame([3, 4]);
            w.Finish();
        }
        var b = File.ReadAllBytes(path);
        Assert.Equal(1u, U32(b, 56));
        Assert.Equal(192u, U32(b, 16));
        // Same layout as above without audio: 20 + 192 = 212.
        Assert.Equal("LIST", Fcc(b, 212));
        Assert.DoesNotContain("01wb", System.Text.Encoding.ASCII.GetString(b));
        // Only the two frames are indexed, since the ignored audio wrote no chunk.
        Assert.Equal(2u * 16, U32(b, Idx1(b) + 4));
    }

    [Fact]
    public void AddFrame_AfterFinish_IsIgnored()
    {
        var path = TempAvi();
        using var w = new AviMjpegWriter(path, 64, 48, 30);
        w.AddFrame([1, 2]);
        w.Finish();
        long len = new FileInfo(path).Length;
        w.AddFrame([3, 4]);
        w.Dispose();
        // Neither the late AddFrame nor the second finish through Dispose may grow the file.
        Assert.Equal(len, new FileInfo(path).Length);
        Assert.Equal(1, w.FrameCount);
    }

    [Fact]
    public void Dispose_WithoutFinish_FinishesTheFile()
    {
        var path = TempAvi();
        using (var w = new AviMjpegWriter(path, 64, 48, 24)) { w.AddFrame([1, 2, 3]); w.AddFrame([4, 5]); }
        Assert.Equal(2, AviMjpegReader.ReadFrames(path).Count);
        var b = File.ReadAllBytes(path);
        // dwTotalFrames is filled in by the finish that Dispose runs.
        Assert.Equal(2u, U32(b, 48));
    }
}
