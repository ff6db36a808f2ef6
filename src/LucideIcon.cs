using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FreeExeLock;

/// <summary>
/// Draws a Lucide icon by name: 24×24 stroke paths, stroke width 2, in Foreground, scaled to the
/// control's size. The path data comes from the lucide-static package (ISC licence).
/// </summary>
public class LucideIcon : Control
{
    private static readonly Dictionary<string, string> Paths = new()
    {
        ["check"] = "M20 6 9 17l-5-5",
        ["triangle-alert"] = "m21.73 18-8-14a2 2 0 0 0-3.48 0l-8 14A2 2 0 0 0 4 21h16a2 2 0 0 0 1.73-3 M12 9v4 M12 17h.01",
        // The rect (x 3, y 11, 18×11, radius 2) is written as a path.
        ["lock"] = "M5 11h14a2 2 0 0 1 2 2v7a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-7a2 2 0 0 1 2-2z M7 11V7a5 5 0 0 1 10 0v4"
    };

    public static readonly DependencyProperty NameKeyProperty = DependencyProperty.Register(nameof(NameKey), typeof(string), typeof(LucideIcon),
        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

    public string NameKey { get => (string)GetValue(NameKeyProperty); set => SetValue(NameKeyProperty, value); }

    internal static Drawing Drawing(string key, Brush? brush) =>
        new GeometryDrawing(null, new Pen(brush, 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, Geometry.Parse(Paths[key]));

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == ForegroundProperty) InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        if (NameKey is null || !Paths.ContainsKey(NameKey)) return;
        drawingContext.PushTransform(new ScaleTransform(ActualWidth / 24, ActualHeight / 24));
        drawingContext.DrawDrawing(Drawing(NameKey, Foreground));
        drawingContext.Pop();
    }
}
