/*
 * Attached SourceText property that rebuilds a RichTextBox's document on each change as a single
 * paragraph. Dollar amounts are shown in bold green, negotiation keywords in bold amber, and the
 * text between matches is kept as plain runs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Text.RegularExpressions;

namespace JALLETO.App.Behaviors;

/// <summary>
/// Lightweight syntax highlighter for thread messages.
/// Highlights price tokens and common negotiation keywords in preview text.
/// </summary>
public static class RichTextHighlighter
{
    public static readonly DependencyProperty SourceTextProperty =
        DependencyProperty.RegisterAttached(
            "SourceText",
            typeof(string),
            typeof(RichTextHighlighter),
            new PropertyMetadata(string.Empty, OnSourceTextChanged));

    private static readonly Regex PriceRegex = new(@"\$\s?\d[\d,]*(\.\d+)?", RegexOptions.Compiled);
    private static readonly Regex KeywordRegex = new(
        @"\b(accept(ed)?|reject(ed)?|urgent|deadline|final offer|counter[\s-]?offer)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Price and keyword alternatives are combined in one pattern, so a single left-to-right pass
    /// yields non-overlapping tokens in order; each match is then re-tested against PriceRegex to
    /// pick its colour.
    /// </summary>
    private static readonly Regex TokenRegex = new(
        @"(\$\s?\d[\d,]*(\.\d+)?)|(\b(accept(ed)?|reject(ed)?|urgent|deadline|final offer|counter[\s-]?offer)\b)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly SolidColorBrush PriceBrush = new(Color.FromRgb(0x18, 0xb3, 0x68));
    private static readonly SolidColorBrush KeywordBrush = new(Color.FromRgb(0xf0, 0xa7, 0x3c));

    public static void SetSourceText(DependencyObject element, string value)
        => element.SetValue(SourceTextProperty, value);

    public static string GetSourceText(DependencyObject element)
        => (string)element.GetValue(SourceTextProperty);

    private static void OnSourceTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not RichTextBox rtb)
        {
            return;
        }

        // A null value yields an empty paragraph.
        string source = e.NewValue as string ?? string.Empty;
        var paragraph = new Paragraph { Margin = new Thickness(0) };
        int cursor = 0;

        // Example: "Offer $1,200 final offer" gives the runs "Offer ", "$1,200" in green, " " and
        // "final offer" in amber.
        foreach (Match match in TokenRegex.Matches(source))
        {
            if (match.Index > cursor)
            {
                paragraph.Inlines.Add(new Run(source[cursor..match.Index]));
            }

            bool isPrice = PriceRegex.IsMatch(match.Value);
            var run = new Run(match.Value)
            {
                FontWeight = FontWeights.Bold,
                Foreground = isPrice ? PriceBrush : KeywordBrush
            };

            paragraph.Inlines.Add(run);
            cursor = match.Index + match.Length;
        }

        if (cursor < source.Length)
        {
            paragraph.Inlines.Add(new Run(source[cursor..]));
        }

        // The whole document is replaced on every change, so anything typed into the box is
        // discarded the next time SourceText changes.
        rtb.Document = new FlowDocument(paragraph)
        {
            PagePadding = new Thickness(0)
        };
    }
}
