/*
 * Carries the reference code shown to the user and a log directory, which may be null.
 */
namespace RuneGains.App.Services;

public sealed record ErrorReport(string ReferenceCode, string? LogDirectory);
