/*
 * Observable site record with six fixed text fields (Url, Da, Dr, Traffic, Niche, Notes) and
 * open-ended extra fields; a string indexer maps the six names case-insensitively to the
 * properties and sends any other name to ExtraFields, so every column can be read and written by
 * name.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace JALLETO.App.Models;

public partial class Site : ObservableObject
{
    [ObservableProperty]
    private string _url = string.Empty;

    [ObservableProperty]
    private string _da = string.Empty;

    [ObservableProperty]
    private string _dr = string.Empty;

    [ObservableProperty]
    private string _traffic = string.Empty;

    [ObservableProperty]
    private string _niche = string.Empty;

    [ObservableProperty]
    private string _notes = string.Empty;

    /// <summary>
    /// Settable so a whole dictionary can be swapped in, and a replacement keeps its own comparer;
    /// writing to it directly raises no notice, unlike SetField and RemoveField.
    /// </summary>
    public Dictionary<string, string> ExtraFields { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public string this[string fieldName]
    {
        get => GetField(fieldName);
        set => SetField(fieldName, value);
    }

    public string GetField(string name)
    {
        if (name.Equals("Url", StringComparison.OrdinalIgnoreCase)) return Url;
        if (name.Equals("Da", StringComparison.OrdinalIgnoreCase)) return Da;
        if (name.Equals("Dr", StringComparison.OrdinalIgnoreCase)) return Dr;
        if (name.Equals("Traffic", StringComparison.OrdinalIgnoreCase)) return Traffic;
        if (name.Equals("Niche", StringComparison.OrdinalIgnoreCase)) return Niche;
        if (name.Equals("Notes", StringComparison.OrdinalIgnoreCase)) return Notes;
        // Unknown names read as empty rather than throwing.
        return ExtraFields.TryGetValue(name, out var v) ? v : string.Empty;
    }

    public void SetField(string name, string value)
    {
        if (name.Equals("Url", StringComparison.OrdinalIgnoreCase)) { Url = value; return; }
        if (name.Equals("Da", StringComparison.OrdinalIgnoreCase)) { Da = value; return; }
        if (name.Equals("Dr", StringComparison.OrdinalIgnoreCase)) { Dr = value; return; }
        if (name.Equals("Traffic", StringComparison.OrdinalIgnoreCase)) { Traffic = value; return; }
        if (name.Equals("Niche", StringComparison.OrdinalIgnoreCase)) { Niche = value; return; }
        if (name.Equals("Notes", StringComparison.OrdinalIgnoreCase)) { Notes = value; return; }
        ExtraFields[name] = value;
        // Raised on every extra-field write, even when the value is unchanged, so indexer bindings
        // re-read.
        OnPropertyChanged("Item[]");
    }

    public void RemoveField(string name)
    {
        // Notifies only when a key was actually removed.
        if (ExtraFields.Remove(name))
            OnPropertyChanged("Item[]");
    }
}
