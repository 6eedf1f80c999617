/*
 * Keeps the template list in one indented JSON file under the user's application-data folder. Load
 * falls back to an empty list when the file is missing or unreadable; Save rewrites the whole file
 * each time.
 */
using System.IO;
using System.Text.Json;
using JALLETO.App.Models;

namespace JALLETO.App.Services;

/// <summary>Persists email templates locally as JSON.</summary>
public class EmailTemplateStore
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JALLETO", "email_templates.json");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public List<EmailTemplate> Load()
    {
        try
        {
            // JSON that is literally null deserializes to null, so it also ends at the empty list
            // below.
            if (File.Exists(StorePath) && JsonSerializer.Deserialize<List<EmailTemplate>>(File.ReadAllText(StorePath), JsonOptions) is { } templates)
            {
                return templates;
            }
        }
        catch
        {
            // A corrupt file is treated as empty rather than crashing the app.
        }

        return new List<EmailTemplate>();
    }

    public void Save(IEnumerable<EmailTemplate> templates)
    {
        // The first save would fail without this, as the folder may not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        var json = JsonSerializer.Serialize(templates.ToList(), JsonOptions);
        File.WriteAllText(StorePath, json);
    }
}
