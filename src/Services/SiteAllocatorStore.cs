/*
 * Persists a SiteAllocatorData object as indented JSON in one fixed file under the user's roaming
 * application data folder. Load never throws and falls back to a fresh empty instance, while Save
 * lets errors surface.
 */
using JALLETO.App.Models;
using System;
using System.IO;
using System.Text.Json;

namespace JALLETO.App.Services;

public class SiteAllocatorStore
{
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JALLETO", "site_allocator.json");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public SiteAllocatorData Load()
    {
        try
        {
            if (File.Exists(StorePath))
            {
                var json = File.ReadAllText(StorePath);
                var data = JsonSerializer.Deserialize<SiteAllocatorData>(json, JsonOptions);
                if (data is not null) return data;
            }
        }
        catch { }
        // Reached when the file is missing, unreadable, malformed or deserializes to null; any
        // exception is swallowed, so unreadable data is replaced by defaults and overwritten on
        // the next save.
        return new SiteAllocatorData();
    }

    public void Save(SiteAllocatorData data)
    {
        // The first save creates the JALLETO folder under roaming app data. Write errors propagate
        // to the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        var json = JsonSerializer.Serialize(data, JsonOptions);
        File.WriteAllText(StorePath, json);
    }
}
