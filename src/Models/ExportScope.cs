namespace JALLETO.App.Models;

/// <summary>
/// Four values, All zero through Range three; an unset field holds All.
/// </summary>
public enum ExportScope
{
    All,
    First,
    Last,
    Range
}
