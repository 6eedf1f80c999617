/*
 * Pager entry: a page number, or null to show as an ellipsis.
 */
namespace JALLETO.App.Models;

public sealed class PageItem
{
    public int? PageNumber { get; init; }
    public bool IsCurrent { get; init; }
    public bool IsEllipsis => PageNumber is null;
    public string Display => PageNumber?.ToString() ?? "…";
}
