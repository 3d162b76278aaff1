/*
 * Serves a static page at /roadmap that sets the browser title and writes fixed markup: a heading,
 * an intro paragraph and an ordered list of planned steps. It has no state, injected services or
 * event handlers, so every render produces the same output.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RuneGains.App.Components.Pages;

[Route("/roadmap")]
public class Roadmap : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "RuneGains | Roadmap")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");
        builder.AddMarkupContent(4, "<h1>Roadmap</h1>\r\n\r\n");
        builder.AddMarkupContent(5, "<p>\r\n    The current implementation focus is the first end-to-end flow: find a player and display a RuneScape hiscores snapshot.\r\n</p>\r\n\r\n");
        // The list lives in this literal string, so adding or reordering steps means editing the
        // markup. The ol element does the numbering, with no counters in code.
        builder.AddMarkupContent(6, "<ol><li>Create a hiscores client service.</li>\n    <li>Parse RuneScape skill data into domain models.</li>\n    <li>Render player stats in the UI.</li>\n    <li>Persist snapshots for history tracking.</li>\n    <li>Support tracked character name changes without losing historical snapshots.</li>\n    <li>Separate live hiscores preview refreshes from once-per-day persisted reset snapshots.</li>\n    <li>Capture small polish, reliability, and workflow improvements as backlog items while building.</li></ol>");
    }
}
