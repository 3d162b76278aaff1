namespace RuneGains.Desktop.Services;

/// <summary>
/// The update state of this install.
/// </summary>
public sealed record InstallerState
{
    public DateTimeOffset? LastAutomaticUpdateCheckAtUtc { get; init; }

    public string? DismissedUpdateVersion { get; init; }
}
