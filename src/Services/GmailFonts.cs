using System;
using System.Collections.Generic;
using System.Linq;

namespace JALLETO.App.Services;

/// <summary>
/// The built-in Gmail font list. Each entry has three names:
///   • DisplayName  — the name shown to the user for the font.
///   • EditorFamily — the CSS "font-family" used to render the font in the editor.
///   • CssStack     — the font-family stack written into the HTML of the message, with fallbacks.
/// <see cref="DefaultSizePx"/> is the default font size in pixels.
/// </summary>
public static class GmailFonts
{
    /// <summary>One Gmail font: its three names (see the class summary for what each one does).</summary>
    public sealed record Entry(string DisplayName, string EditorFamily, string CssStack);

    /// <summary>All fonts in Gmail's order.</summary>
    public static readonly IReadOnlyList<Entry> All = new[]
    {
        new Entry("Sans Serif",      "Arial",           "Arial, sans-serif"),
        new Entry("Serif",           "Times New Roman", "'Times New Roman', Times, serif"),
        new Entry("Fixed Width",     "Courier New",     "'Courier New', Courier, monospace"),
        new Entry("Wide",            "Arial",           "Arial, Helvetica, sans-serif"),
        new Entry("Narrow",          "Arial Narrow",    "'Arial Narrow', Arial, sans-serif"),
        new Entry("Comic Sans MS",   "Comic Sans MS",   "'Comic Sans MS', cursive"),
        new Entry("Garamond",        "Garamond",        "Garamond, 'Times New Roman', serif"),
        new Entry("Georgia",         "Georgia",         "Georgia, serif"),
        new Entry("Tahoma",          "Tahoma",          "Tahoma, sans-serif"),
        new Entry("Trebuchet MS",    "Trebuchet MS",    "'Trebuchet MS', sans-serif"),
        new Entry("Verdana",         "Verdana",         "Verdana, sans-serif")
    };

    /// <summary>
    /// These defaults repeat the first entry of All by hand, so change them together with that
    /// entry.
    /// </summary>
    public const string DefaultDisplayName = "Sans Serif";
    /// <summary>
    /// Arial also backs "Wide", so CssStackForEditorFamily("Arial") returns the first match,
    /// "Arial, sans-serif", and never Wide's "Arial, Helvetica, sans-serif".
    /// </summary>
    public const string DefaultEditorFamily = "Arial";
    public const string DefaultCssStack = "Arial, sans-serif";
    /// <summary>
    /// Pixels, not points.
    /// </summary>
    public const double DefaultSizePx = 13;

    /// <summary>
    /// The match ignores case, so "serif" finds "Serif". A null or unknown name gives null instead
    /// of throwing.
    /// </summary>
    public static Entry? ByDisplayName(string displayName) =>
        displayName is null ? null : All.FirstOrDefault(e => e.DisplayName.Equals(displayName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Reverse map for restoring a saved font: CSS family → CssStack, or null when the
    /// family is blank or not in the table.</summary>
    public static string? CssStackForEditorFamily(string familySource) =>
        string.IsNullOrWhiteSpace(familySource)
            ? null
            : All.FirstOrDefault(e => e.EditorFamily.Equals(familySource, StringComparison.OrdinalIgnoreCase))?.CssStack;
}
