using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace PelsaTo.App.Helpers;

/// <summary>
/// Animated GIF through the GDI+ GIF encoder: the first frame opens a multi-frame file, the rest
/// are appended, and a flush closes it. The encoder takes the per-frame delays and the loop count
/// from property items on the first frame.
/// </summary>
public static class GifWriter
{
    private const int PropertyTagFrameDelay = 0x5100;
    private const int PropertyTagLoopCount = 0x5101;

    /// <summary>Writes frames as a GIF that loops forever, each shown for delayCs hundredths of a second.</summary>
    public static void Save(string path, IReadOnlyList<Bitmap> frames, int delayCs)
    {
        var gif = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Gif.Guid);
        var first = frames[0];

        // Type 4 is LONG: one 4-byte little-endian delay per frame.
        var delays = new byte[4 * frames.Count];
        for (int i = 0; i < frames.Count; i++) BitConverter.GetBytes(delayCs).CopyTo(delays, 4 * i);
        first.SetPropertyItem(Property(PropertyTagFrameDelay, 4, delays));
        // Type 3 is SHORT; 0 loops forever.
        first.SetPropertyItem(Property(PropertyTagLoopCount, 3, new byte[2]));

        using var ep = new EncoderParameters(1);
        ep.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.MultiFrame);
        first.Save(path, gif, ep);
        ep.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.FrameDimensionTime);
        for (int i = 1; i < frames.Count; i++) first.SaveAdd(frames[i], ep);
        ep.Param[0] = new EncoderParameter(Encoder.SaveFlag, (long)EncoderValue.Flush);
        first.SaveAdd(ep);
    }

    // PropertyItem has no public constructor, so it is created through reflection.
    private static PropertyItem Property(int id, short type, byte[] value)
    {
        var item = (PropertyItem)Activator.CreateInstance(typeof(PropertyItem), nonPublic: true)!;
        item.Id = id;
        item.Type = type;
        item.Len = value.Length;
        item.Value = value;
        return item;
    }
}
