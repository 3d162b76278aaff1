/*
 * Shows a splash overlay over the Blazor view, then fades and hides it.
 */
namespace RuneGains.Desktop;

public partial class MainPage : ContentPage
{
    public MainPage()
    {
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await Task.Delay(1400);
        await StartupSplash.FadeTo(0, 350, Easing.CubicOut);
        // Opacity 0 alone would still block input, since the overlay is not input-transparent.
        StartupSplash.IsVisible = false;
    }
}
