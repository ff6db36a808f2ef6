using System.Windows;
using System.Windows.Media;

namespace FreeExeLock;

public static class BrandVisual
{
    /// <summary>Fills the sidebar icon with the lock glyph as a vector image; no image file is needed.</summary>
    public static void Apply(MainWindow window, BrandSettings brand)
    {
        var drawing = new DrawingGroup();
        // A clear 24×24 square keeps the glyph's own padding when the image is scaled.
        drawing.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 24, 24))));
        drawing.Children.Add(LucideIcon.Drawing("lock", Theme.Brush("Accent")));
        window.BrandIconImage.Source = new DrawingImage(drawing);
    }
}
