namespace JALLETO.App.Models;

/// <summary>
/// What the export dialog asked for: the file format and which rows. <paramref name="Count"/> serves
/// the First and Last scopes; the range is 1-based and inclusive.
/// </summary>
public record ExportOptions(ExportFormat Format, ExportScope Scope, int Count, int RangeStart, int RangeEnd);
