/*
 * Implements IErrorReportService without writing anything. There is no log directory,
 * EnsureLogDirectoryAsync reports false, and ReportAsync only builds a reference code.
 */
namespace RuneGains.App.Services;

public sealed class NoOpErrorReportService(TimeProvider timeProvider) : IErrorReportService
{
    public string? LogDirectory => null;

    public Task<bool> EnsureLogDirectoryAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(false);
    }

    public Task<ErrorReport> ReportAsync(
        Exception exception,
        string source,
        CancellationToken cancellationToken = default)
    {
        // Both methods throw if the token is already cancelled and do nothing else asynchronous.
        cancellationToken.ThrowIfCancellationRequested();
        // Reading the time through the injected TimeProvider lets a substituted clock set the
        // code's timestamp.
        return Task.FromResult(new ErrorReport(
            ErrorReferenceCode.Create(timeProvider.GetUtcNow(), source, exception),
            LogDirectory));
    }
}
