/*
 * Contract for persisting one RuneGainsProfile: ensuring storage exists, loading the profile
 * (which can yield null), saving it and deleting it.
 */
using RuneGains.Domain.Models;

namespace RuneGains.App.Services;

public interface IProfileStore
{
    Task EnsureCreatedAsync(CancellationToken cancellationToken = default);

    Task<RuneGainsProfile?> LoadProfileAsync(CancellationToken cancellationToken = default);

    Task SaveProfileAsync(RuneGainsProfile profile, CancellationToken cancellationToken = default);

    Task DeleteProfileAsync(CancellationToken cancellationToken = default);
}
