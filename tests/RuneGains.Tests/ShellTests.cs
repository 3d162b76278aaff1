/*
 * Renders the whole router with a profile, a character and non-default appearance settings. It
 * then follows every sidebar link, checking that each page shows a heading inside the themed,
 * compact layout, and finally checks the ledger placeholder and the unknown-route fallback.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using RuneGains.App.Components;
using RuneGains.App.Services;

namespace RuneGains.Tests;

public sealed class ShellTests : IDisposable
{
    private readonly TestApp app = new();

    public void Dispose() => app.Dispose();

    [Fact]
    public async Task EveryMenuLinkOpensItsPageInTheThemedLayout()
    {
        app.AnswerHiscores("Alpha", TestApp.HiscoresCsv(new Dictionary<string, long> { ["Attack"] = 5_000 }));
        using var context = app.CreateContext();

        var profile = context.Services.GetRequiredService<ProfileSessionState>();
        await profile.CreateProfileAsync("Me");
        await profile.AddCharacterAsync("Alpha");
        var settings = context.Services.GetRequiredService<ApplicationSettingsSessionState>();
        // Theme and density are set before Routes renders, so every page must carry them in the
        // div.page class.
        await settings.UpdateThemePresetAsync(ThemePreset.Parchment);
        await settings.UpdateCompactModeAsync(true);

        var routes = context.Render<Routes>();
        var navigation = context.Services.GetRequiredService<NavigationManager>();
        var links = routes.FindAll(".sidebar nav a").Select(link => link.GetAttribute("href")!).ToArray();
        // Links appear in menu order; the empty link is the home page.
        Assert.Equal(["", "graphs", "adventure-log", "ledger", "players", "settings", "roadmap"], links);

        foreach (var link in links)
        {
            navigation.NavigateTo(link);
            // NavigateTo completes asynchronously, so the current path is polled until it matches
            // the link.
            routes.WaitForAssertion(() => Assert.Equal(navigation.ToAbsoluteUri(link).AbsolutePath, navigation.ToAbsoluteUri(navigation.Uri).AbsolutePath));
            routes.WaitForAssertion(() => Assert.NotEmpty(routes.FindAll("article h1")));
            Assert.Equal("page theme-parchment density-compact", routes.Find("div.page").ClassName);
            Assert.DoesNotContain("There is nothing at this address.", routes.Markup);
        }

        Assert.Contains("Roadmap", routes.Find("article h1").TextContent);
        navigation.NavigateTo("ledger");
        routes.WaitForAssertion(() => Assert.Contains("Planned Tracking", routes.Markup));
        // An unmatched route must show the not-found text instead of a page.
        navigation.NavigateTo("no-such-page");
        routes.WaitForAssertion(() => Assert.Contains("There is nothing at this address.", routes.Markup));
    }
}
