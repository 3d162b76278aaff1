/*
 * Exercises the profile, snapshot store, backup, settings, update-check and adventure-log
 * services, plus the Players and Settings pages. Each test runs against its own TestApp, whose
 * temporary SQLite file and canned HTTP answers are discarded on Dispose. Service tests build a
 * provider with Build and resolve ProfileSessionState or a store from it. Page tests render
 * through CreateContext over the same registrations. A hiscores or feed answer has to be
 * registered before the code makes its request, because any unanswered path gets a 404, which the
 * services report as unavailable or not found.
 */
using System.Net;
using Bunit;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using RuneGains.App.Components.Pages;
using RuneGains.App.Services;
using RuneGains.Domain.Models;

namespace RuneGains.Tests;

public sealed class ProfileAndSettingsTests : IDisposable
{
    /// <summary>
    /// Shared by every answered player: Attack 14,000,000 plus Magic 1,200,000 gives the overall
    /// 15,200,000 that the Players page later shows, because HiscoresCsv sums the skills into its
    /// first line.
    /// </summary>
    private static readonly string Csv = TestApp.HiscoresCsv(new Dictionary<string, long> { ["Attack"] = 14_000_000, ["Magic"] = 1_200_000 });
    /// <summary>
    /// xUnit creates a fresh class instance per test, so each test gets its own database directory,
    /// response table and request list.
    /// </summary>
    private readonly TestApp app = new();

    public void Dispose() => app.Dispose();

    [Fact]
    public async Task AddCharacterSavesBaselineAndRefusesDuplicateUnknownAndSixth()
    {
        // All six names are answered so that the refusal of Foxtrot at the end can only come from
        // the character limit, not from a failed lookup.
        foreach (var name in new[] { "Alpha", "Bravo", "Charlie", "Delta", "Echo", "Foxtrot" })
        {
            app.AnswerHiscores(name, Csv);
        }

        using var services = app.Build();
        var profile = services.GetRequiredService<ProfileSessionState>();
        await profile.CreateProfileAsync("Me");

        // The padded name is accepted, and the handler answers only the escaped path for Alpha, so
        // the hiscores lookup has to use the trimmed name.
        Assert.Equal(AddCharacterResult.Added, await profile.AddCharacterAsync(" Alpha "));
        var alpha = Assert.Single(profile.CurrentProfile!.Characters);
        // Adding a character writes exactly one baseline snapshot holding the hiscores values,
        // here Attack's 14,000,000.
        var baseline = Assert.Single(await services.GetRequiredService<IXpSnapshotStore>().LoadSnapshotsAsync(alpha.Id));
        Assert.Equal(TrackedSnapshotKind.Baseline, baseline.SnapshotKind);
        Assert.Equal(14_000_000, baseline.Snapshot.Skills.Single(skill => skill.SkillName == "Attack").Experience);

        // Counting requests before and after shows that the case-insensitive duplicate check ends
        // the call before any hiscores request goes out.
        var requests = app.Requests.Count;
        Assert.Equal(AddCharacterResult.DuplicateDisplayName, await profile.AddCharacterAsync("ALPHA"));
        Assert.Equal(requests, app.Requests.Count);
        // Nobody has no canned answer, so the handler returns 404 and nothing is added.
        Assert.Equal(AddCharacterResult.HiscoresUnavailable, await profile.AddCharacterAsync("Nobody"));

        foreach (var name in new[] { "Bravo", "Charlie", "Delta", "Echo" })
        {
            Assert.Equal(AddCharacterResult.Added, await profile.AddCharacterAsync(name));
        }

        // The fifth add filled the profile, so Foxtrot is refused even though its hiscores answer
        // exists.
        Assert.Equal(AddCharacterResult.CharacterLimitReached, await profile.AddCharacterAsync("Foxtrot"));
        // Reloading through the store rather than the session state shows that the five characters
        // and the main choice were persisted; the first character added stays main.
        var reloaded = await services.GetRequiredService<IProfileStore>().LoadProfileAsync();
        Assert.Equal(5, reloaded!.Characters.Count);
        Assert.Equal(alpha.Id, reloaded.MainCharacterId);
    }

    [Fact]
    public async Task RemovingACharacterDeletesItsHistoryAndMovesMain()
    {
        app.AnswerHiscores("Alpha", Csv);
        app.AnswerHiscores("Bravo", Csv);
        using var services = app.Build();
        var profile = services.GetRequiredService<ProfileSessionState>();
        var store = services.GetRequiredService<IXpSnapshotStore>();
        await profile.CreateProfileAsync("Me");
        await profile.AddCharacterAsync("Alpha");
        await profile.AddCharacterAsync("Bravo");
        // Characters are read by position, which follows the order in which they were added.
        var (alpha, bravo) = (profile.CurrentProfile!.Characters[0], profile.CurrentProfile.Characters[1]);

        // Making Bravo main first means that removing it must hand the main role to the remaining
        // character.
        Assert.True(await profile.SetMainCharacterAsync(bravo.Id));
        Assert.True(await profile.RemoveCharacterAsync(bravo.Id));

        // Removal deletes the removed character's snapshots, while Alpha keeps its single
        // baseline.
        Assert.Empty(await store.LoadSnapshotsAsync(bravo.Id));
        Assert.Single(await store.LoadSnapshotsAsync(alpha.Id));
        Assert.Equal(alpha.Id, (await services.GetRequiredService<IProfileStore>().LoadProfileAsync())!.MainCharacterId);
    }

    [Fact]
    public async Task ResetSnapshotsKeepTheirDailyBlocksAcrossReopens()
    {
        // The provider is built before Alpha's answer is registered; this works because the
        // handler reads Responses at request time.
        using var services = app.Build();
        var profile = services.GetRequiredService<ProfileSessionState>();
        app.AnswerHiscores("Alpha", Csv);
        await profile.CreateProfileAsync("Me");
        await profile.AddCharacterAsync("Alpha");
        var id = profile.CurrentProfile!.MainCharacter!.Id;
        var store = services.GetRequiredService<IXpSnapshotStore>();
        // The stored baseline is reused as the payload for the reset snapshots.
        var snapshot = (await store.LoadLatestSnapshotAsync(id))!.Snapshot;
        // A block start at midnight UTC; the second block used below starts one day later.
        var thursday = new DateTimeOffset(2026, 12, 17, 0, 0, 0, TimeSpan.Zero);

        // Each block start takes one automatic reset snapshot: a new block returns true, and a
        // second save for an existing block returns false and stores nothing.
        Assert.True(await store.SaveAutomaticResetSnapshotAsync(id, thursday, snapshot));
        Assert.True(await store.SaveAutomaticResetSnapshotAsync(id, thursday.AddDays(1), snapshot));
        Assert.False(await store.SaveAutomaticResetSnapshotAsync(id, thursday, snapshot));

        Assert.True(await store.HasAutomaticResetSnapshotAsync(id, thursday));
        // Reading back and filtering out the baseline leaves the two blocks in ascending order,
        // with no third record from the refused save.
        var blocks = (await store.LoadSnapshotsAsync(id)).Where(record => record.SnapshotKind == TrackedSnapshotKind.AutomaticReset).Select(record => record.BlockStartUtc);
        Assert.Equal([thursday, thursday.AddDays(1)], blocks);
    }

    [Fact]
    public async Task BackupClearAndRestoreBringTheHistoryBack()
    {
        app.AnswerHiscores("Alpha", Csv);
        using var services = app.Build();
        var profile = services.GetRequiredService<ProfileSessionState>();
        await profile.CreateProfileAsync("Me");
        await profile.AddCharacterAsync("Alpha");
        var data = services.GetRequiredService<IDataManagementStore>();
        // The backup folder does not exist yet and the test never creates it, so the backup call
        // has to; it is removed along with the temporary directory.
        var backupPath = Path.Combine(Path.GetDirectoryName(app.DatabasePath)!, "backup", "copy.db");

        await data.BackupDatabaseAsync(backupPath);
        // Clearing history drops every snapshot, so the count falls from one to zero.
        await data.ClearXpHistoryAsync();
        Assert.Equal(0, (await data.GetDataSummaryAsync()).SnapshotCount);

        await data.RestoreDatabaseAsync(backupPath);
        var summary = await data.GetDataSummaryAsync();
        // After restore, the one baseline and its character are back, and the summary still names
        // the live database path, not the backup's.
        Assert.Equal((1, 1, app.DatabasePath), (summary.SnapshotCount, summary.CharactersWithSnapshotsCount, summary.DatabasePath));
        // A missing backup file surfaces as FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => data.RestoreDatabaseAsync(backupPath + ".missing"));
    }

    [Fact]
    public async Task SettingsRoundTripAfterUpgradingAnOlderTable()
    {
        // Creates the older AppSettings shape, which has ShowResetCards and none of the newer
        // columns, before any service opens the file; the using block closes this connection
        // first.
        await using (var connection = new SqliteConnection($"Data Source={app.DatabasePath}"))
        {
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            command.CommandText =
                """
                CREATE TABLE AppSettings (Id INTEGER PRIMARY KEY, TimeDisplayMode TEXT NOT NULL, ShowResetCards INTEGER NOT NULL DEFAULT 1);
                INSERT INTO AppSettings (Id, TimeDisplayMode, ShowResetCards) VALUES (1, 'Utc', 0);
                """;
            await command.ExecuteNonQueryAsync();
        }

        using var services = app.Build();
        var state = services.GetRequiredService<ApplicationSettingsSessionState>();
        // Initializing reads the old row: 'Utc' and ShowResetCards 0 become TimeDisplayMode.Utc
        // and ShowResetTimestamps false, and every other field comes from
        // ApplicationSettings.Default.
        await state.InitializeAsync();
        Assert.Equal(ApplicationSettings.Default with { TimeDisplayMode = TimeDisplayMode.Utc, ShowResetTimestamps = false }, state.CurrentSettings);

        // Any Guid will do, because no character with this id has to exist for it to be stored.
        var characterId = Guid.NewGuid();
        await state.UpdateThemePresetAsync(ThemePreset.RuneStone);
        await state.UpdateCompactModeAsync(true);
        await state.UpdateSecondarySkillGainColumnAsync(SkillGainComparisonColumn.ThisYear);
        await state.UpdateSelectedDisplayCharacterAsync(characterId);
        await state.UpdateShowResetTimestampsAsync(true);

        // Loading straight from the store after the five updates must equal the session copy, so
        // each update was written through; ShowResetTimestamps true overwrites the upgraded false.
        var reloaded = await services.GetRequiredService<IApplicationSettingsStore>().LoadSettingsAsync();
        Assert.Equal(state.CurrentSettings, reloaded);
        Assert.Equal(characterId, reloaded.SelectedDisplayCharacterId);
    }

    /// <summary>
    /// Against the installed 1.4.0: a higher manifest version is an update that uses the manifest's
    /// installer, and an equal version is no update with the download link as installer. An
    /// unreadable version, a non-JSON body or a server error each fail with no installer.
    /// </summary>
    [Theory]
    [InlineData("{\"version\":\"2.1\",\"installerUrl\":\"https://example.test/setup.exe\"}", HttpStatusCode.OK, UpdateCheckStatus.UpdateAvailable, "https://example.test/setup.exe")]
    [InlineData("{\"version\":\"1.4.0\"}", HttpStatusCode.OK, UpdateCheckStatus.NoUpdate, RuneGainsLinks.DownloadUrl)]
    [InlineData("{\"version\":\"soon\"}", HttpStatusCode.OK, UpdateCheckStatus.CheckFailed, null)]
    [InlineData("not json", HttpStatusCode.OK, UpdateCheckStatus.CheckFailed, null)]
    [InlineData("", HttpStatusCode.InternalServerError, UpdateCheckStatus.CheckFailed, null)]
    public async Task UpdateCheckComparesTheManifestVersion(string manifest, HttpStatusCode status, UpdateCheckStatus expected, string? installer)
    {
        // The handler matches only path and query, so the manifest is served for the stable
        // manifest address whatever its host.
        app.Responses[new Uri(RuneGainsLinks.StableManifestUrl).PathAndQuery] = () => TestApp.Text(manifest, status);
        using var services = app.Build();

        var result = await services.GetRequiredService<UpdateCheckService>().CheckForUpdatesAsync("1.4.0");

        Assert.Equal(expected, result.Status);
        Assert.Equal(installer, result.InstallerUri?.ToString());
        // A message is present exactly when the check failed.
        Assert.Equal(expected == UpdateCheckStatus.CheckFailed, result.Message is not null);
    }

    [Fact]
    public async Task AdventureLogItemsAreFiledUnderTheirSkill()
    {
        // The feed lists its items oldest first: a Runecrafting level, a quest, then a 99 in
        // Magic.
        app.AnswerAdventureLog("Alpha",
            """
            <rss version="2.0"><channel>
            <item><title>Levelled up Runecrafting.</title><description>I am now level 60 in Runecrafting.</description><pubDate>Tue, 15 Dec 2026 18:04:00 GMT</pubDate></item>
            <item><title>Quest complete: Cook's Assistant</title><description>I completed a quest.</description><pubDate>Wed, 16 Dec 2026 09:00:00 GMT</pubDate></item>
            <item><title>99 Magic</title><description>I reached level 99 in Magic.</description><pubDate>Thu, 17 Dec 2026 10:00:00 GMT</pubDate></item>
            </channel></rss>
            """);
        using var services = app.Build();

        var entries = await services.GetRequiredService<IRuneScapeAdventureLogClient>().GetRecentActivitiesAsync("Alpha");

        // Entries come back newest first; a skill named in an item gives its category, and the
        // quest falls to the generic Activity.
        Assert.Equal(["Magic", "Activity", "Runecrafting"], entries.Select(entry => entry.CategoryLabel));
        // Only the 99 counts as major; the level 60 does not.
        Assert.Equal([true, false, false], entries.Select(entry => entry.IsMajor));
        Assert.Equal(SkillIconCatalog.GetIconPath("Runecrafting"), entries[2].CategoryIconPath);
        Assert.False(entries[1].HasCategoryIcon);
        // An unanswered player gets a 404 and yields an empty list rather than an exception.
        Assert.Empty(await services.GetRequiredService<IRuneScapeAdventureLogClient>().GetRecentActivitiesAsync("Nobody"));
    }

    [Fact]
    public void PlayersLookupShowsStatsOrNotFound()
    {
        app.AnswerHiscores("Alpha", Csv);
        using var context = app.CreateContext();
        var page = context.Render<Players>();

        page.Find("#playerName").Change("Alpha");
        page.Find("form").Submit();
        // Total XP is the overall 15,200,000 with thousands separators; WaitForAssertion retries
        // until the asynchronous lookup has rendered.
        page.WaitForAssertion(() => Assert.Contains("Total XP: 15,200,000", page.Markup));

        page.Find("#playerName").Change("Nobody");
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Contains("No public hiscores profile was found for that player.", page.Markup));
        // A not-found lookup clears the earlier player's stats.
        Assert.DoesNotContain("Total XP:", page.Markup);
        // Looking players up does not create a profile.
        Assert.Null(context.Services.GetRequiredService<ProfileSessionState>().CurrentProfile);
    }

    [Fact]
    public void SettingsCreatesAProfileAddsAndRemovesACharacter()
    {
        app.AnswerHiscores("Alpha", Csv);
        using var context = app.CreateContext();
        var page = context.Render<Settings>();
        // The tabs render only after settings load, so the click on the third tab is retried
        // inside WaitForAssertion until that tab exists.
        page.WaitForAssertion(() => page.FindAll("button[role=tab]")[2].Click());

        page.Find("#profileDisplayName").Change("Me");
        page.Find("form").Submit();
        // The Add Character form appears only once the profile exists.
        page.WaitForAssertion(() => Assert.Contains("Add Character", page.Markup));

        page.Find("#characterDisplayName").Change("Nobody");
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Contains("No public hiscores profile was found for that character.", page.Markup));

        page.Find("#characterDisplayName").Change("Alpha");
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Contains("Character added and automatic baseline snapshot saved.", page.Markup));
        Assert.Contains("<td>Alpha</td>", page.Markup);

        // Remove opens a confirmation whose Delete character button stays disabled until the name
        // is typed and the acknowledgement is checked.
        page.FindAll("button").Single(button => button.TextContent.Trim() == "Remove").Click();
        var delete = () => page.FindAll("button").Single(button => button.TextContent.Trim() == "Delete character");
        Assert.True(delete().HasAttribute("disabled"));
        page.Find("#removeCharacterName").Change("Alpha");
        page.Find("#removeCharacterAcknowledgement").Change(true);
        delete().Click();
        page.WaitForAssertion(() => Assert.Contains("Alpha was removed.", page.Markup));
        Assert.DoesNotContain("<td>Alpha</td>", page.Markup);
    }
}
