/*
 * Holds the newest release's version and download address, with optional release notes.
 */
namespace JALLETO.App.Models;

/// <summary>The update server's latest.json.</summary>
public class UpdateManifest
{
    public string Version { get; set; } = string.Empty;

    public string DownloadUrl { get; set; } = string.Empty;

    public string? ReleaseNotes { get; set; }
}
