namespace RuneGains.App.Services;

/// <summary>
/// Describes desktop-update preferences and installed version information.
/// </summary>
/// <param name="IsSupported">
/// Whether the current host supports native desktop updates.
/// </param>
/// <param name="InstalledVersion">
/// The currently installed desktop-host version.
/// </param>
/// <param name="LastAutomaticUpdateCheckAtUtc">
/// The most recent UTC timestamp of an automatic update check.
/// </param>
/// <param name="DismissedUpdateVersion">
/// The latest version the user dismissed or deferred.
/// </param>
public sealed record DesktopUpdatePreferences(
    bool IsSupported,
    string InstalledVersion,
    DateTimeOffset? LastAutomaticUpdateCheckAtUtc,
    string? DismissedUpdateVersion)
{
    /// <summary>
    /// Gets the fallback preferences snapshot for unsupported hosts.
    /// </summary>
    public static DesktopUpdatePreferences Unsupported { get; } =
        new(
            IsSupported: false,
            InstalledVersion: "0.0.0",
            LastAutomaticUpdateCheckAtUtc: null,
            DismissedUpdateVersion: null);
}
