using System.Windows.Media;

namespace PelsaTo.App.Helpers;

/// <summary>
/// Small icons drawn from geometry, so they look the same whatever emoji font the system has.
/// </summary>
public static class GlyphIcons
{
    /// <summary>A line-drawn speaker (body, cone and two sound waves) on a 24×24 grid, stroked in <paramref name="color"/>.</summary>
    public static ImageSource SystemSound(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        var pen = new Pen(brush, 1.8)
        {
            StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round
        };
        pen.Freeze();
        // Body and cone as one outline, then a near and a far wave to the right of the cone.
        var geometry = Geometry.Parse(
            "M3,9 L7,9 L12,4.5 L12,19.5 L7,15 L3,15 Z " +
            "M15.5,9.5 A3.5,3.5 0 0 1 15.5,14.5 " +
            "M18,6.5 A7.5,7.5 0 0 1 18,17.5");
        // A transparent square fixes the drawing's bounds to the full grid, so the glyph keeps its
        // margins when the image is scaled.
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new System.Windows.Rect(0, 0, 24, 24))));
        group.Children.Add(new GeometryDrawing(null, pen, geometry));
        var image = new DrawingImage(group);
        image.Freeze();
        return image;
    }
}
