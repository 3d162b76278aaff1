/*
 * Contract for loading, saving and resetting persisted ApplicationSettings; every operation is
 * asynchronous and accepts an optional cancellation token.
 */
namespace RuneGains.App.Services;

public interface IApplicationSettingsStore
{
    Task<ApplicationSettings> LoadSettingsAsync(CancellationToken cancellationToken = default);

    Task SaveSettingsAsync(ApplicationSettings settings, CancellationToken cancellationToken = default);

    Task ResetSettingsAsync(CancellationToken cancellationToken = default);
}
