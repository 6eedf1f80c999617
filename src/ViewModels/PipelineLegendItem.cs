using System.Windows.Media;

namespace JALLETO.App.ViewModels;

/// <summary>One row in a pipeline's segment legend: a color, a name, and its share.</summary>
public class PipelineLegendItem
{
    public string Label { get; init; } = string.Empty;
    public int Count { get; init; }
    /// <summary>
    /// Supplied by the creator and not worked out from Count here.
    /// </summary>
    public double Percentage { get; init; }
    public required Brush Brush { get; init; }
}
