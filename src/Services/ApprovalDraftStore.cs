/*
 * Persists approval drafts as one indented JSON list in the user's roaming application data
 * folder. Load returns an empty list when the file is missing, cannot be read, fails to parse, or
 * holds null. Save replaces the whole file each time.
 */
using JALLETO.App.Models;
using System.IO;
using System.Text.Json;

namespace JALLETO.App.Services;

public class ApprovalDraftStore
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "JALLETO",
        "approval_drafts.json");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public List<ApprovalDraft> Load()
    {
        try
        {
            if (File.Exists(StorePath))
            {
                var json = File.ReadAllText(StorePath);
                return JsonSerializer.Deserialize<List<ApprovalDraft>>(json, JsonOptions) ?? new List<ApprovalDraft>();
            }
        }
        catch
        {
            // Ignore corrupted or inaccessible store file
        }
        return new List<ApprovalDraft>();
    }

    public void Save(IEnumerable<ApprovalDraft> drafts)
    {
        // Creates the folder on first save; unlike Load, Save lets IO and serialization exceptions
        // reach the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        var json = JsonSerializer.Serialize(drafts.ToList(), JsonOptions);
        File.WriteAllText(StorePath, json);
    }
}
