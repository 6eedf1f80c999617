/*
 * Checks a fixed JSON manifest for a newer release, streams its installer into a temp folder, then
 * starts the installer silently and shuts the WPF application down. CheckForUpdateAsync never
 * throws: any failure, cancellation included, comes back as an Error string, and a Manifest is set
 * only when its version is strictly greater than the running one. That manifest feeds
 * DownloadInstallerAsync, whose returned path feeds LaunchInstallerAndExit. One shared HttpClient
 * with a 15-second timeout serves every request.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JALLETO.App.Models;

namespace JALLETO.App.Services;

public class UpdateService
{
    public const string ManifestUrl = "https://updates.example/updates/latest.json";

    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    public async Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken ct = default)
    {
        try
        {
            var json = await Http.GetStringAsync(ManifestUrl, ct);

            var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, JsonOptions);
            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(manifest.DownloadUrl))
            {
                return new UpdateCheckResult { Error = "Update server returned an unexpected response." };
            }

            // Only absolute https links pass; an http or relative link is turned into an error
            // before anything is downloaded.
            if (!Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out var downloadUri) ||
                downloadUri.Scheme != Uri.UriSchemeHttps)
            {
                return new UpdateCheckResult { Error = "Update server returned an invalid download link." };
            }

            if (!Version.TryParse(manifest.Version, out var latest))
            {
                return new UpdateCheckResult { Error = $"Update server returned an invalid version number: {manifest.Version}" };
            }

            // An unparsable current version falls back to 0.0.0, so any valid manifest version
            // counts as newer. Version treats missing parts as lower: 1.2 is less than 1.2.0.
            var current = Version.TryParse(AppVersion.Current, out var cur) ? cur : new Version(0, 0, 0);

            return latest > current
                ? new UpdateCheckResult { Manifest = manifest }
                : new UpdateCheckResult();
        }
        catch (Exception ex)
        {
            return new UpdateCheckResult { Error = ex.Message };
        }
    }

    public async Task<string> DownloadInstallerAsync(UpdateManifest manifest, IProgress<double> progress, CancellationToken ct)
    {
        var tempDir = Path.Combine(Path.GetTempPath(), "BrineviaLeads-Update");
        Directory.CreateDirectory(tempDir);
        // The file name is the URL's last path segment; when that is empty, as with a URL ending
        // in a slash, a versioned setup name is used instead. FileMode.Create below overwrites any
        // earlier file of that name.
        var fileName = Path.GetFileName(new Uri(manifest.DownloadUrl).LocalPath);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            fileName = $"BrineviaLeads-Setup-v{manifest.Version}.exe";
        }
        var destPath = Path.Combine(tempDir, fileName);

        using var response = await Http.GetAsync(manifest.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        // -1 marks an unknown length, and progress is then never reported instead of dividing by
        // it. Example: 40960 of 163840 bytes read reports 25.
        var totalBytes = response.Content.Headers.ContentLength ?? -1L;

        // ResponseHeadersRead + ReadAsStreamAsync so we never buffer the
        // whole installer in memory before writing it out.
        await using var contentStream = await response.Content.ReadAsStreamAsync(ct);
        await using var fileStream = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None);

        var buffer = new byte[81920];
        long totalRead = 0;
        int read;
        while ((read = await contentStream.ReadAsync(buffer, ct)) > 0)
        {
            await fileStream.WriteAsync(buffer.AsMemory(0, read), ct);
            totalRead += read;
            if (totalBytes > 0)
            {
                progress.Report((double)totalRead * 100 / totalBytes);
            }
        }

        return destPath;
    }

    public void LaunchInstallerAndExit(string installerPath)
    {
        Process.Start(new ProcessStartInfo(installerPath)
        {
            Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /NORESTARTAPPLICATIONS",
            UseShellExecute = true,
        });

        System.Windows.Application.Current.Shutdown();
    }
}
