// Stand-in for PieChart of the LiveChartsCore.SkiaSharpView.WPF package, which this machine's NuGet
// does not serve. It takes the same Series as the real control and draws one slice per series, sized
// by the sum of its values, filled with its solid paint's colour, with the series' inner radius cut out.
using System.Windows;
using System.Windows.Media;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView.Painting;

namespace LiveChartsCore.SkiaSharpView.WPF;

/// <summary>A pie (or donut) chart: one slice per series.</summary>
public class PieChart : FrameworkElement
{
    public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
        nameof(Series), typeof(IEnumerable<ISeries>), typeof(PieChart),
        new FrameworkPropertyMetadata(Array.Empty<ISeries>(), FrameworkPropertyMetadataOptions.AffectsRender));

    public IEnumerable<ISeries> Series
    {
        get => (IEnumerable<ISeries>)GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var slices = (Series ?? []).Select(s => (Series: s, Value: (s.Values ?? Array.Empty<object>()).Cast<object>()
            .Sum(v => v is IConvertible c ? c.ToDouble(null) : 0))).ToList();
        var total = slices.Sum(s => s.Value);
        if (total <= 0) return;

        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        var radius = Math.Min(ActualWidth, ActualHeight) / 2;
        // A donut's hole: the largest inner radius (in pixels) the series ask for.
        var inner = Math.Min(radius, slices.Max(s => (s.Series as IPieSeries)?.InnerRadius ?? 0));
        var hole = new EllipseGeometry(center, inner, inner);
        var angle = -Math.PI / 2;
        foreach (var (series, value) in slices)
        {
            var sweep = 2 * Math.PI * value / total;
            var color = (series as IStrokedAndFilled)?.Fill is SolidColorPaint paint
                ? Color.FromArgb(paint.Color.Alpha, paint.Color.Red, paint.Color.Green, paint.Color.Blue)
                : Colors.Gray;
            // A full circle cannot be one arc, so a lone slice is drawn as an ellipse.
            Geometry geometry = sweep >= 2 * Math.PI - 1e-9
                ? new EllipseGeometry(center, radius, radius)
                : new PathGeometry([new PathFigure(center,
                [
                    new LineSegment(At(center, radius, angle), true),
                    new ArcSegment(At(center, radius, angle + sweep), new Size(radius, radius), 0,
                        sweep > Math.PI, SweepDirection.Clockwise, true)
                ], true)]);
            dc.DrawGeometry(new SolidColorBrush(color), null,
                Geometry.Combine(geometry, hole, GeometryCombineMode.Exclude, null));
            angle += sweep;
        }
    }

    private static Point At(Point center, double radius, double angle) =>
        new(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle));
}
