/*
 * Persists one profile, its characters, application settings and per-character hiscore snapshots
 * in a single SQLite file, and provides reset, backup and restore of that file. Nearly every
 * public method first calls EnsureCreatedAsync, which creates missing tables and upgrades older
 * schemas by adding columns. It then opens a fresh connection through OpenConnectionAsync, so
 * foreign-key cascades are active. Profile saves and snapshot inserts run inside a transaction
 * that is committed only at the end, so an exception leaves those writes undone. Each snapshot is
 * stored as a header row plus ordered skill rows. Restore copies the chosen file to a staged copy,
 * and a second store instance validates that copy before it replaces the live file.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;
using RuneGains.Domain.Models;

namespace RuneGains.App.Services;

/// <summary>
/// Implements five store interfaces over one database file, so settings, profile, snapshot, reset
/// and data-management callers all share the same path and schema. No connection is kept between
/// calls; each method opens and disposes its own.
/// </summary>
public sealed class SqliteProfileStore : IProfileStore, IApplicationSettingsStore, IXpSnapshotStore, IDevelopmentDatabaseStore, IDataManagementStore
{
    /// <summary>
    /// Connection string for the live database, reused by every connection this instance opens to
    /// its own file.
    /// </summary>
    private readonly string connectionString;
    /// <summary>
    /// Raw configured path, kept alongside the connection string because directory creation, file
    /// size reporting and restore need the file path itself rather than a connection.
    /// </summary>
    private readonly string databasePath;

    public SqliteProfileStore(IOptions<ProfileDatabaseOptions> options)
    {
        databasePath = options.Value.DatabasePath;

        // The builder quotes the path as needed, so a path containing spaces or semicolons still
        // forms a valid connection string.
        connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath
        }.ToString();
    }

    /// <summary>
    /// Idempotent: every table uses IF NOT EXISTS and each migration checks the current columns
    /// first, so it can run at the start of every operation.
    /// </summary>
    public async Task EnsureCreatedAsync(CancellationToken cancellationToken = default)
    {
        // SQLite creates a missing database file but not a missing folder, so the parent directory
        // is created first; a bare file name gives an empty directory and is skipped.
        var directory = Path.GetDirectoryName(databasePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await using var connection = await OpenConnectionAsync(cancellationToken);
        // The CHECK on Id pins the settings table to one row with Id 1, which the load and save
        // methods address directly.
        await ExecuteNonQueryAsync(
            connection,
            """
            CREATE TABLE IF NOT EXISTS AppSettings (
                Id INTEGER PRIMARY KEY CHECK (Id = 1),
                TimeDisplayMode TEXT NOT NULL,
                ShowResetTimestamps INTEGER NOT NULL,
                DefaultDashboardTab TEXT NOT NULL,
                DefaultAllSkillsGraphSelection TEXT NOT NULL,
                EnableVirtualLevels INTEGER NOT NULL,
                ShowSkillProgressBars INTEGER NOT NULL,
                PrimarySkillGainColumn TEXT NOT NULL,
                SecondarySkillGainColumn TEXT NOT NULL,
                CompactMode INTEGER NOT NULL,
                ThemePreset TEXT NOT NULL,
                LastBackupExportedAtUtc TEXT NULL,
                BackupReminderDismissedAtUtc TEXT NULL
            );
            """,
            cancellationToken);
        // Runs right after the CREATE because IF NOT EXISTS leaves an older table untouched, and
        // this step adds the columns it lacks. On a fresh database it still adds
        // SelectedDisplayCharacterId, which the CREATE statement does not list.
        await EnsureAppSettingsSchemaAsync(connection, cancellationToken);

        // MainCharacterId has no foreign key, so deleting a character does not clear or block this
        // value.
        await ExecuteNonQueryAsync(
            connection,
            """
            CREATE TABLE IF NOT EXISTS Profiles (
                Id TEXT PRIMARY KEY,
                DisplayName TEXT NOT NULL,
                CreatedAt TEXT NOT NULL,
                MainCharacterId TEXT NULL
            );
            """,
            cancellationToken);

        // ON DELETE CASCADE takes effect only because OpenConnectionAsync turns foreign keys on;
        // removing a profile then removes its characters.
        await ExecuteNonQueryAsync(
            connection,
            """
            CREATE TABLE IF NOT EXISTS Characters (
                Id TEXT PRIMARY KEY,
                ProfileId TEXT NOT NULL,
                DisplayName TEXT NOT NULL,
                AddedAt TEXT NOT NULL,
                FOREIGN KEY(ProfileId) REFERENCES Profiles(Id) ON DELETE CASCADE
            );
            """,
            cancellationToken);

        // SnapshotKind and BlockStartUtc are not in this CREATE; EnsureHiscoreSnapshotSchemaAsync
        // adds them, so new and old databases end up with the same columns.
        await ExecuteNonQueryAsync(
            connection,
            """
            CREATE TABLE IF NOT EXISTS HiscoreSnapshots (
                Id TEXT PRIMARY KEY,
                CharacterId TEXT NOT NULL,
                PlayerName TEXT NOT NULL,
                RetrievedAt TEXT NOT NULL,
                OverallRank INTEGER NOT NULL,
                OverallLevel INTEGER NOT NULL,
                OverallExperience INTEGER NOT NULL,
                FOREIGN KEY(CharacterId) REFERENCES Characters(Id) ON DELETE CASCADE
            );
            """,
            cancellationToken);
        // Must run before any snapshot insert, since InsertSnapshotAsync writes SnapshotKind and
        // BlockStartUtc and relies on the unique index created there.
        await EnsureHiscoreSnapshotSchemaAsync(connection, cancellationToken);

        // The composite key forbids two rows with the same skill name in one snapshot; SortOrder
        // keeps the original list order, which the key itself does not.
        await ExecuteNonQueryAsync(
            connection,
            """
            CREATE TABLE IF NOT EXISTS HiscoreSnapshotSkills (
                SnapshotId TEXT NOT NULL,
                SortOrder INTEGER NOT NULL,
                SkillName TEXT NOT NULL,
                Rank INTEGER NOT NULL,
                Level INTEGER NOT NULL,
                Experience INTEGER NOT NULL,
                PRIMARY KEY (SnapshotId, SkillName),
                FOREIGN KEY(SnapshotId) REFERENCES HiscoreSnapshots(Id) ON DELETE CASCADE
            );
            """,
            cancellationToken);
    }

    /// <summary>
    /// Loads the earliest-created profile with its characters, or returns null when the Profiles
    /// table is empty.
    /// </summary>
    public async Task<RuneGainsProfile?> LoadProfileAsync(CancellationToken cancellationToken = default)
    {
        // Every public entry point repeats this call so the schema is current even on the first
        // use of a new file.
        await EnsureCreatedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);

        await using var profileCommand = connection.CreateCommand();
        // ORDER BY CreatedAt with LIMIT 1 picks the oldest row; SaveProfileAsync deletes every
        // other profile, so normally only one exists.
        profileCommand.CommandText =
            """
            SELECT Id, DisplayName, CreatedAt, MainCharacterId
            FROM Profiles
            ORDER BY CreatedAt
            LIMIT 1;
            """;

        await using var profileReader = await profileCommand.ExecuteReaderAsync(cancellationToken);
        if (!await profileReader.ReadAsync(cancellationToken))
        {
            return null;
        }

        // Guid.Parse and DateTimeOffset.Parse throw on malformed stored text; profile rows have no
        // fallback, unlike settings.
        var profileId = Guid.Parse(profileReader.GetString(0));
        var displayName = profileReader.GetString(1);
        var createdAt = DateTimeOffset.Parse(profileReader.GetString(2));
        // A NULL MainCharacterId becomes a null Guid rather than Guid.Empty.
        var mainCharacterId = profileReader.IsDBNull(3) ? (Guid?)null : Guid.Parse(profileReader.GetString(3));
        // The reader is released here, before the next command runs on the same connection,
        // instead of at the end of the method.
        await profileReader.DisposeAsync();

        var characters = new List<RuneScapeCharacter>();
        await using var characterCommand = connection.CreateCommand();
        characterCommand.CommandText =
            """
            SELECT Id, DisplayName, AddedAt
            FROM Characters
            WHERE ProfileId = $profileId
            ORDER BY AddedAt;
            """;
        // Bound as the same Guid string form that SaveProfileAsync writes, so the text comparison
        // matches.
        characterCommand.Parameters.AddWithValue("$profileId", profileId.ToString());

        // Characters are read in AddedAt order, which becomes the order of the list passed to
        // Rehydrate.
        await using var characterReader = await characterCommand.ExecuteReaderAsync(cancellationToken);
        while (await characterReader.ReadAsync(cancellationToken))
        {
            characters.Add(new RuneScapeCharacter(
                Guid.Parse(characterReader.GetString(0)),
                characterReader.GetString(1),
                DateTimeOffset.Parse(characterReader.GetString(2))));
        }

        return RuneGainsProfile.Rehydrate(
            profileId,
            displayName,
            createdAt,
            mainCharacterId,
            characters);
    }

    /// <summary>
    /// Makes the stored data match the given profile in one transaction. Other profiles and removed
    /// characters are deleted, then the profile and each current character are upserted. If any
    /// step throws, the transaction is disposed without a commit and nothing changes.
    /// </summary>
    public async Task SaveProfileAsync(RuneGainsProfile profile, CancellationToken cancellationToken = default)
    {
        await EnsureCreatedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        // Keeps the single-profile rule: any profile with another Id is deleted, and because
        // foreign keys are on, its characters and their snapshots go with it.
        await using (var deleteProfilesCommand = connection.CreateCommand())
        {
            deleteProfilesCommand.Transaction = (SqliteTransaction)transaction;
            deleteProfilesCommand.CommandText = "DELETE FROM Profiles WHERE Id <> $id;";
            deleteProfilesCommand.Parameters.AddWithValue("$id", profile.Id.ToString());
            await deleteProfilesCommand.ExecuteNonQueryAsync(cancellationToken);
        }

        // With no characters there is nothing to exclude, so all of the profile's characters are
        // deleted rather than building an empty NOT IN list.
        if (profile.Characters.Count == 0)
        {
            await using var deleteCharactersCommand = connection.CreateCommand();
            deleteCharactersCommand.Transaction = (SqliteTransaction)transaction;
            deleteCharactersCommand.CommandText = "DELETE FROM Characters WHERE ProfileId = $profileId;";
            deleteCharactersCommand.Parameters.AddWithValue("$profileId", profile.Id.ToString());
            await deleteCharactersCommand.ExecuteNonQueryAsync(cancellationToken);
        }
        else
        {
            // Each character Id gets its own numbered parameter. For two characters the SQL reads
            // NOT IN ($characterId0, $characterId1), and the values are bound below, so no Id text
            // is placed in the SQL itself.
            var characterIds = profile.Characters
                .Select((character, index) => new { Parameter = $"$characterId{index}", Value = character.Id.ToString() })
                .ToArray();

            // Deleted characters cascade to their snapshots and skill rows; characters that remain
            // keep their history.
            await using var deleteRemovedCharactersCommand = connection.CreateCommand();
            deleteRemovedCharactersCommand.Transaction = (SqliteTransaction)transaction;
            deleteRemovedCharactersCommand.CommandText =
                $"""
                DELETE FROM Characters
                WHERE ProfileId = $profileId
                    AND Id NOT IN ({string.Join(", ", characterIds.Select(characterId => characterId.Parameter))});
                """;
            deleteRemovedCharactersCommand.Parameters.AddWithValue("$profileId", profile.Id.ToString());
            foreach (var characterId in characterIds)
            {
                deleteRemovedCharactersCommand.Parameters.AddWithValue(characterId.Parameter, characterId.Value);
            }
            await deleteRemovedCharactersCommand.ExecuteNonQueryAsync(cancellationToken);
        }

        // The profile is written before the characters because each character row's ProfileId must
        // reference an existing profile while foreign keys are on.
        await using var profileCommand = connection.CreateCommand();
        profileCommand.Transaction = (SqliteTransaction)transaction;
        // ON CONFLICT DO UPDATE changes the existing row in place instead of removing it and
        // inserting it again.
        profileCommand.CommandText =
            """
            INSERT INTO Profiles (Id, DisplayName, CreatedAt, MainCharacterId)
            VALUES ($id, $displayName, $createdAt, $mainCharacterId)
            ON CONFLICT(Id) DO UPDATE SET
                DisplayName = excluded.DisplayName,
                CreatedAt = excluded.CreatedAt,
                MainCharacterId = excluded.MainCharacterId;
            """;
        profileCommand.Parameters.AddWithValue("$id", profile.Id.ToString());
        profileCommand.Parameters.AddWithValue("$displayName", profile.DisplayName);
        // The round-trip "O" format keeps the offset, and LoadProfileAsync parses it back with
        // DateTimeOffset.Parse.
        profileCommand.Parameters.AddWithValue("$createdAt", profile.CreatedAt.ToString("O"));
        // A missing main character is stored as SQL NULL; the cast to object lets the string and
        // DBNull branches share one type.
        profileCommand.Parameters.AddWithValue(
            "$mainCharacterId",
            profile.MainCharacter?.Id.ToString() ?? (object)DBNull.Value);
        await profileCommand.ExecuteNonQueryAsync(cancellationToken);

        // Each character is upserted with its own command; an existing Id is updated, including
        // being moved to this profile.
        foreach (var character in profile.Characters)
        {
            await using var characterCommand = connection.CreateCommand();
            characterCommand.Transaction = (SqliteTransaction)transaction;
            characterCommand.CommandText =
                """
                INSERT INTO Characters (Id, ProfileId, DisplayName, AddedAt)
                VALUES ($id, $profileId, $displayName, $addedAt)
                ON CONFLICT(Id) DO UPDATE SET
                    ProfileId = excluded.ProfileId,
                    DisplayName = excluded.DisplayName,
                    AddedAt = excluded.AddedAt;
                """;
            characterCommand.Parameters.AddWithValue("$id", character.Id.ToString());
            characterCommand.Parameters.AddWithValue("$profileId", profile.Id.ToString());
            characterCommand.Parameters.AddWithValue("$displayName", character.DisplayName);
            characterCommand.Parameters.AddWithValue("$addedAt", character.AddedAt.ToString("O"));
            await characterCommand.ExecuteNonQueryAsync(cancellationToken);
        }

        // Only this commit makes the deletes and upserts visible; an exception before it leaves
        // the database unchanged.
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Clears all profile, character and snapshot data but leaves the AppSettings row.
    /// </summary>
    public async Task DeleteProfileAsync(CancellationToken cancellationToken = default)
    {
        await EnsureCreatedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        // Children are deleted before parents, so each statement succeeds whether or not cascades
        // would have removed the rows; the whole text runs as one command.
        await ExecuteNonQueryAsync(
            connection,
            """
            DELETE FROM HiscoreSnapshotSkills;
            DELETE FROM HiscoreSnapshots;
            DELETE FROM Characters;
            DELETE FROM Profiles;
            """,
            cancellationToken);
    }

    /// <summary>
    /// Reads the single settings row. With no row it returns ApplicationSettings.Default, and each
    /// enum column that does not parse falls back to that default's value for the field.
    /// </summary>
    public async Task<ApplicationSettings> LoadSettingsAsync(CancellationToken cancellationToken = default)
    {
        await EnsureCreatedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);

        await using var command = connection.CreateCommand();
        // The column order here fixes the ordinals read below; for example, ordinal 9 is
        // ThemePreset and 12 is SelectedDisplayCharacterId, so adding a column means updating both
        // places.
        command.CommandText =
            """
            SELECT TimeDisplayMode,
                   ShowResetTimestamps,
                   DefaultDashboardTab,
                   DefaultAllSkillsGraphSelection,
                   EnableVirtualLevels,
                   ShowSkillProgressBars,
                   PrimarySkillGainColumn,
                   SecondarySkillGainColumn,
                   CompactMode,
                   ThemePreset,
                   LastBackupExportedAtUtc,
                   BackupReminderDismissedAtUtc,
                   SelectedDisplayCharacterId
            FROM AppSettings
            WHERE Id = 1;
            """;

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // No row exists on a fresh database or after ResetSettingsAsync.
        if (!await reader.ReadAsync(cancellationToken))
        {
            return ApplicationSettings.Default;
        }

        // Enums are stored by name; a stored name that is no longer in the enum, such as after a
        // member is renamed, loads as the default instead of throwing.
        var timeDisplayMode = Enum.TryParse<TimeDisplayMode>(reader.GetString(0), out var parsedTimeDisplayMode)
            ? parsedTimeDisplayMode
            : ApplicationSettings.Default.TimeDisplayMode;
        var dashboardTab = Enum.TryParse<DashboardStartTab>(reader.GetString(2), out var parsedDashboardTab)
            ? parsedDashboardTab
            : ApplicationSettings.Default.DefaultDashboardTab;
        var allSkillsGraphSelection = Enum.TryParse<AllSkillsGraphSelection>(reader.GetString(3), out var parsedGraph)
            ? parsedGraph
            : ApplicationSettings.Default.DefaultAllSkillsGraphSelection;
        var primarySkillGainColumn = Enum.TryParse<SkillGainComparisonColumn>(reader.GetString(6), out var parsedPrimarySkillColumn)
            ? parsedPrimarySkillColumn
            : ApplicationSettings.Default.PrimarySkillGainColumn;
        var secondarySkillGainColumn = Enum.TryParse<SkillGainComparisonColumn>(reader.GetString(7), out var parsedSecondarySkillColumn)
            ? parsedSecondarySkillColumn
            : ApplicationSettings.Default.SecondarySkillGainColumn;
        var themePreset = Enum.TryParse<ThemePreset>(reader.GetString(9), out var parsedThemePreset)
            ? parsedThemePreset
            : ApplicationSettings.Default.ThemePreset;

        // Booleans are stored as 1 or 0, and any other stored number reads as false. A
        // SelectedDisplayCharacterId that is not a valid Guid makes Guid.Parse throw, unlike the
        // two date columns, which become null when they cannot be parsed.
        return new ApplicationSettings(
            timeDisplayMode,
            reader.GetInt32(1) == 1,
            dashboardTab,
            allSkillsGraphSelection,
            reader.GetInt32(4) == 1,
            reader.GetInt32(5) == 1,
            primarySkillGainColumn,
            secondarySkillGainColumn,
            reader.GetInt32(8) == 1,
            themePreset,
            ReadNullableDateTimeOffset(reader, 10),
            ReadNullableDateTimeOffset(reader, 11),
            reader.IsDBNull(12) ? null : Guid.Parse(reader.GetString(12)));
    }

    /// <summary>
    /// Brings an older AppSettings table up to the current column set by adding each missing
    /// column. Defaults come from ApplicationSettings.Default, so existing rows get valid NOT NULL
    /// values.
    /// </summary>
    private static async Task EnsureAppSettingsSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var columnsCommand = connection.CreateCommand();
        columnsCommand.CommandText = "PRAGMA table_info(AppSettings);";

        // The set is filled once and is not updated after any ALTER, so every later check sees the
        // table as it was before this call.
        await using var reader = await columnsCommand.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            columns.Add(reader.GetString(1));
        }

        // The DEFAULT is required, because SQLite refuses to add a NOT NULL column without one.
        if (!columns.Contains("ShowResetTimestamps"))
        {
            await ExecuteNonQueryAsync(
                connection,
                "ALTER TABLE AppSettings ADD COLUMN ShowResetTimestamps INTEGER NOT NULL DEFAULT 1;",
                cancellationToken);
        }

        if (!columns.Contains("TimeDisplayMode"))
        {
            // The enum name goes into the SQL as a quoted literal, which LoadSettingsAsync parses
            // back by name.
            await ExecuteNonQueryAsync(
                connection,
                $"ALTER TABLE AppSettings ADD COLUMN TimeDisplayMode TEXT NOT NULL DEFAULT '{ApplicationSettings.Default.TimeDisplayMode}';",
                cancellationToken);
        }

        if (!columns.Contains("DefaultDashboardTab"))
        {
            await ExecuteNonQueryAsync(
                connection,
                $"ALTER TABLE AppSettings ADD COLUMN DefaultDashboardTab TEXT NOT NULL DEFAULT '{ApplicationSettings.Default.DefaultDashboardTab}';",
                cancellationToken);
        }

        if (!columns.Contains("DefaultAllSkillsGraphSelection"))
        {
            await ExecuteNonQueryAsync(
                connection,
                $"ALTER TABLE AppSettings ADD COLUMN DefaultAllSkillsGraphSelection TEXT NOT NULL DEFAULT '{ApplicationSettings.Default.DefaultAllSkillsGraphSelection}';",
                cancellationToken);
        }

        if (!columns.Contains("EnableVirtualLevels"))
        {
            // The boolean default is written as 1 or 0 to match how SaveSettingsAsync stores
            // booleans.
            await ExecuteNonQueryAsync(
                connection,
                $"ALTER TABLE AppSettings ADD COLUMN EnableVirtualLevels INTEGER NOT NULL DEFAULT {(ApplicationSettings.Default.EnableVirtualLevels ? 1 : 0)};",
                cancellationToken);
        }

        if (!columns.Contains("ShowSkillProgressBars"))
        {
            await ExecuteNonQueryAsync(
                connection,
                $"ALTER TABLE AppSettings ADD COLUMN ShowSkillProgressBars INTEGER NOT NULL DEFAULT {(ApplicationSettings.Default.ShowSkillProgressBars ? 1 : 0)};",
                cancellationToken);
        }

        if (!columns.Contains("PrimarySkillGainColumn"))
        {
            await ExecuteNonQueryAsync(
                connection,
                $"ALTER TABLE AppSettings ADD COLUMN PrimarySkillGainColumn TEXT NOT NULL DEFAULT '{ApplicationSettings.Default.PrimarySkillGainColumn}';",
                cancellationToken);
        }

        if (!columns.Contains("SecondarySkillGainColumn"))
        {
            await ExecuteNonQueryAsync(
                connection,
                $"ALTER TABLE AppSettings ADD COLUMN SecondarySkillGainColumn TEXT NOT NULL DEFAULT '{ApplicationSettings.Default.SecondarySkillGainColumn}';",
                cancellationToken);
        }

        if (!columns.Contains("CompactMode"))
        {
            await ExecuteNonQueryAsync(
                connection,
                $"ALTER TABLE AppSettings ADD COLUMN CompactMode INTEGER NOT NULL DEFAULT {(ApplicationSettings.Default.CompactMode ? 1 : 0)};",
                cancellationToken);
        }

        if (!columns.Contains("ThemePreset"))
        {
            await ExecuteNonQueryAsync(
                connection,
                $"ALTER TABLE AppSettings ADD COLUMN ThemePreset TEXT NOT NULL DEFAULT '{ApplicationSettings.Default.ThemePreset}';",
                cancellationToken);
        }

        if (!columns.Contains("LastBackupExportedAtUtc"))
        {
            // Nullable columns need no default; existing rows read them as NULL, which loads as a
            // null date.
            await ExecuteNonQueryAsync(
                connection,
                "ALTER TABLE AppSettings ADD COLUMN LastBackupExportedAtUtc TEXT NULL;",
                cancellationToken);
        }

        if (!columns.Contains("BackupReminderDismissedAtUtc"))
        {
            await ExecuteNonQueryAsync(
                connection,
                "ALTER TABLE AppSettings ADD COLUMN BackupReminderDismissedAtUtc TEXT NULL;",
                cancellationToken);
        }

        if (!columns.Contains("SelectedDisplayCharacterId"))
        {
            // This is the only place SelectedDisplayCharacterId is created; the CREATE statement
            // never includes it.
            await ExecuteNonQueryAsync(
                connection,
                "ALTER TABLE AppSettings ADD COLUMN SelectedDisplayCharacterId TEXT NULL;",
                cancellationToken);
        }

        // The set predates the ALTER above, so this branch runs only when ShowResetTimestamps was
        // just added. It then copies the older ShowResetCards value instead of keeping the default
        // 1. Once the column exists, later calls skip the copy.
        if (columns.Contains("ShowResetCards") && !columns.Contains("ShowResetTimestamps"))
        {
            await ExecuteNonQueryAsync(
                connection,
                "UPDATE AppSettings SET ShowResetTimestamps = ShowResetCards;",
                cancellationToken);
        }
    }

    /// <summary>
    /// Adds the snapshot kind and block columns to an older HiscoreSnapshots table, fills them in
    /// for existing rows, and creates the index that limits automatic-reset snapshots.
    /// </summary>
    private static async Task EnsureHiscoreSnapshotSchemaAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var columnsCommand = connection.CreateCommand();
        columnsCommand.CommandText = "PRAGMA table_info(HiscoreSnapshots);";

        await using var reader = await columnsCommand.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            columns.Add(reader.GetString(1));
        }

        if (!columns.Contains("SnapshotKind"))
        {
            // Existing rows all become Baseline until the backfill below reclassifies them.
            await ExecuteNonQueryAsync(
                connection,
                $"ALTER TABLE HiscoreSnapshots ADD COLUMN SnapshotKind TEXT NOT NULL DEFAULT '{TrackedSnapshotKind.Baseline}';",
                cancellationToken);
        }

        // The backfill runs only in the same call that adds BlockStartUtc, so it happens once per
        // database; on a new empty table it finds no rows and returns.
        if (!columns.Contains("BlockStartUtc"))
        {
            await ExecuteNonQueryAsync(
                connection,
                "ALTER TABLE HiscoreSnapshots ADD COLUMN BlockStartUtc TEXT NULL;",
                cancellationToken);
            // Runs before the unique index below is created, because duplicate rows in one block
            // would make CREATE UNIQUE INDEX fail.
            await BackfillSnapshotMetadataAsync(connection, cancellationToken);
        }

        // Partial unique index: among AutomaticReset rows, a character can have at most one row
        // per BlockStartUtc, while Baseline rows are not restricted. InsertSnapshotAsync uses
        // INSERT OR IGNORE against this index to skip repeats.
        await ExecuteNonQueryAsync(
            connection,
            """
            CREATE UNIQUE INDEX IF NOT EXISTS IX_HiscoreSnapshots_AutomaticResetBlock
            ON HiscoreSnapshots (CharacterId, BlockStartUtc)
            WHERE SnapshotKind = 'AutomaticReset' AND BlockStartUtc IS NOT NULL;
            """,
            cancellationToken);
    }

    /// <summary>
    /// Assigns SnapshotKind and BlockStartUtc to rows written before those columns existed. For
    /// each character the earliest row becomes the baseline, and each later row becomes an
    /// automatic reset for the weekly block containing its retrieval time. A later row that falls
    /// in a block already used is deleted.
    /// </summary>
    private static async Task BackfillSnapshotMetadataAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        // All rows are read into memory first, so the reader is closed before the updates and
        // deletes run.
        var snapshots = new List<(string Id, Guid CharacterId, DateTimeOffset RetrievedAt)>();

        await using var command = connection.CreateCommand();
        // Ordering by CharacterId, then RetrievedAt, then Id makes index 0 of each group the
        // earliest snapshot and breaks ties between equal timestamps the same way each time.
        command.CommandText =
            """
            SELECT Id, CharacterId, RetrievedAt
            FROM HiscoreSnapshots
            ORDER BY CharacterId, RetrievedAt, Id;
            """;

        await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                snapshots.Add((
                    reader.GetString(0),
                    Guid.Parse(reader.GetString(1)),
                    DateTimeOffset.Parse(reader.GetString(2))));
            }
        }

        // Nothing to classify, so no transaction is opened.
        if (snapshots.Count == 0)
        {
            return;
        }

        // Keys combine the character and block start; a failed Add marks a second snapshot in the
        // same block.
        var automaticResetBlocks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var snapshotsToDelete = new List<string>();

        // The updates and deletes take effect together when the transaction commits.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        // GroupBy keeps the source order inside each group, so the SQL ordering carries through to
        // the index test below.
        foreach (var group in snapshots.GroupBy(snapshot => snapshot.CharacterId))
        {
            var orderedSnapshots = group.ToArray();
            for (var index = 0; index < orderedSnapshots.Length; index++)
            {
                var snapshot = orderedSnapshots[index];
                // Example: snapshots A, B and C for one character, with B and C in the same weekly
                // block. A becomes Baseline, with its own RetrievedAt as block start. B becomes
                // AutomaticReset for that week. C produces the same key as B and is queued for
                // deletion.
                var snapshotKind = index == 0
                    ? TrackedSnapshotKind.Baseline
                    : TrackedSnapshotKind.AutomaticReset;
                // A baseline's block start is its retrieval time; a reset's block start is the
                // weekly reset start that XpResetSchedule computes from the retrieval time.
                var blockStartUtc = snapshotKind == TrackedSnapshotKind.Baseline
                    ? snapshot.RetrievedAt
                    : XpResetSchedule.GetCurrentResetStart(XpResetPeriod.Weekly, snapshot.RetrievedAt);

                if (snapshotKind == TrackedSnapshotKind.AutomaticReset)
                {
                    // The "N" Guid form and round-trip date form give an exact key, so different
                    // characters or different weekly starts never produce the same key.
                    var blockKey = $"{snapshot.CharacterId:N}:{blockStartUtc:O}";
                    if (!automaticResetBlocks.Add(blockKey))
                    {
                        // The duplicate is not updated, and its deletion waits until every group
                        // has been processed.
                        snapshotsToDelete.Add(snapshot.Id);
                        continue;
                    }
                }

                await using var updateCommand = connection.CreateCommand();
                updateCommand.Transaction = (SqliteTransaction)transaction;
                updateCommand.CommandText =
                    """
                    UPDATE HiscoreSnapshots
                    SET SnapshotKind = $snapshotKind,
                        BlockStartUtc = $blockStartUtc
                    WHERE Id = $id;
                    """;
                updateCommand.Parameters.AddWithValue("$snapshotKind", snapshotKind.ToString());
                // Stored in the same "O" text form that HasAutomaticResetSnapshotAsync compares
                // against.
                updateCommand.Parameters.AddWithValue("$blockStartUtc", blockStartUtc.ToString("O"));
                updateCommand.Parameters.AddWithValue("$id", snapshot.Id);
                await updateCommand.ExecuteNonQueryAsync(cancellationToken);
            }
        }

        if (snapshotsToDelete.Count > 0)
        {
            foreach (var snapshotId in snapshotsToDelete)
            {
                // Deleting a snapshot header cascades to its skill rows, because this connection
                // has foreign keys on.
                await using var deleteCommand = connection.CreateCommand();
                deleteCommand.Transaction = (SqliteTransaction)transaction;
                deleteCommand.CommandText = "DELETE FROM HiscoreSnapshots WHERE Id = $id;";
                deleteCommand.Parameters.AddWithValue("$id", snapshotId);
                await deleteCommand.ExecuteNonQueryAsync(cancellationToken);
            }
        }

        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Upserts every field into row 1, so a save always replaces the whole settings record,
    /// including nullable values set back to NULL.
    /// </summary>
    public async Task SaveSettingsAsync(ApplicationSettings settings, CancellationToken cancellationToken = default)
    {
        await EnsureCreatedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);

        await using var command = connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO AppSettings (
                Id,
                TimeDisplayMode,
                ShowResetTimestamps,
                DefaultDashboardTab,
                DefaultAllSkillsGraphSelection,
                EnableVirtualLevels,
                ShowSkillProgressBars,
                PrimarySkillGainColumn,
                SecondarySkillGainColumn,
                CompactMode,
                ThemePreset,
                LastBackupExportedAtUtc,
                BackupReminderDismissedAtUtc,
                SelectedDisplayCharacterId)
            VALUES (
                1,
                $timeDisplayMode,
                $showResetTimestamps,
                $defaultDashboardTab,
                $defaultAllSkillsGraphSelection,
                $enableVirtualLevels,
                $showSkillProgressBars,
                $primarySkillGainColumn,
                $secondarySkillGainColumn,
                $compactMode,
                $themePreset,
                $lastBackupExportedAtUtc,
                $backupReminderDismissedAtUtc,
                $selectedDisplayCharacterId)
            ON CONFLICT(Id) DO UPDATE SET
                TimeDisplayMode = excluded.TimeDisplayMode,
                ShowResetTimestamps = excluded.ShowResetTimestamps,
                DefaultDashboardTab = excluded.DefaultDashboardTab,
                DefaultAllSkillsGraphSelection = excluded.DefaultAllSkillsGraphSelection,
                EnableVirtualLevels = excluded.EnableVirtualLevels,
                ShowSkillProgressBars = excluded.ShowSkillProgressBars,
                PrimarySkillGainColumn = excluded.PrimarySkillGainColumn,
                SecondarySkillGainColumn = excluded.SecondarySkillGainColumn,
                CompactMode = excluded.CompactMode,
                ThemePreset = excluded.ThemePreset,
                LastBackupExportedAtUtc = excluded.LastBackupExportedAtUtc,
                BackupReminderDismissedAtUtc = excluded.BackupReminderDismissedAtUtc,
                SelectedDisplayCharacterId = excluded.SelectedDisplayCharacterId;
            """;
        // Enums are written by name, matching the by-name parse in LoadSettingsAsync.
        command.Parameters.AddWithValue("$timeDisplayMode", settings.TimeDisplayMode.ToString());
        command.Parameters.AddWithValue("$showResetTimestamps", settings.ShowResetTimestamps ? 1 : 0);
        command.Parameters.AddWithValue("$defaultDashboardTab", settings.DefaultDashboardTab.ToString());
        command.Parameters.AddWithValue("$defaultAllSkillsGraphSelection", settings.DefaultAllSkillsGraphSelection.ToString());
        command.Parameters.AddWithValue("$enableVirtualLevels", settings.EnableVirtualLevels ? 1 : 0);
        command.Parameters.AddWithValue("$showSkillProgressBars", settings.ShowSkillProgressBars ? 1 : 0);
        command.Parameters.AddWithValue("$primarySkillGainColumn", settings.PrimarySkillGainColumn.ToString());
        command.Parameters.AddWithValue("$secondarySkillGainColumn", settings.SecondarySkillGainColumn.ToString());
        command.Parameters.AddWithValue("$compactMode", settings.CompactMode ? 1 : 0);
        command.Parameters.AddWithValue("$themePreset", settings.ThemePreset.ToString());
        // Dates go through ToDatabaseValue so they are stored in UTC.
        command.Parameters.AddWithValue("$lastBackupExportedAtUtc", ToDatabaseValue(settings.LastBackupExportedAtUtc));
        command.Parameters.AddWithValue("$backupReminderDismissedAtUtc", ToDatabaseValue(settings.BackupReminderDismissedAtUtc));
        // A null selection becomes SQL NULL, which LoadSettingsAsync reads back as null.
        command.Parameters.AddWithValue("$selectedDisplayCharacterId", settings.SelectedDisplayCharacterId?.ToString() ?? (object)DBNull.Value);

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Returns null for a NULL column or for text that does not parse, so a damaged date never
    /// stops settings from loading; parsed values are converted to UTC.
    /// </summary>
    private static DateTimeOffset? ReadNullableDateTimeOffset(SqliteDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal))
        {
            return null;
        }

        return DateTimeOffset.TryParse(reader.GetString(ordinal), out var value)
            ? value.ToUniversalTime()
            : null;
    }

    /// <summary>
    /// Converts to UTC before formatting, so a value with a +02:00 offset is stored as the same
    /// instant with a +00:00 offset; null maps to DBNull.
    /// </summary>
    private static object ToDatabaseValue(DateTimeOffset? value) =>
        value is null
            ? DBNull.Value
            : value.Value.ToUniversalTime().ToString("O");

    /// <summary>
    /// Removing the row makes the next LoadSettingsAsync return ApplicationSettings.Default; the
    /// table and its columns stay.
    /// </summary>
    public async Task ResetSettingsAsync(CancellationToken cancellationToken = default)
    {
        await EnsureCreatedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await ExecuteNonQueryAsync(connection, "DELETE FROM AppSettings;", cancellationToken);
    }

    /// <summary>
    /// Drops every table and rebuilds an empty schema, deleting all profiles, characters, snapshots
    /// and settings.
    /// </summary>
    public async Task ResetDatabaseAsync(CancellationToken cancellationToken = default)
    {
        var directory = Path.GetDirectoryName(databasePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // A plain connection is used instead of OpenConnectionAsync because foreign keys are
        // switched off here for the drops.
        await using (var connection = new SqliteConnection(connectionString))
        {
            await connection.OpenAsync(cancellationToken);
            // With foreign keys off, dropping tables runs no cascading deletes or reference
            // checks; child tables are still dropped first.
            await ExecuteNonQueryAsync(connection, "PRAGMA foreign_keys = OFF;", cancellationToken);
            await ExecuteNonQueryAsync(
                connection,
                """
                DROP TABLE IF EXISTS HiscoreSnapshotSkills;
                DROP TABLE IF EXISTS HiscoreSnapshots;
                DROP TABLE IF EXISTS Characters;
                DROP TABLE IF EXISTS Profiles;
                DROP TABLE IF EXISTS AppSettings;
                """,
                cancellationToken);
            // Re-enabled before the connection closes; OpenConnectionAsync turns them on again for
            // every later connection anyway.
            await ExecuteNonQueryAsync(connection, "PRAGMA foreign_keys = ON;", cancellationToken);
        }

        // Runs after the drop connection is disposed and recreates all tables, including the
        // migrated columns and the unique index.
        await EnsureCreatedAsync(cancellationToken);
    }

    /// <summary>
    /// Counts snapshot rows and the distinct characters that have snapshots, and reports the
    /// database file's location and size.
    /// </summary>
    public async Task<DataManagementSummary> GetDataSummaryAsync(CancellationToken cancellationToken = default)
    {
        await EnsureCreatedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);

        // COUNT returns a 64-bit integer, which Convert.ToInt32 narrows to int.
        var snapshotCount = Convert.ToInt32(
            await ExecuteScalarAsync(connection, "SELECT COUNT(*) FROM HiscoreSnapshots;", cancellationToken));
        // Characters are counted through snapshot rows, so a character with no snapshots is not
        // included.
        var trackedCharacterCount = Convert.ToInt32(
            await ExecuteScalarAsync(connection, "SELECT COUNT(DISTINCT CharacterId) FROM HiscoreSnapshots;", cancellationToken));

        // When GetDirectoryName returns null, as for a root path, the directory is reported as an
        // empty string.
        var databaseDirectory = Path.GetDirectoryName(databasePath) ?? string.Empty;
        // The size is read from the file after EnsureCreatedAsync has run, and is reported as 0 if
        // the file does not exist.
        var databaseFile = new FileInfo(databasePath);
        return new DataManagementSummary(
            databasePath,
            databaseDirectory,
            databaseFile.Exists,
            databaseFile.Exists ? databaseFile.Length : 0,
            snapshotCount,
            trackedCharacterCount);
    }

    /// <summary>
    /// Removes all snapshots and their skill rows, deleting skill rows first, but keeps the
    /// profile, characters and settings.
    /// </summary>
    public async Task ClearXpHistoryAsync(CancellationToken cancellationToken = default)
    {
        await EnsureCreatedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await ExecuteNonQueryAsync(
            connection,
            """
            DELETE FROM HiscoreSnapshotSkills;
            DELETE FROM HiscoreSnapshots;
            """,
            cancellationToken);
    }

    /// <summary>
    /// Stores a baseline snapshot whose block start is its own retrieval time. Baselines are
    /// outside the unique index, so repeated calls add more baseline rows.
    /// </summary>
    public async Task SaveBaselineSnapshotAsync(
        Guid characterId,
        PlayerSnapshot snapshot,
        CancellationToken cancellationToken = default)
    {
        await EnsureCreatedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        // Baselines use a plain INSERT, so any constraint error throws and the transaction is
        // never committed.
        await InsertSnapshotAsync(
            connection,
            (SqliteTransaction)transaction,
            characterId,
            snapshot,
            TrackedSnapshotKind.Baseline,
            snapshot.RetrievedAt,
            cancellationToken);

        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Returns true when a new automatic-reset snapshot was stored, and false when the character
    /// already has one for resetBlockStartUtc.
    /// </summary>
    public async Task<bool> SaveAutomaticResetSnapshotAsync(
        Guid characterId,
        DateTimeOffset resetBlockStartUtc,
        PlayerSnapshot snapshot,
        CancellationToken cancellationToken = default)
    {
        await EnsureCreatedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        var saved = await InsertSnapshotAsync(
            connection,
            (SqliteTransaction)transaction,
            characterId,
            snapshot,
            TrackedSnapshotKind.AutomaticReset,
            resetBlockStartUtc,
            cancellationToken);

        // A false result still commits; nothing was written, so the commit changes nothing.
        await transaction.CommitAsync(cancellationToken);
        return saved;
    }

    /// <summary>
    /// Stores one automatic-reset snapshot per entry in a single transaction and returns how many
    /// were new. Example: three entries, one of which already has a row for the block, returns 2.
    /// An exception from any insert leaves the transaction uncommitted, so none of the entries are
    /// kept.
    /// </summary>
    public async Task<int> SaveAutomaticResetSnapshotsAsync(
        IReadOnlyList<(Guid CharacterId, PlayerSnapshot Snapshot)> snapshots,
        DateTimeOffset resetBlockStartUtc,
        CancellationToken cancellationToken = default)
    {
        await EnsureCreatedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        var savedCount = 0;
        // An empty list commits an empty transaction and returns 0.
        foreach (var (characterId, snapshot) in snapshots)
        {
            if (await InsertSnapshotAsync(
                    connection,
                    (SqliteTransaction)transaction,
                    characterId,
                    snapshot,
                    TrackedSnapshotKind.AutomaticReset,
                    resetBlockStartUtc,
                    cancellationToken))
            {
                savedCount++;
            }
        }

        await transaction.CommitAsync(cancellationToken);
        return savedCount;
    }

    /// <summary>
    /// Copies the live database to destinationDatabasePath with SQLite's online backup, replacing
    /// any existing file there.
    /// </summary>
    public async Task BackupDatabaseAsync(
        string destinationDatabasePath,
        CancellationToken cancellationToken = default)
    {
        // Rejects null, empty or whitespace paths before anything is touched.
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationDatabasePath);
        await EnsureCreatedAsync(cancellationToken);

        var destinationDirectory = Path.GetDirectoryName(destinationDatabasePath);
        if (!string.IsNullOrWhiteSpace(destinationDirectory))
        {
            Directory.CreateDirectory(destinationDirectory);
        }

        // Removes the old destination file and its -wal and -shm files, so stale journal files
        // cannot be applied to the new copy.
        DeleteSidecarFiles(destinationDatabasePath);

        await using var sourceConnection = await OpenConnectionAsync(cancellationToken);
        await using var destinationConnection = new SqliteConnection(
            new SqliteConnectionStringBuilder
            {
                DataSource = destinationDatabasePath
            }.ToString());

        try
        {
            await destinationConnection.OpenAsync(cancellationToken);
            // BackupDatabase copies the source pages into the destination connection's database,
            // which the open call above created.
            sourceConnection.BackupDatabase(destinationConnection);
        }
        catch
        {
            // The destination is closed before deletion so the partial files can be removed; the
            // original exception is then rethrown.
            destinationConnection.Close();
            DeleteSidecarFiles(destinationDatabasePath);
            throw;
        }
    }

    /// <summary>
    /// Replaces the live database with the contents of a backup file and keeps a copy of the
    /// current data, which is written back if the replacement copy fails.
    /// </summary>
    public async Task RestoreDatabaseAsync(
        string sourceDatabasePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceDatabasePath);
        // Checked explicitly because opening a missing path would create an empty database rather
        // than fail.
        if (!File.Exists(sourceDatabasePath))
        {
            throw new FileNotFoundException("The selected backup file was not found.", sourceDatabasePath);
        }

        // Ensures the live file exists and has the current schema before it is copied to the
        // safety file.
        await EnsureCreatedAsync(cancellationToken);

        var directory = Path.GetDirectoryName(databasePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // One random id names both temporary files, so repeated restores do not reuse names.
        var operationId = Guid.NewGuid().ToString("N");
        // Temporary files sit next to the database. Only when GetDirectoryName returns null is the
        // temp folder used; an empty directory yields a bare file name in the current directory.
        var stagingPath = Path.Combine(directory ?? Path.GetTempPath(), $"runegains-restore-{operationId}.db");
        var safetyPath = Path.Combine(directory ?? Path.GetTempPath(), $"runegains-current-{operationId}.db");

        try
        {
            // The chosen file is only read, as a backup source; all migration and checks run on
            // the staged copy, so the selected file is not modified.
            await BackupDatabaseFileAsync(sourceDatabasePath, stagingPath, cancellationToken);
            // Throws if the staged copy cannot be migrated or its settings, profile or summary
            // cannot be read, which stops the restore before the live file is touched.
            await ValidateBackupAsync(stagingPath, cancellationToken);
            // The safety copy of the current data is taken only after validation passes.
            await BackupDatabaseAsync(safetyPath, cancellationToken);

            try
            {
                // The staged copy, already migrated during validation, overwrites the live file.
                await BackupDatabaseFileAsync(stagingPath, databasePath, cancellationToken);
            }
            catch
            {
                // If overwriting fails, the safety copy is written back and the original error is
                // rethrown; an exception from this step propagates in its place.
                await BackupDatabaseFileAsync(safetyPath, databasePath, cancellationToken);
                throw;
            }
        }
        finally
        {
            // Pools are cleared so no pooled connection still holds the temporary files when they
            // are deleted, whether or not the restore succeeded.
            SqliteConnection.ClearAllPools();
            DeleteSidecarFiles(stagingPath);
            DeleteSidecarFiles(safetyPath);
        }
    }

    /// <summary>
    /// Checks a staged database by running a second store over it: schema creation and migration
    /// first, then each load, so an unreadable row or unsupported value throws here.
    /// </summary>
    private static async Task ValidateBackupAsync(
        string stagedDatabasePath,
        CancellationToken cancellationToken)
    {
        // Options.Create wraps the staged path so the constructor receives it like configured
        // options.
        var stagedStore = new SqliteProfileStore(Microsoft.Extensions.Options.Options.Create(
            new ProfileDatabaseOptions
            {
                DatabasePath = stagedDatabasePath
            }));

        // This migrates the staged file in place, adding any missing columns and the unique index.
        await stagedStore.EnsureCreatedAsync(cancellationToken);
        await stagedStore.LoadSettingsAsync(cancellationToken);
        // LoadProfileAsync parses only the earliest profile and its characters; snapshot rows are
        // counted by the summary but not loaded.
        await stagedStore.LoadProfileAsync(cancellationToken);
        await stagedStore.GetDataSummaryAsync(cancellationToken);
    }

    /// <summary>
    /// Copies one database file onto another with SQLite's online backup, deleting the destination
    /// and its journal files first.
    /// </summary>
    private static async Task BackupDatabaseFileAsync(
        string sourceDatabasePath,
        string destinationDatabasePath,
        CancellationToken cancellationToken)
    {
        var destinationDirectory = Path.GetDirectoryName(destinationDatabasePath);
        if (!string.IsNullOrWhiteSpace(destinationDirectory))
        {
            Directory.CreateDirectory(destinationDirectory);
        }

        // Idle pooled connections to the destination, such as the live database during a restore,
        // would keep its file open; clearing the pools releases them before deletion.
        SqliteConnection.ClearAllPools();
        DeleteSidecarFiles(destinationDatabasePath);

        await using var sourceConnection = new SqliteConnection(
            new SqliteConnectionStringBuilder
            {
                DataSource = sourceDatabasePath
            }.ToString());
        await using var destinationConnection = new SqliteConnection(
            new SqliteConnectionStringBuilder
            {
                DataSource = destinationDatabasePath
            }.ToString());

        try
        {
            await sourceConnection.OpenAsync(cancellationToken);
            // Opening the destination creates the new empty file that the backup then fills.
            await destinationConnection.OpenAsync(cancellationToken);
            sourceConnection.BackupDatabase(destinationConnection);
        }
        catch
        {
            // Both connections are closed before the partial destination files are deleted.
            sourceConnection.Close();
            destinationConnection.Close();
            DeleteSidecarFiles(destinationDatabasePath);
            throw;
        }
    }

    /// <summary>
    /// True when an automatic-reset row exists for this character and block start.
    /// </summary>
    public async Task<bool> HasAutomaticResetSnapshotAsync(
        Guid characterId,
        DateTimeOffset resetBlockStartUtc,
        CancellationToken cancellationToken = default)
    {
        await EnsureCreatedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT COUNT(*)
            FROM HiscoreSnapshots
            WHERE CharacterId = $characterId
                AND SnapshotKind = $snapshotKind
                AND BlockStartUtc = $blockStartUtc;
            """;
        command.Parameters.AddWithValue("$characterId", characterId.ToString());
        command.Parameters.AddWithValue("$snapshotKind", TrackedSnapshotKind.AutomaticReset.ToString());
        // Matched as text in the "O" format, which includes the offset. The same instant passed
        // with a different offset does not match, so callers must pass the same value they used
        // when saving.
        command.Parameters.AddWithValue("$blockStartUtc", resetBlockStartUtc.ToString("O"));

        // COUNT yields a number; the null fallback only guards the conversion.
        return Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken) ?? 0) > 0;
    }

    /// <summary>
    /// Returns every snapshot for a character, ordered by block start and then retrieval time, with
    /// each snapshot's skills in their saved order.
    /// </summary>
    public async Task<IReadOnlyList<TrackedSnapshotRecord>> LoadSnapshotsAsync(
        Guid characterId,
        CancellationToken cancellationToken = default)
    {
        await EnsureCreatedAsync(cancellationToken);
        await using var connection = await OpenConnectionAsync(cancellationToken);

        // Header rows are buffered, so the reader is closed before the per-snapshot skill queries
        // run on the same connection.
        var snapshotRows = new List<(string Id, string PlayerName, DateTimeOffset RetrievedAt, SkillSnapshot Overall, TrackedSnapshotKind SnapshotKind, DateTimeOffset BlockStartUtc)>();
        await using var snapshotCommand = connection.CreateCommand();
        // Both ORDER BY columns are compared as their stored text.
        snapshotCommand.CommandText =
            """
            SELECT Id, PlayerName, RetrievedAt, OverallRank, OverallLevel, OverallExperience, SnapshotKind, BlockStartUtc
            FROM HiscoreSnapshots
            WHERE CharacterId = $characterId
            ORDER BY BlockStartUtc, RetrievedAt;
            """;
        snapshotCommand.Parameters.AddWithValue("$characterId", characterId.ToString());

        await using (var snapshotReader = await snapshotCommand.ExecuteReaderAsync(cancellationToken))
        {
            while (await snapshotReader.ReadAsync(cancellationToken))
            {
                // Enum.Parse throws on an unknown kind, and GetString throws on a NULL
                // BlockStartUtc. Rows are expected to carry both values, as the backfill and
                // InsertSnapshotAsync write them.
                snapshotRows.Add((
                    snapshotReader.GetString(0),
                    snapshotReader.GetString(1),
                    DateTimeOffset.Parse(snapshotReader.GetString(2)),
                    new SkillSnapshot(
                        "Overall",
                        snapshotReader.GetInt32(3),
                        snapshotReader.GetInt32(4),
                        snapshotReader.GetInt64(5)),
                    Enum.Parse<TrackedSnapshotKind>(snapshotReader.GetString(6)),
                    DateTimeOffset.Parse(snapshotReader.GetString(7))));
            }
        }

        var snapshots = new List<TrackedSnapshotRecord>(snapshotRows.Count);
        foreach (var snapshotRow in snapshotRows)
        {
            // One extra query per snapshot: with 50 snapshots, this method runs 51 queries on one
            // connection.
            var skills = await LoadSkillsAsync(connection, snapshotRow.Id, cancellationToken);
            snapshots.Add(new TrackedSnapshotRecord(
                characterId,
                snapshotRow.SnapshotKind,
                snapshotRow.BlockStartUtc,
                new PlayerSnapshot(
                    snapshotRow.PlayerName,
                    snapshotRow.RetrievedAt,
                    snapshotRow.Overall,
                    skills)));
        }

        return snapshots;
    }

    /// <summary>
    /// Loads all snapshots and picks the one with the greatest RetrievedAt, or returns null when
    /// there are none. On a tie, MaxBy keeps the first match in the load order.
    /// </summary>
    public async Task<TrackedSnapshotRecord?> LoadLatestSnapshotAsync(
        Guid characterId,
        CancellationToken cancellationToken = default)
    {
        var snapshots = await LoadSnapshotsAsync(characterId, cancellationToken);
        return snapshots.MaxBy(snapshot => snapshot.Snapshot.RetrievedAt);
    }

    /// <summary>
    /// Skills come back in SortOrder, which holds the list index used on insert, so the original
    /// order is restored.
    /// </summary>
    private static async Task<IReadOnlyList<SkillSnapshot>> LoadSkillsAsync(
        SqliteConnection connection,
        string snapshotId,
        CancellationToken cancellationToken)
    {
        var skills = new List<SkillSnapshot>();
        await using var skillCommand = connection.CreateCommand();
        skillCommand.CommandText =
            """
            SELECT SkillName, Rank, Level, Experience
            FROM HiscoreSnapshotSkills
            WHERE SnapshotId = $snapshotId
            ORDER BY SortOrder;
            """;
        skillCommand.Parameters.AddWithValue("$snapshotId", snapshotId);

        await using var skillReader = await skillCommand.ExecuteReaderAsync(cancellationToken);
        while (await skillReader.ReadAsync(cancellationToken))
        {
            skills.Add(new SkillSnapshot(
                skillReader.GetString(0),
                skillReader.GetInt32(1),
                skillReader.GetInt32(2),
                skillReader.GetInt64(3)));
        }

        return skills;
    }

    private async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(cancellationToken);
        await ExecuteNonQueryAsync(connection, "PRAGMA foreign_keys = ON;", cancellationToken);
        return connection;
    }

    /// <summary>
    /// Runs one command text, which may hold several semicolon-separated statements, as
    /// DeleteProfileAsync and ResetDatabaseAsync use.
    /// </summary>
    private static async Task ExecuteNonQueryAsync(
        SqliteConnection connection,
        string commandText,
        CancellationToken cancellationToken,
        System.Data.Common.DbTransaction? transaction = null)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = (SqliteTransaction?)transaction;
        command.CommandText = commandText;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// A null result maps to 0, so the callers' Convert.ToInt32 always receives a number.
    /// </summary>
    private static async Task<object> ExecuteScalarAsync(
        SqliteConnection connection,
        string commandText,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = commandText;
        return await command.ExecuteScalarAsync(cancellationToken) ?? 0;
    }

    /// <summary>
    /// Writes one snapshot header and its skill rows in the caller's transaction. Returns false and
    /// writes nothing when an automatic-reset row for the same character and block already exists.
    /// </summary>
    private static async Task<bool> InsertSnapshotAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        Guid characterId,
        PlayerSnapshot snapshot,
        TrackedSnapshotKind kind,
        DateTimeOffset blockStartUtc,
        CancellationToken cancellationToken)
    {
        // A fresh Id on every call, so the header primary key never collides; repeats are caught
        // by the block index instead.
        var snapshotId = Guid.NewGuid();
        await using (var snapshotCommand = connection.CreateCommand())
        {
            snapshotCommand.Transaction = transaction;
            // INSERT OR IGNORE is used only for automatic resets, so a conflict with the block
            // index changes zero rows instead of throwing; baselines use a plain INSERT that fails
            // on any constraint error.
            snapshotCommand.CommandText = kind == TrackedSnapshotKind.AutomaticReset
                ? """
                INSERT OR IGNORE INTO HiscoreSnapshots (
                    Id,
                    CharacterId,
                    PlayerName,
                    RetrievedAt,
                    OverallRank,
                    OverallLevel,
                    OverallExperience,
                    SnapshotKind,
                    BlockStartUtc
                )
                VALUES (
                    $id,
                    $characterId,
                    $playerName,
                    $retrievedAt,
                    $overallRank,
                    $overallLevel,
                    $overallExperience,
                    $snapshotKind,
                    $blockStartUtc
                );
                """
                : """
                INSERT INTO HiscoreSnapshots (
                    Id,
                    CharacterId,
                    PlayerName,
                    RetrievedAt,
                    OverallRank,
                    OverallLevel,
                    OverallExperience,
                    SnapshotKind,
                    BlockStartUtc
                )
                VALUES (
                    $id,
                    $characterId,
                    $playerName,
                    $retrievedAt,
                    $overallRank,
                    $overallLevel,
                    $overallExperience,
                    $snapshotKind,
                    $blockStartUtc
                );
                """;
            snapshotCommand.Parameters.AddWithValue("$id", snapshotId.ToString());
            snapshotCommand.Parameters.AddWithValue("$characterId", characterId.ToString());
            snapshotCommand.Parameters.AddWithValue("$playerName", snapshot.PlayerName);
            snapshotCommand.Parameters.AddWithValue("$retrievedAt", snapshot.RetrievedAt.ToString("O"));
            snapshotCommand.Parameters.AddWithValue("$overallRank", snapshot.Overall.Rank);
            snapshotCommand.Parameters.AddWithValue("$overallLevel", snapshot.Overall.Level);
            snapshotCommand.Parameters.AddWithValue("$overallExperience", snapshot.Overall.Experience);
            snapshotCommand.Parameters.AddWithValue("$snapshotKind", kind.ToString());
            snapshotCommand.Parameters.AddWithValue("$blockStartUtc", blockStartUtc.ToString("O"));
            // Zero rows means the row was not inserted; returning before the skill loop avoids
            // skill rows for a header that does not exist.
            if (await snapshotCommand.ExecuteNonQueryAsync(cancellationToken) == 0)
            {
                return false;
            }
        }

        // SortOrder is the list index: for skills Attack then Defence the rows get 0 and 1, which
        // LoadSkillsAsync uses to restore the order. A repeated skill name violates the composite
        // key and throws, leaving the caller's transaction uncommitted.
        for (var index = 0; index < snapshot.Skills.Count; index++)
        {
            var skill = snapshot.Skills[index];
            await using var skillCommand = connection.CreateCommand();
            skillCommand.Transaction = transaction;
            skillCommand.CommandText =
                """
                INSERT INTO HiscoreSnapshotSkills (
                    SnapshotId,
                    SortOrder,
                    SkillName,
                    Rank,
                    Level,
                    Experience
                )
                VALUES (
                    $snapshotId,
                    $sortOrder,
                    $skillName,
                    $rank,
                    $level,
                    $experience
                );
                """;
            skillCommand.Parameters.AddWithValue("$snapshotId", snapshotId.ToString());
            skillCommand.Parameters.AddWithValue("$sortOrder", index);
            skillCommand.Parameters.AddWithValue("$skillName", skill.SkillName);
            skillCommand.Parameters.AddWithValue("$rank", skill.Rank);
            skillCommand.Parameters.AddWithValue("$level", skill.Level);
            skillCommand.Parameters.AddWithValue("$experience", skill.Experience);
            await skillCommand.ExecuteNonQueryAsync(cancellationToken);
        }

        return true;
    }

    /// <summary>
    /// Deletes the database file and SQLite's write-ahead log and shared-memory files beside it;
    /// for backup.db these are backup.db-wal and backup.db-shm. Missing files are skipped.
    /// </summary>
    private static void DeleteSidecarFiles(string databasePath)
    {
        foreach (var path in new[] { databasePath, $"{databasePath}-wal", $"{databasePath}-shm" })
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}
