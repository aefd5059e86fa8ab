using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PelsaTo.App.Helpers;

/// <summary>
/// Development aid behind <c>--genassetsbrand</c>: builds the icon assets from two one-time brand
/// images. Writes into the output folder
/// <list type="bullet">
/// <item><c>app.ico</c> — the taskbar/exe icon, 16–256 px, from the brand image;</item>
/// <item><c>app_16.png</c> … <c>app_256.png</c> — the same sizes as plain PNGs;</item>
/// <item><c>tray.ico</c> — the small notification-area icon, 16–32 px, from the tray image.</item>
/// </list>
/// Throws on an unreadable image or a write failure; the caller logs it.
/// </summary>
public static class BrandingGenerator
{
    static readonly int[] AppSizes = { 16, 24, 32, 48, 64, 128, 256 };
    static readonly int[] TraySizes = { 16, 20, 24, 32 };

    public static void GenerateFromBrandImages(string brandPng, string trayPng, string outDir)
    {
        // Both images are read before anything is written, so a bad second path leaves no half
        // set behind.
        var brand = Load(brandPng);
        var tray = Load(trayPng);
        Directory.CreateDirectory(outDir);

        var appPngs = AppSizes.Select(s => (s, Png(Render(brand, s)))).ToList();
        WriteIco(Path.Combine(outDir, "app.ico"), appPngs);
        foreach (var (size, png) in appPngs)
            File.WriteAllBytes(Path.Combine(outDir, $"app_{size}.png"), png);

        WriteIco(Path.Combine(outDir, "tray.ico"), TraySizes.Select(s => (s, Png(Render(tray, s)))).ToList());
    }

    static BitmapSource Load(string path)
    {
        // OnLoad reads the whole file now, so the stream can close at once.
        using var fs = File.OpenRead(path);
        var frame = BitmapDecoder.Create(fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        frame.Freeze();
        return frame;
    }

    // Scaled to fit a transparent square and centred, so a non-square image keeps its shape.
    static BitmapSource Render(BitmapSource src, int size)
    {
        double w = src.PixelWidth, h = src.PixelHeight, k = size / Math.Max(w, h);
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var dc = visual.RenderOpen())
            dc.DrawImage(src, new Rect((size - w * k) / 2, (size - h * k) / 2, w * k, h * k));
        var rtb = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(visual);
        return rtb;
    }

    static byte[] Png(BitmapSource bmp)
    {
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    // ICO with PNG-encoded entries (understood since Vista): a 6-byte header, one 16-byte entry
    // per size, then the PNG data. A width/height byte of 0 means 256.
    static void WriteIco(string path, List<(int Size, byte[] Png)> images)
    {
        using var bw = new BinaryWriter(File.Create(path));
        bw.Write((ushort)0);
        bw.Write((ushort)1);
        bw.Write((ushort)images.Count);
        int offset = 6 + 16 * images.Count;
        foreach (var (size, png) in images)
        {
            bw.Write((byte)(size >= 256 ? 0 : size));
            bw.Write((byte)(size >= 256 ? 0 : size));
            bw.Write((byte)0);
            bw.Write((byte)0);
            bw.Write((ushort)1);
            bw.Write((ushort)32);
            bw.Write(png.Length);
            bw.Write(offset);
            offset += png.Length;
        }
        foreach (var (_, png) in images) bw.Write(png);
    }
}
