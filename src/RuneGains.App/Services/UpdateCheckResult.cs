/*
 * The outcome of an update check; CheckFailed results carry only the installed version and a
 * message.
 */
namespace RuneGains.App.Services;

public sealed record UpdateCheckResult(
    UpdateCheckStatus Status,
    string InstalledVersion,
    string? LatestVersion = null,
    Uri? InstallerUri = null,
    string? Message = null);
