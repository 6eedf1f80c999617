using System.Windows.Media;

namespace JALLETO.App.ViewModels;

/// <summary>
/// A single vertical bar in a KPI bar chart. The same shape works for
/// both the open-rate chart and the delivery-status chart — the caller
/// supplies the percentage and color, the chart just draws bars based on
/// their computed heights.
/// </summary>
public class ChartBar
{
    public string Label { get; init; } = string.Empty;

    /// <summary>0–100. Drives both the rendered height (relative to the chart) and the percentage text.</summary>
    public double Percentage { get; init; }

    /// <summary>The fill color of the bar — typically the same color used for the chart's dots and list rows so the visual meaning is consistent.</summary>
    public required Color Color { get; init; }

    /// <summary>Max bar height in pixels, reached at 100%.</summary>
    public double MaxBarHeight { get; init; } = 120;

    /// <summary>Lightened variant of <see cref="Color"/> used for the bar's upper portion — a soft "empty" preview that fills up to bar height.</summary>
    public Color LightColor
    {
        // Each channel c becomes c + (255 − c) × 0.55, and the byte cast truncates it: 0 gives
        // 140, 200 gives 230, and 255 stays 255, so the result never exceeds 255. FromRgb always
        // returns a fully opaque color, so any alpha on Color is dropped.
        get
        {
            // Mix the color ~55% toward white. Keeps the hue recognizable but
            // reads as "lighter version of the same color" instead of "faded".
            return Color.FromRgb(
                (byte)(Color.R + (255 - Color.R) * 0.55),
                (byte)(Color.G + (255 - Color.G) * 0.55),
                (byte)(Color.B + (255 - Color.B) * 0.55));
        }
    }

    /// <summary>The amount of pixels the filled portion should occupy. The percentage is clamped to 0–100 so a bar never overflows MaxBarHeight.</summary>
    public double BarHeight => Math.Clamp(Percentage, 0, 100) / 100.0 * MaxBarHeight;

    /// <summary>"42%" — pre-formatted for binding so the View doesn't need a converter.</summary>
    public string DisplayPercent => $"{Percentage:F0}%";
}
