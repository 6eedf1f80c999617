// Stand-in for CartesianChart of the LiveChartsCore.SkiaSharpView.WPF package, which this machine's
// NuGet does not serve. It takes the same Series/XAxes/YAxes as the real control and draws each
// series' values as plain points joined by a line, from zero up to the largest value; a single value is
// one point in the middle. Axes are held, not drawn.
using System.Collections;
using System.Windows;
using System.Windows.Media;
using LiveChartsCore.Kernel.Sketches;

namespace LiveChartsCore.SkiaSharpView.WPF;

/// <summary>A cartesian chart: its series drawn over the X and Y axes.</summary>
public class CartesianChart : FrameworkElement
{
    public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
        nameof(Series), typeof(IEnumerable<ISeries>), typeof(CartesianChart),
        new FrameworkPropertyMetadata(Array.Empty<ISeries>(), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty XAxesProperty = DependencyProperty.Register(
        nameof(XAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart),
        new FrameworkPropertyMetadata(Array.Empty<ICartesianAxis>(), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty YAxesProperty = DependencyProperty.Register(
        nameof(YAxes), typeof(IEnumerable<ICartesianAxis>), typeof(CartesianChart),
        new FrameworkPropertyMetadata(Array.Empty<ICartesianAxis>(), FrameworkPropertyMetadataOptions.AffectsRender));

    public IEnumerable<ISeries> Series
    {
        get => (IEnumerable<ISeries>)GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    public IEnumerable<ICartesianAxis> XAxes
    {
        get => (IEnumerable<ICartesianAxis>)GetValue(XAxesProperty);
        set => SetValue(XAxesProperty, value);
    }

    public IEnumerable<ICartesianAxis> YAxes
    {
        get => (IEnumerable<ICartesianAxis>)GetValue(YAxesProperty);
        set => SetValue(YAxesProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var pen = new Pen(Brushes.SeaGreen, 2);
        foreach (var series in Series ?? [])
        {
            var values = (series.Values ?? Array.Empty<object>()).Cast<object>()
                .Select(v => v is IConvertible c ? c.ToDouble(null) : 0).ToList();
            if (values.Count == 0) continue;
            var max = Math.Max(1, values.Max());
            var points = values.Select((v, i) => new Point(
                values.Count == 1 ? ActualWidth / 2 : ActualWidth * i / (values.Count - 1), ActualHeight * (1 - v / max))).ToList();
            for (var i = 0; i < points.Count; i++)
            {
                dc.DrawEllipse(pen.Brush, null, points[i], 3, 3);
                if (i > 0) dc.DrawLine(pen, points[i - 1], points[i]);
            }
        }
    }
}
