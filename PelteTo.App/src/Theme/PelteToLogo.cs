using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PelteTo.App.Theme;

/// <summary>Draws the app logo: a rounded-square periwinkle badge with two
/// overlapping white rings whose crossings are cut by arcs so they interlock.</summary>
public static class PelteToLogo
{
    public static BitmapSource Render(int size)
    {
        double s = size;

        var badge = new LinearGradientBrush(
            Color.FromRgb(91, 103, 202),   // #5B67CA
            Color.FromRgb(74, 85, 162),    // #4A55A2
            new Point(0, 0), new Point(0, 1));
        // Frozen brushes and pens can be shared and drawn without change tracking.
        badge.Freeze();

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // Rounded-square background
            double corner = 0.225 * s;
            dc.DrawRoundedRectangle(badge, null, new Rect(0, 0, s, s), corner, corner);

            double r = 0.185 * s;             // ring radius
            double strokeWidth = 0.115 * s;

            Pen ThinPen(Brush brush) => Frozen(new Pen(brush, strokeWidth)
            {
                StartLineCap = PenLineCap.Square,
                EndLineCap = PenLineCap.Square,
            });
            // Wider than the ring stroke so the gap arc fully covers the ring beneath, edges
            // included.
            Pen WidePen(Brush brush) => Frozen(new Pen(brush, strokeWidth * 1.75)
            {
                StartLineCap = PenLineCap.Square,
                EndLineCap = PenLineCap.Square,
            });

            double cLeft = 0.385 * s;   // upper-left ring center
            double cRight = 0.615 * s;  // lower-right ring center

            var white = Brushes.White;

            // The two rings.
            dc.DrawEllipse(null, ThinPen(white), new Point(cLeft, cLeft), r, r);
            dc.DrawEllipse(null, ThinPen(white), new Point(cRight, cRight), r, r);

            // At each crossing a wide badge-coloured arc cuts a gap,
            // then a thin white arc redraws the ring on top.
            dc.DrawGeometry(null, WidePen(badge), Arc(cLeft, r, 14, -58));
            // The white arc is shorter than the cut on both ends, leaving a visible gap where the
            // other ring passes.
            dc.DrawGeometry(null, ThinPen(white), Arc(cLeft, r, 22, -74));

            dc.DrawGeometry(null, WidePen(badge), Arc(cRight, r, -166, -60));
            dc.DrawGeometry(null, ThinPen(white), Arc(cRight, r, -158, -76));
        }

        // 96 DPI makes one device-independent unit equal one pixel, so the drawing fills exactly
        // size by size.
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    static Pen Frozen(Pen pen)
    {
        pen.Freeze();
        return pen;
    }

    /// <summary>Arc on a circle centred at (center, center); angles in degrees,
    /// counter-clockwise, with the Y axis flipped for screen space.</summary>
    static Geometry Arc(double center, double r, double startDeg, double extentDeg)
    {
        Point At(double deg)
        {
            double rad = deg * Math.PI / 180.0;
            // Y is subtracted because screen Y grows downward, so positive angles go
            // counter-clockwise on screen.
            return new Point(center + r * Math.Cos(rad), center - r * Math.Sin(rad));
        }

        var g = new StreamGeometry();
        using (var sg = g.Open())
        {
            sg.BeginFigure(At(startDeg), false, false);
            sg.ArcTo(At(startDeg + extentDeg),
                new Size(r, r), 0, Math.Abs(extentDeg) > 180, extentDeg < 0
                    ? SweepDirection.Clockwise
                    : SweepDirection.Counterclockwise, true, false);
        }
        g.Freeze();
        return g;
    }
}
