using System.IO;
using System.Text.Json;
using JALLETO.App.Models;

namespace JALLETO.App.Services;

/// <summary>
/// Saves/loads Blog Outreach prospect lists. Persisted as JSON under %APPDATA%\JALLETO so lists survive restarts.
/// </summary>
public class ProspectListStore
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JALLETO", "prospect_lists.json");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public List<ProspectList> Load()
    {
        try
        {
            if (File.Exists(StorePath))
            {
                var list = JsonSerializer.Deserialize<List<ProspectList>>(File.ReadAllText(StorePath), JsonOptions);
                // A file holding the literal JSON null deserializes to null and falls through to
                // an empty list.
                if (list is not null) return list;
            }
        }
        catch
        {
            // Ignore a corrupt/missing file; start with an empty set rather than failing the app.
        }
        return new List<ProspectList>();
    }

    public void Save(IEnumerable<ProspectList> lists)
    {
        // Unlike Load, Save does not catch errors, so IO failures reach the caller. Each save
        // rewrites the whole file with every list.
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        var json = JsonSerializer.Serialize(lists.ToList(), JsonOptions);
        File.WriteAllText(StorePath, json);
    }
}
