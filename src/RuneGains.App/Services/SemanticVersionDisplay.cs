/*
 * Formats a Version as major.minor.patch, or returns fallback when it is null.
 */
namespace RuneGains.App.Services;

public static class SemanticVersionDisplay
{
    public static string Format(
        Version? version,
        string fallback = "0.0.0")
    {
        if (version is null)
        {
            return fallback;
        }

        // Build is -1 for a two-part version, so 1.2 becomes 1.2.0, and Revision is dropped.
        var patch = Math.Max(0, version.Build);
        return $"{version.Major}.{version.Minor}.{patch}";
    }
}
