using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Markup;
using HtmlAgilityPack;

namespace JALLETO.App.Services;

/// <summary>
/// XAML (de)serialisation and HTML conversion for the rich-text mail compose /
/// template editors. XAML is the internal format (WPF's native, lossless FlowDocument
/// serialisation); HTML is the format used for sending and template saving.
/// Image inlines are converted to embedded PNG data URIs.
/// </summary>
public static class FlowDocumentHtmlConverter
{
    public static string SaveXaml(FlowDocument document)
    {
        using var stream = new MemoryStream();
        XamlWriter.Save(document, stream);
        // LoadXaml encodes the string back to UTF-8 bytes, so the pair round-trips.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public static FlowDocument LoadXaml(string xaml)
    {
        // Null or blank input yields one empty paragraph, the same document a parse failure gives.
        if (string.IsNullOrWhiteSpace(xaml))
        {
            return new FlowDocument(new Paragraph());
        }

        try
        {
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(xaml));
            // The cast throws when the root isn't a FlowDocument. That is caught below like any
            // parse error, so unreadable stored XAML is replaced by an empty document.
            return (FlowDocument)XamlReader.Load(stream);
        }
        catch
        {
            return new FlowDocument(new Paragraph());
        }
    }

    /// <summary>
    /// Plain text of the document.
    /// </summary>
    public static string ToPlainText(FlowDocument document)
    {
        // TrimEnd strips trailing whitespace and line breaks after the last block; leading
        // whitespace is kept.
        return new TextRange(document.ContentStart, document.ContentEnd).Text.TrimEnd();
    }

    /// <summary>
    /// Body-fragment HTML (no html/head/body wrapper) for a sent mail or saved template.
    /// </summary>
    public static string ToHtml(FlowDocument document)
    {
        var sb = new StringBuilder();
        // InlineStyle leaves out the Arial stack and 13px because this wrapper supplies them, so
        // change these defaults together with those checks.
        sb.Append("<div style=\"font-family:Arial,sans-serif;font-size:13px;color:#1F2430;\">");
        foreach (Block block in document.Blocks)
        {
            WriteBlock(sb, block);
        }
        sb.Append("</div>");
        return sb.ToString();
    }

    private static void WriteBlock(StringBuilder sb, Block block)
    {
        // Blocks other than Paragraph, List and Section produce no output, including Tables built
        // by FromHtml.
        switch (block)
        {
            case Paragraph paragraph:
                sb.Append($"<p style=\"margin:0 0 10px 0;text-align:{Align(paragraph.TextAlignment)};\">");
                foreach (Inline inline in paragraph.Inlines)
                {
                    WriteInline(sb, inline);
                }
                sb.Append("</p>");
                break;
            case List list:
                // Every marker style except Decimal is written as a bullet list.
                string tag = list.MarkerStyle == TextMarkerStyle.Decimal ? "ol" : "ul";
                sb.Append($"<{tag}>");
                foreach (ListItem item in list.ListItems)
                {
                    sb.Append("<li>");
                    foreach (Block child in item.Blocks)
                    {
                        // A paragraph's inlines go straight into the li without a p. Several
                        // paragraphs in one item run together.
                        if (child is Paragraph p)
                        {
                            foreach (Inline inline in p.Inlines)
                            {
                                WriteInline(sb, inline);
                            }
                        }
                        else
                        {
                            WriteBlock(sb, child);
                        }
                    }
                    sb.Append("</li>");
                }
                sb.Append($"</{tag}>");
                break;
            // A Section adds no element of its own; its children are written in place.
            case Section section:
                foreach (Block child in section.Blocks)
                {
                    WriteBlock(sb, child);
                }
                break;
        }
    }

    private static void WriteInline(StringBuilder sb, Inline inline)
    {
        switch (inline)
        {
            case Run run:
                string style = InlineStyle(run);
                string text = System.Net.WebUtility.HtmlEncode(run.Text);
                // The style is encoded as well as the text, because family names can carry quotes.
                sb.Append(style.Length > 0 ? $"<span style=\"{System.Net.WebUtility.HtmlEncode(style)}\">{text}</span>" : text);
                break;
            case Bold bold:
                sb.Append("<strong>");
                foreach (Inline child in bold.Inlines) WriteInline(sb, child);
                sb.Append("</strong>");
                break;
            case Italic italic:
                sb.Append("<em>");
                foreach (Inline child in italic.Inlines) WriteInline(sb, child);
                sb.Append("</em>");
                break;
            case Underline underline:
                sb.Append("<u>");
                foreach (Inline child in underline.Inlines) WriteInline(sb, child);
                sb.Append("</u>");
                break;
            case Hyperlink link:
                // A link with no URI keeps an anchor, pointing at "#".
                string href = link.NavigateUri?.ToString() ?? "#";
                sb.Append($"<a href=\"{System.Net.WebUtility.HtmlEncode(href)}\" style=\"color:#2E9C96;\">");
                foreach (Inline child in link.Inlines) WriteInline(sb, child);
                sb.Append("</a>");
                break;
            // Only Image controls with a BitmapSource are written. A bitmap that fails to encode
            // is left out with no placeholder.
            case InlineUIContainer { Child: System.Windows.Controls.Image { Source: BitmapSource bmp } }:
                string b64 = EncodeImageBase64(bmp);
                if (b64 != null)
                {
                    sb.Append($"<img src=\"data:image/png;base64,{b64}\" style=\"max-width:100%;\"/>");
                }
                break;
            case LineBreak:
                sb.Append("<br/>");
                break;
            // Bold, Italic, Underline and Hyperlink all derive from Span, so this case must stay
            // after them; placed earlier it would catch them first and their strong/em/u/a tags
            // would be lost.
            case Span span:
                // A generic Span carrying character formatting (font, size, colour) with
                // no text of its own - wrap its children in a styled element.
                string spanStyle = InlineStyle(span);
                if (spanStyle.Length > 0)
                {
                    sb.Append($"<span style=\"{System.Net.WebUtility.HtmlEncode(spanStyle)}\">");
                }
                foreach (Inline child in span.Inlines)
                {
                    WriteInline(sb, child);
                }
                if (spanStyle.Length > 0)
                {
                    sb.Append("</span>");
                }
                break;
        }
    }

    /// <summary>
    /// Builds an inline-CSS string for an inline's character formatting - font family,
    /// size, colour, bold/italic, underline. Returns an empty string if the inline uses
    /// entirely default formatting (so the common case stays unstyled).
    /// </summary>
    private static string InlineStyle(Inline inline)
    {
        var sb = new StringBuilder();

        // Weight, style and decorations are read as effective values, including ones inherited
        // from parents. A Run inside a Bold element therefore also gets font-weight:bold.
        // Foreground, family and size below read only local values.
        if (inline.FontWeight == FontWeights.Bold)
        {
            sb.Append("font-weight:bold;");
        }
        if (inline.FontStyle == FontStyles.Italic)
        {
            sb.Append("font-style:italic;");
        }
        // Any non-empty decoration collection, strikethrough included, is written as underline.
        if (inline.TextDecorations != null && inline.TextDecorations.Count > 0)
        {
            sb.Append("text-decoration:underline;");
        }

        // Foreground is inherited and always set (the editor's or a default brush), so only a
        // colour set on this inline is emitted; the rest takes the wrapper's or the link's colour.
        if (inline.ReadLocalValue(TextElement.ForegroundProperty) is SolidColorBrush fg)
        {
            sb.Append($"color:{ToHex(fg.Color)};");
        }

        // FontFamily is inherited, so only a family set explicitly on this inline is
        // emitted. Families the catalog doesn't know pass through as the bare family name;
        // the default stack is left out.
        if (inline.ReadLocalValue(TextElement.FontFamilyProperty) is FontFamily family)
        {
            string cssFamily = GmailFonts.CssStackForEditorFamily(family.Source);
            if (cssFamily == null)
            {
                sb.Append($"font-family:{family.Source};");
            }
            else if (!cssFamily.Equals(GmailFonts.DefaultCssStack, StringComparison.OrdinalIgnoreCase))
            {
                sb.Append($"font-family:{cssFamily};");
            }
        }

        // FontSize is inherited too: only a size set explicitly on this inline and
        // differing from the 13px default is emitted.
        if (inline.ReadLocalValue(TextElement.FontSizeProperty) is double sizeDip)
        {
            // 1 WPF DIP equals 1 CSS px (both 1/96 inch), so the value is used unchanged. The 0.01
            // tolerance treats, for example, 13.004 as the default.
            if (Math.Abs(sizeDip - GmailFonts.DefaultSizePx) > 0.01)
            {
                // Invariant culture so a de-DE / fr-FR user (decimal comma) doesn't get "13,33px".
                sb.Append($"font-size:{sizeDip.ToString("0.##", CultureInfo.InvariantCulture)}px;");
            }
        }

        return sb.ToString();
    }

    private static string Align(TextAlignment alignment) => alignment switch
    {
        TextAlignment.Center => "center",
        TextAlignment.Right => "right",
        TextAlignment.Justify => "justify",
        _ => "left"
    };

    /// <summary>
    /// Alpha is dropped: a half-transparent red #80FF0000 becomes #FF0000.
    /// </summary>
    private static string ToHex(System.Windows.Media.Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    private static string EncodeImageBase64(BitmapSource bmp)
    {
        // Any failure creating the frame or saving the PNG returns null, and the caller omits the
        // image.
        try
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            return Convert.ToBase64String(stream.ToArray());
        }
        catch
        {
            return null;
        }
    }

    // ---------------------------------------------------------------------
    // HTML import: a styled HTML template / signature back into the editor.
    //   p/div/h1..h6 -> Paragraph
    //   strong/b   -> Bold     em/i -> Italic     u -> Underline
    //   a          -> Hyperlink
    //   ul/ol/li   -> List / ListItem
    //   table      -> Table (with header-cell bold)
    //   img        -> dropped
    // ---------------------------------------------------------------------

    /// <summary>
    /// Converts an HTML document (a template or signature) into a WPF FlowDocument
    /// that can be loaded into the compose / signature editor.
    /// </summary>
    public static FlowDocument FromHtml(string html)
    {
        var document = new FlowDocument();

        var doc = new HtmlAgilityPack.HtmlDocument();
        doc.LoadHtml(html);

        // A fragment without a body element is walked from the document root.
        var body = doc.DocumentNode.SelectSingleNode("//body") ?? doc.DocumentNode;
        // One cursor is shared across top-level nodes, so adjacent text and inline elements join
        // the same paragraph.
        var paragraph = new Paragraph();

        foreach (HtmlNode child in body.ChildNodes)
        {
            WalkBlockLevel(document, ref paragraph, child, new FormatState());
        }

        // This final flush adds trailing content. An input with no content gets an empty paragraph
        // so the editor always has a block.
        FlushInto(document, ref paragraph);
        if (document.Blocks.Count == 0)
        {
            document.Blocks.Add(new Paragraph());
        }

        return document;
    }

    /// <summary>Format context accumulated while walking down the HTML tree.</summary>
    private record FormatState(
        bool Bold = false,
        bool Italic = false,
        bool Underline = false,
        Brush Foreground = null,
        FontFamily FontFamily = null,
        double? FontSize = null);

    /// <summary>
    /// Matching ignores case; both walkers drop these subtrees entirely.
    /// </summary>
    private static readonly HashSet<string> SkipTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "script", "style", "head", "meta", "link", "title"
    };

    private static readonly HashSet<string> BlockTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "p", "div", "h1", "h2", "h3", "h4", "h5", "h6"
    };

    /// <summary>
    /// Walks a block-level HTML node, adding finished blocks to the document and
    /// carrying the in-progress paragraph in <paramref name="cursor"/>. The cursor
    /// is shared so that an element like a div with both directly-appended bold and
    /// nested <c>p</c> children keeps text order in a single paragraph.
    /// </summary>
    private static void WalkBlockLevel(
        FlowDocument doc, ref Paragraph cursor, HtmlNode node, FormatState fmt)
    {
        switch (node.NodeType)
        {
            case HtmlNodeType.Comment:
                return;
            case HtmlNodeType.Text:
                // Source formatting (newlines and indentation between blocks) before any content
                // of the paragraph is dropped, or it would flush as a blank paragraph. &nbsp; is
                // still encoded here, so <p>&nbsp;</p> keeps its blank line.
                if (cursor.Inlines.Count == 0 && string.IsNullOrWhiteSpace(node.InnerText)) return;
                WalkInline(cursor.Inlines, node, fmt);
                return;
            case HtmlNodeType.Element:
                break;
            default:
                return;
        }

        string tag = node.Name.ToLowerInvariant();
        if (SkipTags.Contains(tag))
        {
            return; // drop content that isn't message body
        }

        // Table: flush the current paragraph first so text order is preserved
        // (text before the table stays above it, text after opens a new paragraph).
        if (tag == "table")
        {
            FlushInto(doc, ref cursor);
            AppendTable(doc, node, fmt);
            return;
        }

        // List.
        if (tag is "ul" or "ol")
        {
            FlushInto(doc, ref cursor);
            AppendList(doc, node, ordered: tag == "ol", fmt);
            return;
        }

        // Line break.
        if (tag == "br")
        {
            // A br at block level stays inside the current paragraph as a LineBreak rather than
            // starting a new paragraph.
            cursor.Inlines.Add(new LineBreak());
            return;
        }

        // Block-level container (p, div, heading): flush any preceding content,
        // then render its contents inline into a fresh paragraph context.
        if (BlockTags.Contains(tag))
        {
            FlushInto(doc, ref cursor);
            // Only the block's style attribute is applied; headings get no size or weight of their
            // own.
            FormatState blockState = ApplyStyle(fmt, node.GetAttributeValue("style", string.Empty));

            foreach (HtmlNode child in node.ChildNodes)
            {
                WalkBlockLevel(doc, ref cursor, child, blockState);
            }
            // The closing flush makes text after the block start a new paragraph.
            FlushInto(doc, ref cursor);
            return;
        }

        // Inline-only element (span, font, b, i, ...) at block level:
        // append its content to the current paragraph under the accumulated format.
        WalkInline(cursor.Inlines, node, fmt);
    }

    /// <summary>
    /// Moves a non-empty paragraph into the document and starts a fresh one.
    /// </summary>
    private static void FlushInto(FlowDocument doc, ref Paragraph cursor)
    {
        // Empty paragraphs are never added, so an empty <p></p> leaves no blank line.
        if (cursor.Inlines.Count > 0)
        {
            doc.Blocks.Add(cursor);
        }
        cursor = new Paragraph();
    }

    private static void WalkInline(InlineCollection target, HtmlNode node, FormatState fmt)
    {
        if (node.NodeType == HtmlNodeType.Comment)
        {
            return;
        }

        if (node.NodeType == HtmlNodeType.Text)
        {
            // HtmlAgilityPack leaves entities encoded in text nodes, so decode before collapsing.
            // "&nbsp;&nbsp;" becomes two U+00A0 characters, which \s matches, so the result is a
            // single space.
            string raw = System.Net.WebUtility.HtmlDecode(node.InnerText);
            // Whitespace is collapsed per text node and not trimmed, so "a " and " b" in adjacent
            // nodes keep both spaces.
            string text = CollapseWhitespace(raw);
            if (text.Length > 0)
            {
                target.Add(CreateRun(text, fmt));
            }
            return;
        }

        if (node.NodeType != HtmlNodeType.Element)
        {
            return;
        }

        string tag = node.Name.ToLowerInvariant();
        if (SkipTags.Contains(tag)) return;

        switch (tag)
        {
            case "br":
                target.Add(new LineBreak());
                return;

            case "img":
                // dropped silently.
                return;

            case "a":
                var link = new Hyperlink();
                // A relative, empty or malformed href leaves NavigateUri unset while keeping the
                // link text.
                if (Uri.TryCreate(node.GetAttributeValue("href", string.Empty), UriKind.Absolute, out Uri uri))
                {
                    link.NavigateUri = uri;
                }
                FormatState linkState = ApplyTagFormat(fmt, tag, node);
                foreach (HtmlNode child in node.ChildNodes) WalkInline(link.Inlines, child, linkState);
                // An anchor with no text, such as one wrapping only an img, is dropped.
                if (link.Inlines.Count > 0) target.Add(link);
                return;
        }

        // Generic inline element - bold/italic/underline/font/span.
        FormatState state = ApplyTagFormat(fmt, tag, node);

        // div/p at inline level acts as a soft break
        if (BlockTags.Contains(tag) && target.Count > 0)
        {
            target.Add(new LineBreak());
        }

        foreach (HtmlNode child in node.ChildNodes)
        {
            WalkInline(target, child, state);
        }
    }

    /// <summary>
    /// Builds a WPF Table from an html &lt;table&gt; node. rowspan is ignored.
    /// </summary>
    private static void AppendTable(FlowDocument doc, HtmlNode tableNode, FormatState fmt)
    {
        // Descendants also finds rows inside thead/tbody and inside nested tables. Those nested
        // rows are flattened into this table.
        var rows = tableNode.Descendants("tr").ToList();
        if (rows.Count == 0) return;

        var table = new Table { CellSpacing = 0 };
        var group = new TableRowGroup();
        table.RowGroups.Add(group);

        // Cells are counted, not colspans. Math.Max keeps at least one column when no row has
        // td/th.
        int columnCount = rows.Max(tr => tr.ChildNodes.Count(n => n.Name is "td" or "th"));
        for (int i = 0; i < Math.Max(1, columnCount); i++)
        {
            table.Columns.Add(new TableColumn());
        }

        var borderBrush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(208, 211, 218));

        foreach (var tr in rows)
        {
            var row = new TableRow();
            foreach (var cell in tr.ChildNodes.Where(n => n.Name is "td" or "th"))
            {
                // Header cells start bold. The cell's style attribute is applied on top of that.
                FormatState cellFmt = cell.Name == "th"
                    ? fmt with { Bold = true }
                    : fmt;
                FormatState styled = ApplyStyle(cellFmt, cell.GetAttributeValue("style", string.Empty));

                var paragraph = new Paragraph { Margin = new Thickness(0) };
                foreach (var child in cell.ChildNodes)
                {
                    WalkInline(paragraph.Inlines, child, styled);
                }
                // Blank cells still get one Run, so every cell has an inline.
                if (paragraph.Inlines.Count == 0)
                {
                    paragraph.Inlines.Add(new Run(string.Empty));
                }

                var tableCell = new TableCell(paragraph) { BorderBrush = borderBrush, BorderThickness = new Thickness(0.6), Padding = new Thickness(6, 4, 6, 4) };
                // A missing, unparsable or ≤1 colspan leaves the default. colspan="3" spans three
                // columns.
                if (int.TryParse(cell.GetAttributeValue("colspan", "1"), out int colspan) && colspan > 1)
                {
                    tableCell.ColumnSpan = colspan;
                }

                row.Cells.Add(tableCell);
            }

            group.Rows.Add(row);
        }

        doc.Blocks.Add(table);
    }

    private static void AppendList(FlowDocument doc, HtmlNode listNode, bool ordered, FormatState fmt)
    {
        var list = new List { MarkerStyle = ordered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc };
        // Only direct li children become items. A ul/ol nested inside an li is walked inline, so
        // its items join the parent item's text.
        foreach (var li in listNode.Elements("li"))
        {
            var paragraph = new Paragraph();
            foreach (var child in li.ChildNodes)
            {
                WalkInline(paragraph.Inlines, child, fmt);
            }
            if (paragraph.Inlines.Count == 0)
            {
                paragraph.Inlines.Add(new Run(string.Empty));
            }
            list.ListItems.Add(new ListItem(paragraph));
        }

        // A list with no li elements adds no block.
        if (list.ListItems.Count > 0)
        {
            doc.Blocks.Add(list);
        }
    }

    private static Run CreateRun(string text, FormatState fmt)
    {
        var run = new Run(text);
        if (fmt.Bold) run.FontWeight = FontWeights.Bold;
        if (fmt.Italic) run.FontStyle = FontStyles.Italic;
        if (fmt.Underline) run.TextDecorations = System.Windows.TextDecorations.Underline;
        if (fmt.Foreground != null) run.Foreground = fmt.Foreground;
        if (fmt.FontFamily != null) run.FontFamily = fmt.FontFamily;
        // A zero or negative size is ignored rather than assigned.
        if (fmt.FontSize is double size && size > 0) run.FontSize = size;
        return run;
    }

    private static FormatState ApplyTagFormat(FormatState fmt, string tag, HtmlNode node)
    {
        switch (tag)
        {
            case "b":
            case "strong":
                fmt = fmt with { Bold = true };
                break;
            case "i":
            case "em":
                fmt = fmt with { Italic = true };
                break;
            case "u":
                fmt = fmt with { Underline = true };
                break;
        }
        // The style attribute is applied after the tag's own flag. ApplyStyle only ever turns
        // flags on, so <b style="font-weight:normal"> stays bold.
        return ApplyStyle(fmt, node.GetAttributeValue("style", string.Empty));
    }

    /// <summary>
    /// Folds the inline CSS of a style attribute into the accumulated format state.
    /// Understood: font-weight, font-style, text-decoration, color, font-family, font-size.
    /// </summary>
    private static FormatState ApplyStyle(FormatState fmt, string styleAttr)
    {
        if (string.IsNullOrWhiteSpace(styleAttr)) return fmt;

        foreach (var declaration in styleAttr.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting at the first colon only keeps colons inside the value.
            var parts = declaration.Split(':', 2);
            if (parts.Length != 2) continue;

            string prop = parts[0].Trim().ToLowerInvariant();
            string val = parts[1].Trim();

            switch (prop)
            {
                case "font-weight":
                    // Numeric weights of 600 and up count as bold: 700 is bold, 500 is not.
                    if (val.Equals("bold", StringComparison.OrdinalIgnoreCase) || (int.TryParse(val, out int weight) && weight >= 600))
                    {
                        fmt = fmt with { Bold = true };
                    }
                    break;
                case "font-style":
                    if (val.Equals("italic", StringComparison.OrdinalIgnoreCase) || val.Equals("oblique", StringComparison.OrdinalIgnoreCase))
                    {
                        fmt = fmt with { Italic = true };
                    }
                    break;
                case "text-decoration":
                case "text-decoration-line":
                    if (val.Contains("underline", StringComparison.OrdinalIgnoreCase))
                    {
                        fmt = fmt with { Underline = true };
                    }
                    break;
                case "color":
                    if (TryParseCssColor(val, out System.Windows.Media.Color color))
                    {
                        fmt = fmt with { Foreground = new System.Windows.Media.SolidColorBrush(color) };
                    }
                    break;
                case "font-family":
                    // Only the first family of a stack is used, quotes removed: "'Segoe UI',
                    // Arial" gives Segoe UI.
                    string family = val.Split(',')[0].Trim().Trim('\'', '"');
                    if (!string.IsNullOrEmpty(family))
                    {
                        fmt = fmt with { FontFamily = new System.Windows.Media.FontFamily(family) };
                    }
                    break;
                case "font-size":
                    if (TryParseCssFontSize(val, out double px))
                    {
                        fmt = fmt with { FontSize = px };
                    }
                    break;
            }
        }
        return fmt;
    }

    private static bool TryParseCssColor(string val, out System.Windows.Media.Color color)
    {
        color = default;
        val = val.Trim();
        try
        {
            if (val.StartsWith("rgb", StringComparison.OrdinalIgnoreCase))
            {
                // Only the first three components are read, so rgba(255,0,0,0.5) gives opaque red.
                // Percentage components fail the byte parse and return false.
                string inner = val[(val.IndexOf('(') + 1)..].TrimEnd(')');
                string[] comps = inner.Split(',');
                if (comps.Length >= 3
                    && byte.TryParse(comps[0].Trim(), out byte r)
                    && byte.TryParse(comps[1].Trim(), out byte g)
                    && byte.TryParse(comps[2].Trim(), out byte b))
                {
                    color = System.Windows.Media.Color.FromRgb(r, g, b);
                    return true;
                }
            }
            else if (System.Windows.Media.ColorConverter.ConvertFromString(val) is System.Windows.Media.Color parsed)
            {
                color = parsed;
                return true;
            }
        }
        catch
        {
        }
        return false;
    }

    private static bool TryParseCssFontSize(string val, out double px)
    {
        px = 0;
        val = val.Trim().ToLowerInvariant();
        // Value in CSS px.
        if (val.EndsWith("px") && double.TryParse(val[..^2], NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedPx)) { px = parsedPx; return true; }
        // Value in CSS pt: 1pt = 96/72 px.
        if (val.EndsWith("pt") && double.TryParse(val[..^2], NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedPt)) { px = parsedPt * 96d / 72d; return true; }
        // Units other than px and pt, such as em, % or keywords, are not parsed; the size stays
        // inherited. For example, 12pt gives 16px.
        return false;
    }

    private static string CollapseWhitespace(string text)
    {
        return System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ");
    }
}
