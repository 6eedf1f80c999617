/*
 * Hosts the rich-text template editor and keeps it in step with the TemplatesViewModel supplied as
 * DataContext. The view model's property changes drive the view: opening the editor loads the
 * stored body XAML, opening the preview or toggling Desktop/Mobile re-renders a XAML copy, and
 * subject or body edits re-run the deliverability check, whose results are pushed back into the
 * view model. Toolbar handlers apply fonts, sizes, colours, links, images and "{{key}}" tokens
 * directly to BodyEditor. HTML pastes are converted to a FlowDocument before insertion, and saving
 * serialises the editor back into EditorBodyXaml before the save command runs.
 */
using JALLETO.App.Models;
using JALLETO.App.Services;
using JALLETO.App.ViewModels;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using WpfColorConverter = System.Windows.Media.ColorConverter;

namespace JALLETO.App.Views;

public partial class TemplatesView : UserControl
{
    /// <summary>
    /// The view model currently subscribed to; it is kept so its handler can be detached when
    /// DataContext changes.
    /// </summary>
    private TemplatesViewModel? _vm;

    public TemplatesView()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;

        // Registered on BodyEditor so the HTML handler runs before the default paste and can
        // cancel it.
        DataObject.AddPastingHandler(BodyEditor, OnBodyEditorPasting);

        // Recompute the deliverability warning live as the user types.
        BodyEditor.TextChanged += (_, _) => RefreshDeliverability();
    }

    // Intercept HTML pastes and convert them ourselves via the HTML converter.
    private void OnBodyEditorPasting(object sender, DataObjectPastingEventArgs e)
    {
        // Pastes without an HTML format are left to RichTextBox's default handling.
        if (!e.DataObject.GetDataPresent(DataFormats.Html))
        {
            return;
        }

        string? html = e.DataObject.GetData(DataFormats.Html) as string;
        if (html == null)
        {
            return;
        }

        try
        {
            // Only the fragment between the clipboard markers is converted, so the surrounding
            // clipboard header and html/body wrapper are not included.
            FlowDocument pastedDoc = FlowDocumentHtmlConverter.FromHtml(ExtractHtmlFragment(html));
            InsertFlowDocumentAtCaret(BodyEditor, pastedDoc);
            // The default paste is cancelled only when both conversion and insertion succeed; any
            // exception leaves it in place.
            e.CancelCommand();
        }
        catch
        {
            // Fall through to the default paste behavior.
        }
    }

    /// <summary>
    /// The Windows clipboard HTML format wraps the copied markup in marker comments. For example,
    /// "...&lt;!--StartFragment--&gt;&lt;b&gt;Hi&lt;/b&gt;&lt;!--EndFragment--&gt;..." yields
    /// "&lt;b&gt;Hi&lt;/b&gt;".
    /// </summary>
    private static string ExtractHtmlFragment(string clipboardHtml)
    {
        int start = clipboardHtml.IndexOf("<!--StartFragment-->", StringComparison.OrdinalIgnoreCase);
        int end = clipboardHtml.IndexOf("<!--EndFragment-->", StringComparison.OrdinalIgnoreCase);
        // If either marker is missing, or the end marker comes before the start, the whole
        // clipboard string is returned unchanged.
        if (start >= 0 && end > start)
        {
            int contentStart = start + "<!--StartFragment-->".Length;
            return clipboardHtml.Substring(contentStart, end - contentStart);
        }
        return clipboardHtml;
    }

    private static void InsertFlowDocumentAtCaret(RichTextBox editor, FlowDocument sourceDoc)
    {
        // The content is moved as XAML through a stream, because TextRange.Load replaces a range
        // with serialised content rather than taking another document's blocks.
        using var ms = new MemoryStream();
        new TextRange(sourceDoc.ContentStart, sourceDoc.ContentEnd).Save(ms, DataFormats.Xaml);
        // The stream is rewound after Save; otherwise Load would start reading at the end.
        ms.Position = 0;

        // A non-empty selection is replaced by the pasted content, while an empty selection
        // inserts at the caret.
        TextRange target = editor.Selection.IsEmpty
            ? new TextRange(editor.CaretPosition, editor.CaretPosition)
            : editor.Selection;
        target.Load(ms, DataFormats.Xaml);
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_vm != null)
        {
            // The old view model is detached so it no longer drives this view and is not
            // subscribed twice if it returns.
            _vm.PropertyChanged -= OnVmPropertyChanged;
        }

        _vm = e.NewValue as TemplatesViewModel;

        if (_vm != null)
        {
            _vm.PropertyChanged += OnVmPropertyChanged;
        }
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_vm == null)
        {
            return;
        }

        // The list is disabled while the editor is open, so another template is only opened
        // after a close or save and always goes through the reload below.
        TemplateListPanel.IsEnabled = !_vm.IsEditorOpen;
        // Only the transition to open reloads the body; closing the editor leaves the document as
        // it is.
        bool editorOpening = e.PropertyName == nameof(TemplatesViewModel.IsEditorOpen) && _vm.IsEditorOpen;

        if (editorOpening)
        {
            // Load whichever body is currently being edited (an existing template's stored XAML,
            // or a brand-new blank body when "+ New Template" was clicked).
            BodyEditor.Document = FlowDocumentHtmlConverter.LoadXaml(_vm.EditorBodyXaml);
            RefreshDeliverability();
            return;
        }

        if (e.PropertyName == nameof(TemplatesViewModel.IsPreviewOpen) && _vm.IsPreviewOpen)
        {
            RefreshPreview();
            return;
        }

        // Re-render the preview when the user toggles the Desktop/Mobile button.
        if (e.PropertyName == nameof(TemplatesViewModel.IsMobilePreview) && _vm.IsPreviewOpen)
        {
            RefreshPreview();
            return;
        }

        if (e.PropertyName == nameof(TemplatesViewModel.EditorSubject))
        {
            RefreshDeliverability();
        }
    }

    /// <summary>
    /// Changes made to the preview never reach BodyEditor, because the preview gets its own copy.
    /// </summary>
    private void RefreshPreview()
    {
        // Round-trip through XAML so the preview reflects the exact structure that will be saved.
        string snapshotXaml = FlowDocumentHtmlConverter.SaveXaml(BodyEditor.Document);
        PreviewViewer.Document = FlowDocumentHtmlConverter.LoadXaml(snapshotXaml);
    }

    private void RefreshDeliverability()
    {
        // TextChanged can fire before a view model is attached, and the results have nowhere to
        // go.
        if (_vm == null)
        {
            return;
        }

        string bodyHtml = FlowDocumentHtmlConverter.ToHtml(BodyEditor.Document);
        string plainText = FlowDocumentHtmlConverter.ToPlainText(BodyEditor.Document);
        DeliverabilityResult result = DeliverabilityChecker.Assess(_vm.EditorSubject, bodyHtml, plainText);

        _vm.DeliverabilityScore = result.Score;
        _vm.DeliverabilityRiskLevel = result.RiskLevel;
        _vm.IsDeliverabilityWarningVisible = result.Flagged;
        // Reasons are joined with ", ", so ["a", "b"] reads "...Inbox — a, b. Consider...".
        _vm.DeliverabilityWarningText = result.Flagged
            ? "Heavy styling may cause this email to land in Promotions instead of Inbox — "
              + string.Join(", ", result.Reasons) + ". Consider simplifying for better inbox delivery."
            : string.Empty;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_vm == null)
        {
            return;
        }

        // The body is written into the view model before the command executes, so the save uses
        // the current editor content.
        _vm.EditorBodyXaml = FlowDocumentHtmlConverter.SaveXaml(BodyEditor.Document);
        _vm.SaveTemplateCommand.Execute(null);
    }

    private void PreviewButton_Click(object sender, RoutedEventArgs e)
    {
        _vm?.TogglePreviewCommand.Execute(null);
    }

    private void FontFamilyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the XAML is still loading, before BodyEditor has been
        // assigned.
        if (BodyEditor == null)
        {
            return;
        }

        if (sender is ComboBox combo
            && combo.SelectedItem is ComboBoxItem item
            && item.Content is string displayName
            && GmailFonts.ByDisplayName(displayName) is { } entry)
        {
            BodyEditor.Selection.ApplyPropertyValue(TextElement.FontFamilyProperty, new FontFamily(entry.EditorFamily));
            // Only "Wide" gets Expanded stretch; every other font resets it to Normal so the
            // stretch does not carry over.
            BodyEditor.Selection.ApplyPropertyValue(
                TextElement.FontStretchProperty,
                displayName.Equals("Wide", StringComparison.OrdinalIgnoreCase) ? FontStretches.Expanded : FontStretches.Normal);
        }

        BodyEditor.Focus();
    }

    private void FontSizeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (BodyEditor == null)
        {
            return;
        }

        if (sender is ComboBox combo
            && combo.SelectedItem is ComboBoxItem item
            && item.Content is string sizeText
            && double.TryParse(sizeText, out double size))
        {
            BodyEditor.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, size);
        }

        BodyEditor.Focus();
    }

    private void ColorButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string hex)
        {
            // The button's Tag holds a colour string, such as "#008080", which the converter turns
            // into a Color.
            var color = (Color)WpfColorConverter.ConvertFromString(hex)!;
            BodyEditor.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, new SolidColorBrush(color));
        }

        BodyEditor.Focus();
    }

    private void InsertLink_Click(object sender, RoutedEventArgs e)
    {
        string url = LinkUrlBox.Text.Trim();
        if (string.IsNullOrEmpty(url))
        {
            return;
        }
        if (!url.Contains("://"))
        {
            url = "https://" + url;
        }
        // On a rejected URL the method returns before the input boxes are cleared, so the user can
        // correct them.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
        {
            return;
        }

        string displayText = string.IsNullOrWhiteSpace(LinkTextBox.Text) ? url : LinkTextBox.Text.Trim();
        var hyperlink = new Hyperlink(new Run(displayText)) { NavigateUri = uri };
        hyperlink.Foreground = System.Windows.Media.Brushes.Teal;

        // The link is appended to the end of the caret's paragraph rather than at the caret, or to
        // the last block when the caret is outside a paragraph. If neither applies, nothing is
        // inserted, but the boxes are still cleared.
        Paragraph? target = BodyEditor.CaretPosition.Paragraph ?? BodyEditor.Document.Blocks.LastBlock as Paragraph;
        target?.Inlines.Add(hyperlink);

        LinkUrlBox.Text = string.Empty;
        LinkTextBox.Text = string.Empty;
        BodyEditor.Focus();
    }

    private void InsertImage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Image files (*.png;*.jpg;*.jpeg;*.gif;*.bmp)|*.png;*.jpg;*.jpeg;*.gif;*.bmp",
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The file is loaded from its path as a URI; MaxWidth caps how wide the image appears
            // in the editor.
            var bitmap = new System.Windows.Media.Imaging.BitmapImage(new Uri(dialog.FileName));
            var image = new System.Windows.Controls.Image { Source = bitmap, MaxWidth = 400 };
            var uiContainer = new InlineUIContainer(image);

            // The image follows the same paragraph-end placement as inserted links.
            Paragraph? target = BodyEditor.CaretPosition.Paragraph ?? BodyEditor.Document.Blocks.LastBlock as Paragraph;
            target?.Inlines.Add(uiContainer);
        }
        catch
        {
            // Ignore unreadable image files.
        }

        BodyEditor.Focus();
    }

    private void VariableChip_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string key)
        {
            return;
        }

        // A Tag of "FirstName" gives the token "{{FirstName}}".
        string token = "{{" + key + "}}";

        if (!BodyEditor.Selection.IsEmpty)
        {
            // A selection is replaced by the token as plain text.
            BodyEditor.Selection.Text = token;
        }
        else
        {
            // Insert the token as one unit at the caret and move the caret past it, so the
            // next chip is not inserted inside the literal "{{...}}" characters.
            TextPointer caret = BodyEditor.CaretPosition;
            caret.InsertTextInRun(token);
            // If no position exists at that offset, the caret stays where it was.
            BodyEditor.CaretPosition = caret.GetPositionAtOffset(token.Length) ?? caret;
        }

        BodyEditor.Focus();
    }
} // end class TemplatesView
