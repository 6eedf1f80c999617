/*
 * Reports an update check; an update is available only with a manifest and no error.
 */
namespace JALLETO.App.Services;

public class UpdateCheckResult
{
    public JALLETO.App.Models.UpdateManifest? Manifest { get; init; }
    public string? Error { get; init; }

    public bool UpdateAvailable => Manifest != null && Error == null;
}
