/*
 * Defines error reporting: an exception and a source label become an `ErrorReport`, and an
 * optional log directory can be ensured, reporting success as a bool.
 */
namespace RuneGains.App.Services;

public interface IErrorReportService
{
    string? LogDirectory { get; }

    Task<bool> EnsureLogDirectoryAsync(CancellationToken cancellationToken = default);

    Task<ErrorReport> ReportAsync(Exception exception, string source, CancellationToken cancellationToken = default);
}
