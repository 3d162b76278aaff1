/*
 * Contract for database maintenance: reading a summary of stored data, backing up the database to
 * a path, restoring it from a path, and clearing recorded XP history.
 */
namespace RuneGains.App.Services;

public interface IDataManagementStore
{
    Task<DataManagementSummary> GetDataSummaryAsync(CancellationToken cancellationToken = default);

    Task BackupDatabaseAsync(string destinationDatabasePath, CancellationToken cancellationToken = default);

    Task RestoreDatabaseAsync(string sourceDatabasePath, CancellationToken cancellationToken = default);

    Task ClearXpHistoryAsync(CancellationToken cancellationToken = default);
}
