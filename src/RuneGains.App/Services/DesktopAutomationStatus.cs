namespace RuneGains.App.Services;

/// <summary>
/// Describes whether the current host can run tracked-snapshot automation.
/// </summary>
/// <param name="SupportsAutomatedSnapshots">
/// Whether the current host can capture tracked reset snapshots automatically.
/// </param>
/// <param name="IsAutomationOnly">
/// Whether the host exists only to run tracked snapshot automation.
/// </param>
/// <param name="SnapshotCadenceDescription">
/// Human-readable description of the automation cadence.
/// </param>
/// <param name="StatusMessage">
/// Human-readable status message.
/// </param>
/// <param name="LastCompletedAutomatedSnapshotAtUtc">
/// The most recent UTC timestamp at which an automated snapshot pass completed.
/// Null means automation has not run in this host session.
/// </param>
public sealed record DesktopAutomationStatus(
    bool SupportsAutomatedSnapshots,
    bool IsAutomationOnly,
    string SnapshotCadenceDescription,
    string StatusMessage,
    DateTimeOffset? LastCompletedAutomatedSnapshotAtUtc)
{
    /// <summary>
    /// Gets the fallback status for hosts that do not expose tracked-snapshot automation.
    /// </summary>
    public static DesktopAutomationStatus Unsupported { get; } =
        new(
            SupportsAutomatedSnapshots: false,
            IsAutomationOnly: true,
            SnapshotCadenceDescription: "Daily UTC reset",
            StatusMessage: "Tracked reset snapshots are captured by RuneGains Desktop. Please download the desktop version to have your snapshots be captured automatically.",
            LastCompletedAutomatedSnapshotAtUtc: null);
}
