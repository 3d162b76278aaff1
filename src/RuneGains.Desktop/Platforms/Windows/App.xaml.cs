/*
 * The WinUI start of the Windows build: the shell application that builds the MAUI app.
 */
namespace RuneGains.Desktop.WinUI;

public partial class App : MauiWinUIApplication
{
    public App()
    {
        InitializeComponent();
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
