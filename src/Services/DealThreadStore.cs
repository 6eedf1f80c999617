/*
 * Keeps every deal thread as one indented JSON array in a JALLETO folder under the user's
 * application data. Load turns a missing, unreadable or corrupt file into an empty list, while
 * Save lets its failures reach the caller.
 */
using JALLETO.App.Models;
using System.IO;
using System.Text.Json;

namespace JALLETO.App.Services;

public class DealThreadStore
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "JALLETO",
        "deal_threads.json");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public List<DealThread> Load()
    {
        try
        {
            if (File.Exists(StorePath))
            {
                var json = File.ReadAllText(StorePath);
                // A file holding a JSON null also yields an empty list.
                return JsonSerializer.Deserialize<List<DealThread>>(json, JsonOptions) ?? new List<DealThread>();
            }
        }
        catch
        {
            // Ignore corrupted or inaccessible store file
        }
        return new List<DealThread>();
    }

    public void Save(IEnumerable<DealThread> threads)
    {
        // As in ApprovalDraftStore, errors here reach the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        // The whole list is serialised and the file replaced on each save, so callers must pass
        // every thread.
        var json = JsonSerializer.Serialize(threads.ToList(), JsonOptions);
        File.WriteAllText(StorePath, json);
    }
}
