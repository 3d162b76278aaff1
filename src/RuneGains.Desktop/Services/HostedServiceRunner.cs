using Microsoft.Extensions.Hosting;

namespace RuneGains.Desktop.Services;

/// <summary>
/// Starts and stops the registered hosted services, as a generic host would, for a MAUI program
/// that has none.
/// </summary>
public sealed class HostedServiceRunner(IEnumerable<IHostedService> hostedServices)
{
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(5);
    private readonly IReadOnlyList<IHostedService> hostedServices = hostedServices.ToList();
    private readonly CancellationTokenSource startCancellation = new();

    public void Start()
    {
        // Off the calling thread, so a slow start never holds up the window.
        foreach (var hostedService in hostedServices)
        {
            _ = Task.Run(() => hostedService.StartAsync(startCancellation.Token));
        }
    }

    public void Stop()
    {
        startCancellation.Cancel();
        using var timeout = new CancellationTokenSource(StopTimeout);
        try
        {
            Task.WaitAll([.. hostedServices.Select(hostedService => hostedService.StopAsync(timeout.Token))], StopTimeout);
        }
        catch (AggregateException)
        {
        }
    }
}
