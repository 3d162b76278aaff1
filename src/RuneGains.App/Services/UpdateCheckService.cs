/*
 * Fetches the stable manifest through the injected HttpClient and turns it into an
 * UpdateCheckResult. The version is passed through SemanticVersionDisplay, parsed again for
 * comparison, and checked against the installed version. An installer URL that is not absolute
 * falls back to the download page.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RuneGains.App.Services;

/// <summary>
/// Reads the stable release manifest, a JSON object such as
/// { "version": "1.2.0", "installerUrl": "https://.../RuneGainsInstaller.exe" }, and compares its
/// version with the installed one. Failures come back as CheckFailed, never as exceptions.
/// </summary>
public sealed class UpdateCheckService(HttpClient httpClient)
{
    private readonly HttpClient httpClient = httpClient;

    public async Task<UpdateCheckResult> CheckForUpdatesAsync(string installedVersion, CancellationToken cancellationToken = default)
    {
        ReleaseManifest? manifest;
        try
        {
            // The filter reads as "is one of these four types" and "not cancelled by the caller",
            // so a timeout becomes CheckFailed while a caller's cancellation propagates.
            manifest = await httpClient.GetFromJsonAsync<ReleaseManifest>(RuneGainsLinks.StableManifestUrl, cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or NotSupportedException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return new UpdateCheckResult(UpdateCheckStatus.CheckFailed, installedVersion, Message: "RuneGains could not reach the update server right now.");
        }

        // Version.TryParse needs at least major and minor, so a manifest with "1" fails here the
        // same way as a missing version.
        if (manifest is null || !Version.TryParse(manifest.Version, out var latestVersion))
        {
            return new UpdateCheckResult(UpdateCheckStatus.CheckFailed, installedVersion, Message: "The update manifest could not be read.");
        }

        var latestDisplay = SemanticVersionDisplay.Format(latestVersion);
        // Parsed again so the comparison uses the same value as the version string shown to the
        // user.
        latestVersion = Version.Parse(latestDisplay);
        var installerUri = Uri.TryCreate(manifest.InstallerUrl, UriKind.Absolute, out var parsedInstallerUri)
            ? parsedInstallerUri
            : new Uri(RuneGainsLinks.DownloadUrl);
        // An installed version that cannot be parsed counts as older; with 1.2.0 listed and 1.1.5
        // installed, the result is UpdateAvailable.
        var isNewer = !Version.TryParse(installedVersion, out var installed) || latestVersion > installed;

        return new UpdateCheckResult(
            isNewer ? UpdateCheckStatus.UpdateAvailable : UpdateCheckStatus.NoUpdate,
            installedVersion,
            latestDisplay,
            installerUri);
    }

    /// <summary>
    /// Maps the manifest's lowercase JSON names; missing fields come through as null.
    /// </summary>
    private sealed record ReleaseManifest(
        [property: JsonPropertyName("version")] string? Version,
        [property: JsonPropertyName("installerUrl")] string? InstallerUrl);
}
