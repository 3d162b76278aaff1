/*
 * Implements the data management actions so that nothing happens: copy and open report false, and
 * both pickers return null as if cancelled. Every method ignores its arguments and completes at
 * once.
 */
namespace RuneGains.App.Services;

public sealed class NoOpDataManagementActions : IDataManagementActions
{
    public Task<bool> CopyTextAsync(string text, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(false);
    }

    public Task<bool> OpenFolderAsync(string folderPath, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(false);
    }

    public Task<string?> BrowseForFolderAsync(string? initialFolderPath = null, CancellationToken cancellationToken = default)
    {
        return Task.FromResult<string?>(null);
    }

    public Task<string?> PickDatabaseFileAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult<string?>(null);
    }
}
