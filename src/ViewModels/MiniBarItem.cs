using System.Windows.Media;

namespace JALLETO.App.ViewModels;

/// <summary>
/// A tiny vertical bar for compact dashboard charts. Bar height is this
/// item's count relative to <see cref="MaxCount"/> within its own group.
/// </summary>
public class MiniBarItem
{
    public string Label { get; init; } = string.Empty;
    public int Count { get; init; }

    /// <summary>The group's max, for normalizing <see cref="BarHeight"/>.</summary>
    public double MaxCount { get; init; } = 1;

    /// <summary>
    /// LightColor moves each channel 55% toward white, so 100 becomes 185.
    /// </summary>
    public required Color Color { get; init; }

    /// <summary>A lighter tint of <see cref="Color"/>.</summary>
    public Color LightColor => Color.FromRgb(
        (byte)(Color.R + (255 - Color.R) * 0.55),
        (byte)(Color.G + (255 - Color.G) * 0.55),
        (byte)(Color.B + (255 - Color.B) * 0.55));

    /// <summary>
    /// A zero or negative max gives 0 instead of dividing. Count 3 of max 6 gives 25, and the
    /// height is capped at 50.
    /// </summary>
    public double BarHeight => MaxCount <= 0 ? 0 : Math.Clamp(Count / MaxCount, 0, 1) * 50;
}
