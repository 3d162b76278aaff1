/*
 * Contract for host-side data management actions: copying text, opening a folder, browsing for a
 * folder from an optional starting path, and picking a database file.
 */
namespace RuneGains.App.Services;

public interface IDataManagementActions
{
    Task<bool> CopyTextAsync(string text, CancellationToken cancellationToken = default);

    Task<bool> OpenFolderAsync(string folderPath, CancellationToken cancellationToken = default);

    Task<string?> BrowseForFolderAsync(string? initialFolderPath = null, CancellationToken cancellationToken = default);

    Task<string?> PickDatabaseFileAsync(CancellationToken cancellationToken = default);
}
