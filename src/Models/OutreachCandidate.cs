/*
 * Observable outreach row: Domain, Email, IsSelected (true by default) and SendStatus notify on
 * change, and a string indexer routes those two names to their properties and any other name to a
 * case-insensitive extra-field dictionary.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace JALLETO.App.Models;

public partial class OutreachCandidate : ObservableObject
{
    [ObservableProperty]
    private string _domain = string.Empty;

    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private bool _isSelected = true;

    [ObservableProperty]
    private string _sendStatus = string.Empty;

    private readonly Dictionary<string, string> _extraFields = new(StringComparer.OrdinalIgnoreCase);

    public string this[string fieldName]
    {
        get => GetField(fieldName);
        set => SetField(fieldName, value);
    }

    public string GetField(string name)
    {
        if (name.Equals("Domain", StringComparison.OrdinalIgnoreCase)) return Domain;
        if (name.Equals("Email", StringComparison.OrdinalIgnoreCase)) return Email;
        // An absent field reads as empty, so a missing field and a blank field look the same.
        return _extraFields.TryGetValue(name, out var v) ? v : string.Empty;
    }

    public void SetField(string name, string value)
    {
        if (name.Equals("Domain", StringComparison.OrdinalIgnoreCase)) { Domain = value; return; }
        if (name.Equals("Email", StringComparison.OrdinalIgnoreCase)) { Email = value; return; }
        _extraFields[name] = value;
        // Extra fields notify through Item[], the indexer name that bindings refresh on, while
        // Domain and Email raise only their own property notices.
        OnPropertyChanged("Item[]");
    }

    public void RemoveField(string name) { if (_extraFields.Remove(name)) OnPropertyChanged("Item[]"); }
    public IReadOnlyDictionary<string, string> ExtraFields => _extraFields;
}
