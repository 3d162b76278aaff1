/*
 * Guards the ledger route: after the profile session state is initialized, it sends the user to
 * the home page when there is no profile.
 */
using Microsoft.AspNetCore.Components;
using RuneGains.App.Services;

namespace RuneGains.App.Components.Pages;

[Route("/ledger")]
public partial class Ledger : ComponentBase
{
    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private ProfileSessionState ProfileState { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        await ProfileState.InitializeAsync();
        if (!ProfileState.HasProfile)
        {
            Navigation.NavigateTo("/");
        }
    }
}
