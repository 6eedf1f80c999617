using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JALLETO.App.Models;

public partial class Lead : ObservableObject
{
    [ObservableProperty]
    private string _domain = string.Empty;

    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _status = string.Empty;

    /// <summary>
    /// Assigning a new dictionary also replaces the case-insensitive comparer with the new
    /// dictionary's own comparer. JSON loading fills the existing dictionary instead, so a lead read
    /// from prospect_lists.json or campaigns.json keeps the case-insensitive keys.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, string> ExtraFields { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public string this[string fieldName]
    {
        get => GetField(fieldName);
        set => SetField(fieldName, value);
    }

    /// <summary>
    /// Four fixed names map to the observable properties, ignoring case. Any other name is an extra
    /// field and reads as empty when absent. FirstName and LastName, when no such field exists,
    /// read the first word of Name and the rest. A null name throws.
    /// </summary>
    public string GetField(string name)
    {
        if (name.Equals("Domain", StringComparison.OrdinalIgnoreCase)) return Domain;
        if (name.Equals("Email", StringComparison.OrdinalIgnoreCase)) return Email;
        if (name.Equals("Name", StringComparison.OrdinalIgnoreCase)) return Name;
        if (name.Equals("Status", StringComparison.OrdinalIgnoreCase)) return Status;
        if ((name.Equals("FirstName", StringComparison.OrdinalIgnoreCase) || name.Equals("LastName", StringComparison.OrdinalIgnoreCase)) && !ExtraFields.ContainsKey(name))
            return Name.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ElementAtOrDefault(name.Equals("FirstName", StringComparison.OrdinalIgnoreCase) ? 0 : 1) ?? string.Empty;
        return ExtraFields.TryGetValue(name, out var v) ? v : string.Empty;
    }

    /// <summary>
    /// Fixed fields raise their own property change. Extra fields raise "Item[]", so WPF indexer
    /// bindings such as [Company] refresh.
    /// </summary>
    public void SetField(string name, string value)
    {
        if (name.Equals("Domain", StringComparison.OrdinalIgnoreCase)) { Domain = value; return; }
        if (name.Equals("Email", StringComparison.OrdinalIgnoreCase)) { Email = value; return; }
        if (name.Equals("Name", StringComparison.OrdinalIgnoreCase)) { Name = value; return; }
        if (name.Equals("Status", StringComparison.OrdinalIgnoreCase)) { Status = value; return; }
        ExtraFields[name] = value;
        OnPropertyChanged("Item[]");
    }

    /// <summary>
    /// Raises a change only when the field existed.
    /// </summary>
    public void RemoveField(string name)
    {
        if (ExtraFields.Remove(name))
            OnPropertyChanged("Item[]");
    }
}
