/*
 * Gathers the app's external links as constants for the installer download, the stable release
 * manifest, the changelog, the community invite and several support pages, so pages share one
 * definition of each.
 */
namespace RuneGains.App.Services;

public static class RuneGainsLinks
{
    public const string DownloadUrl = "https://downloads.xptracker.example/windows/latest/RuneGainsInstaller.exe";
    public const string StableManifestUrl = "https://downloads.xptracker.example/windows/stable.json";
    public const string ChangelogUrl = "https://downloads.xptracker.example/windows/changelog.md";
    public const string DiscordInviteUrl = "https://discord.gg/example-invite";
    public const string DonateUrl = "https://xptracker.example/donate-placeholder";
    public const string PatreonUrl = "https://www.patreon.com/examplecreator";
    public const string KoFiUrl = "https://ko-fi.com/examplecreator";
    public const string GithubUrl = "https://github.com/example-org";
    /// <summary>
    /// This one is a button label rather than an address, kept with `DownloadUrl` so the text and
    /// its target sit together.
    /// </summary>
    public const string DownloadButtonText = "Download for Windows";
}
