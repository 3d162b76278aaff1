/*
 * Holds the profile database path, which stays empty until assigned.
 */
namespace RuneGains.App.Services;

public sealed class ProfileDatabaseOptions
{
    public string DatabasePath { get; set; } = string.Empty;
}
