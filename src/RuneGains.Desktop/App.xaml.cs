/*
 * Application root: starts the hosted-service runner on construction, creates the main window and
 * hands it to the tray service, and stops the runner at process exit.
 */
using RuneGains.Desktop.Services;

namespace RuneGains.Desktop;

public partial class App : Application
{
    private readonly WindowsTrayService trayService;
    private readonly HostedServiceRunner hostedServiceRunner;

    public App(WindowsTrayService trayService, HostedServiceRunner hostedServiceRunner)
    {
        this.trayService = trayService;
        this.hostedServiceRunner = hostedServiceRunner;

        InitializeComponent();
        // Runs before any window is created; the matching Stop hangs off ProcessExit, not a window
        // event.
        this.hostedServiceRunner.Start();
        AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(new MainPage())
        {
            Title = "RuneGains"
        };

        trayService.ConfigureWindow(window);
        return window;
    }

    private void OnProcessExit(object? sender, EventArgs args)
    {
        hostedServiceRunner.Stop();
    }
}
