/*
 * Backs the template screen. It lists saved email templates newest-first and runs an editor whose
 * fields are copied from a template on edit and written back on save. Every delete or save writes
 * the whole list back through the store. The insertable variable names combine fixed names with
 * the prospects' custom columns and are rebuilt whenever those columns change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JALLETO.App.Models;
using JALLETO.App.Services;

namespace JALLETO.App.ViewModels;

public partial class TemplatesViewModel : ObservableObject
{
    public ObservableCollection<EmailTemplate> Templates { get; } = new();
    public ObservableCollection<string> AvailableVariables { get; } = new();

    [ObservableProperty]
    private EmailTemplate? _selectedTemplate;
    [ObservableProperty]
    private bool _isEditorOpen;
    [ObservableProperty]
    private string _editorName = string.Empty;
    [ObservableProperty]
    private string _editorSubject = string.Empty;
    [ObservableProperty]
    private string _editorBodyXaml = string.Empty;
    [ObservableProperty]
    private bool _isPreviewOpen;
    [ObservableProperty]
    private bool _isMobilePreview;
    [ObservableProperty]
    private int _deliverabilityScore = 100;
    [ObservableProperty]
    private string _deliverabilityRiskLevel = "low";
    [ObservableProperty]
    private bool _isDeliverabilityWarningVisible;
    [ObservableProperty]
    private string _deliverabilityWarningText = string.Empty;
    [ObservableProperty]
    private string _statusMessage = "Create a template, or pick one to edit.";

    /// <summary>
    /// Id of the template being edited; null means the next save creates a new template.
    /// </summary>
    private string? _editingTemplateId;
    private readonly EmailTemplateStore _store;
    private readonly ProspectsViewModel _prospects;

    private static readonly string[] BuiltInVariables =
        { "FirstName", "LastName", "Domain", "Company", "Email" };

    public TemplatesViewModel(EmailTemplateStore store, ProspectsViewModel prospects)
    {
        _store = store;
        _prospects = prospects;

        // Sorted by LastEdited descending so the most recently edited template comes first.
        foreach (var template in _store.Load().OrderByDescending(t => t.LastEdited))
            Templates.Add(template);

        RefreshAvailableVariables();
        // Keeps AvailableVariables in step with columns added or removed on the prospects side.
        _prospects.CustomColumnNames.CollectionChanged += (_, _) => RefreshAvailableVariables();
    }

    private void RefreshAvailableVariables()
    {
        AvailableVariables.Clear();
        foreach (var builtIn in BuiltInVariables)
            AvailableVariables.Add(builtIn);
        // Custom columns that differ from an existing entry only by case are skipped; for example,
        // a column named "email" does not appear next to "Email".
        foreach (var custom in _prospects.CustomColumnNames)
            if (!AvailableVariables.Contains(custom, StringComparer.OrdinalIgnoreCase))
                AvailableVariables.Add(custom);
    }

    public void PersistTemplates() => _store.Save(Templates);

    [RelayCommand]
    private void NewTemplate()
    {
        _editingTemplateId = null;
        EditorName = "New Template";
        EditorSubject = string.Empty;
        EditorBodyXaml = string.Empty;
        IsEditorOpen = true;
    }

    [RelayCommand]
    private void EditTemplate(EmailTemplate? template)
    {
        if (template is null) return;
        _editingTemplateId = template.Id;
        EditorName = template.Name;
        EditorSubject = template.Subject;
        EditorBodyXaml = template.BodyXaml;
        IsEditorOpen = true;
    }

    [RelayCommand]
    private void DeleteTemplate(EmailTemplate? template)
    {
        if (template is null) return;
        Templates.Remove(template);
        PersistTemplates();
        StatusMessage = $"Deleted \"{template.Name}\".";
    }

    [RelayCommand]
    private void SaveTemplate()
    {
        // A blank or whitespace-only name becomes "Untitled Template"; otherwise the name is
        // trimmed, so "  Welcome " is saved as "Welcome".
        var name = string.IsNullOrWhiteSpace(EditorName) ? "Untitled Template" : EditorName.Trim();

        // If the template being edited was deleted meanwhile, no match is found and the save falls
        // through to creating a new template.
        var existing = _editingTemplateId is null
            ? null
            : Templates.FirstOrDefault(t => t.Id == _editingTemplateId);

        if (existing is not null)
        {
            existing.Name = name;
            existing.Subject = EditorSubject;
            existing.BodyXaml = EditorBodyXaml;
            existing.LastEdited = DateTime.Now;
        }
        else
        {
            var created = new EmailTemplate
            {
                Name = name,
                Subject = EditorSubject,
                BodyXaml = EditorBodyXaml
            };
            // Inserted at the front to match the newest-first order set at load.
            Templates.Insert(0, created);
            // Remembers the new id so a further save before NewTemplate updates this entry rather
            // than adding another.
            _editingTemplateId = created.Id;
        }

        PersistTemplates();
        IsEditorOpen = false;
        StatusMessage = $"Saved \"{name}\".";
    }

    [RelayCommand]
    private void CloseEditor() => IsEditorOpen = false;

    [RelayCommand]
    private void TogglePreview() => IsPreviewOpen = !IsPreviewOpen;

    /// <summary>
    /// Only the exact string "Mobile" selects the mobile preview; any other value, including null,
    /// clears it.
    /// </summary>
    [RelayCommand]
    private void SetPreviewDevice(string? device) => IsMobilePreview = device == "Mobile";
}
