/*
 * Contract with a single operation that resets the database.
 */
namespace RuneGains.App.Services;

public interface IDevelopmentDatabaseStore
{
    Task ResetDatabaseAsync(CancellationToken cancellationToken = default);
}
