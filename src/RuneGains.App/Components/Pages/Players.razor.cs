/*
 * Shows a page at /players where a visitor types a player name, gets that player's latest public
 * hiscores snapshot from the injected client, and sees it in overall, summary and per-skill
 * tables. The render method reads four fields: the search model, the snapshot, the loading flag
 * and the error message. The form's valid submit runs LookupPlayerAsync, which updates those
 * fields around an awaited client call. Blazor re-renders after the handler's synchronous part and
 * again when it finishes. One cancellation source spans the component's lifetime, and Dispose
 * cancels it so a lookup still in flight stops updating state.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using RuneGains.App.Services;
using RuneGains.Domain.Models;

namespace RuneGains.App.Components.Pages;

[Route("/players")]
public class Players : ComponentBase, IDisposable
{
    /// <summary>
    /// Its token is passed to every hiscores request, and Dispose cancels it. Once cancelled it
    /// stays cancelled, which is why LookupPlayerAsync checks isDisposed before reading the token.
    /// </summary>
    private readonly CancellationTokenSource componentLifetimeCancellation = new();
    /// <summary>
    /// The same instance stays bound to the EditForm for the component's lifetime, and the input
    /// writes back into it. The input starts filled with a sample name.
    /// </summary>
    private readonly PlayerSearchModel searchModel = new() { PlayerName = "SamplePlayer" };

    [Inject]
    private IRuneScapeHiscoresClient HiscoresClient { get; set; } = default!;

    /// <summary>
    /// Stays null until a lookup returns a snapshot. Each new lookup clears it first, so the
    /// previous player's results disappear while searching.
    /// </summary>
    private PlayerSnapshot? snapshot;
    private bool isLoading;
    private bool isDisposed;
    private string? errorMessage;

    /// <summary>
    /// Sequence numbers are fixed per source position, not per output element, so Blazor's diff can
    /// match frames between renders. Inside the skills loop every row reuses numbers 101 to 120.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "RuneGains | Players")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");
        builder.AddMarkupContent(4, "<section class=\"page-heading\"><p class=\"eyebrow\">Public hiscores lookup</p>\r\n    <h1>Lookup Any Player</h1>\r\n    <p>\r\n        Search any RuneScape display name to view their latest public hiscores snapshot.\r\n        Lookups here are read-only and are not added to your personal gains tracking.\r\n    </p></section>\r\n\r\n");

        builder.OpenElement(5, "section");
        builder.AddAttribute(6, "class", "ledger-card search-panel");
        builder.AddMarkupContent(7, "<div class=\"lookup-disclaimer\"><strong>Not tracked:</strong>\r\n        This page is for one-off hiscores checks. To track XP gains, add the character to your profile.\r\n    </div>\r\n\r\n    ");
        builder.OpenComponent<EditForm>(8);
        builder.AddComponentParameter(9, "FormName", "player-search");
        builder.AddComponentParameter(10, "Model", searchModel);
        // EditForm calls this only after DataAnnotationsValidator passes the model, so
        // LookupPlayerAsync never receives a name that breaks the rules on PlayerSearchModel.
        builder.AddComponentParameter(11, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, LookupPlayerAsync));
        builder.AddAttribute(12, "ChildContent", (RenderFragment<EditContext>)(context => form =>
        {
            form.OpenComponent<DataAnnotationsValidator>(13);
            form.CloseComponent();
            form.AddMarkupContent(14, "\r\n\r\n        ");
            form.OpenElement(15, "div");
            form.AddAttribute(16, "class", "row g-3 align-items-end");
            form.OpenElement(17, "div");
            form.AddAttribute(18, "class", "col-md-7 col-lg-5");
            form.AddMarkupContent(19, "<label class=\"form-label\" for=\"playerName\">Player name</label>\r\n                ");
            form.OpenComponent<InputText>(20);
            form.AddComponentParameter(21, "id", "playerName");
            form.AddComponentParameter(22, "class", "form-control form-control-lg");
            form.AddComponentParameter(23, "Value", searchModel.PlayerName);
            // The lambda writes every typed value back to the model, because this two-way binding
            // is spelled out by hand rather than with bind syntax.
            form.AddComponentParameter(24, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { searchModel.PlayerName = value; }));
            // ValueExpression tells InputText which model field it edits. Validation state and the
            // ValidationMessage below are keyed on that field.
            form.AddComponentParameter(25, "ValueExpression", (Expression<Func<string>>)(() => searchModel.PlayerName));
            form.CloseComponent();
            form.AddMarkupContent(26, "\r\n                ");
            form.OpenComponent<ValidationMessage<string>>(27);
            form.AddComponentParameter(28, "For", (Expression<Func<string>>)(() => searchModel.PlayerName));
            form.CloseComponent();
            form.CloseElement();
            form.AddMarkupContent(29, "\r\n            ");
            form.OpenElement(30, "div");
            form.AddAttribute(31, "class", "col-auto");
            form.OpenElement(32, "button");
            form.AddAttribute(33, "class", "btn btn-primary btn-lg");
            form.AddAttribute(34, "type", "submit");
            // When isLoading is false Blazor leaves the disabled attribute out entirely. When it
            // is true the button is disabled and a second submit can't start a concurrent lookup.
            form.AddAttribute(35, "disabled", isLoading);
            form.AddContent(36, isLoading ? "Searching..." : "Lookup player");
            form.CloseElement();
            form.CloseElement();
            form.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // Errors come from LookupPlayerAsync: either a null result or a failed request.
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "alert alert-danger");
            builder.AddAttribute(39, "role", "alert");
            builder.AddContent(40, errorMessage);
            builder.CloseElement();
        }

        if (snapshot is not null)
        {
            builder.OpenElement(41, "section");
            builder.AddAttribute(42, "class", "snapshot-panel");
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "snapshot-panel__header");
            builder.OpenElement(45, "div");
            builder.AddMarkupContent(46, "<p class=\"eyebrow\">Latest snapshot</p>\r\n                ");
            builder.OpenElement(47, "h2");
            builder.AddContent(48, snapshot.PlayerName);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(49, "\r\n            ");
            builder.OpenElement(50, "p");
            builder.AddAttribute(51, "class", "snapshot-panel__time");
            builder.AddMarkupContent(52, "\r\n                Retrieved ");
            // RetrievedAt is shown in the server's local time zone using the current culture's
            // full date, short time pattern.
            builder.AddContent(53, snapshot.RetrievedAt.LocalDateTime.ToString("f"));
            builder.AddMarkupContent(54, " · Not saved to your ledger\r\n            ");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(55, "\r\n\r\n        ");

            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "row g-3 stat-grid");
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "col-md-4");
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "card stat-card");
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "card-body");
            builder.AddMarkupContent(64, "<h3 class=\"h5\">Overall</h3>\r\n                        ");
            builder.OpenElement(65, "div");
            builder.AddContent(66, "Total level: ");
            builder.AddContent(67, snapshot.Overall.Level);
            builder.CloseElement();
            builder.AddMarkupContent(68, "\r\n                        ");
            builder.OpenElement(69, "div");
            builder.AddContent(70, "Total XP: ");
            builder.AddContent(71, FormatNumber(snapshot.Overall.Experience));
            builder.CloseElement();
            builder.AddMarkupContent(72, "\r\n                        ");
            builder.OpenElement(73, "div");
            builder.AddContent(74, "Rank: ");
            builder.AddContent(75, FormatNumber(snapshot.Overall.Rank));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(76, "\r\n            ");
            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "col-md-4");
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "card stat-card");
            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "card-body");
            builder.AddMarkupContent(83, "<h3 class=\"h5\">Tracked Skills</h3>\r\n                        ");
            builder.OpenElement(84, "div");
            builder.AddContent(85, snapshot.Skills.Count);
            builder.AddContent(86, " skills loaded");
            builder.CloseElement();
            builder.AddMarkupContent(87, "\r\n                        ");
            builder.OpenElement(88, "div");
            builder.AddContent(89, "Highest XP: ");
            // MaxBy keeps the first skill with the largest Experience when several tie. If it
            // yields null, the ?. leaves the text after "Highest XP:" blank instead of throwing.
            builder.AddContent(90, snapshot.Skills.MaxBy(skill => skill.Experience)?.SkillName);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(91, "<section class=\"ledger-card\"><p class=\"eyebrow\">Personal tracking</p>\r\n        <h2>Want to track this character?</h2>\r\n        <p class=\"text-body-secondary\">\r\n            Only characters added in Settings will be eligible for XP gain tracking, daily snapshots,\r\n            quests, drops, and future personal ledger history.\r\n        </p>\r\n        <a class=\"btn btn-primary\" href=\"/settings\">Manage tracked characters</a></section>");

            builder.OpenElement(92, "section");
            builder.AddAttribute(93, "class", "ledger-card");
            builder.AddMarkupContent(94, "<h2>Skills</h2>\r\n        ");
            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "table-responsive");
            builder.OpenElement(97, "table");
            builder.AddAttribute(98, "class", "table skill-table align-middle");
            builder.AddMarkupContent(99, "<thead><tr><th scope=\"col\">Skill</th>\r\n                        <th scope=\"col\">Level</th>\r\n                        <th scope=\"col\">XP</th>\r\n                        <th scope=\"col\">Rank</th></tr></thead>\r\n                ");
            builder.OpenElement(100, "tbody");
            // Table rows follow OrderedStats as given, and the Skills list is used only for the
            // count and maximum above.
            foreach (var skill in snapshot.OrderedStats)
            {
                builder.OpenElement(101, "tr");
                builder.OpenElement(102, "td");
                builder.OpenElement(103, "div");
                builder.AddAttribute(104, "class", "skill-name-cell");
                var iconPath = GetSkillIconPath(skill.SkillName);
                // A skill with no catalog icon gets only its name in the cell.
                if (iconPath is not null)
                {
                    builder.OpenElement(105, "img");
                    builder.AddAttribute(106, "class", "skill-icon");
                    builder.AddAttribute(107, "src", iconPath);
                    // The single-argument form writes an empty alt. Together with aria-hidden,
                    // this marks the icon as decorative, since the skill name sits right beside
                    // it.
                    builder.AddAttribute(108, "alt");
                    builder.AddAttribute(109, "aria-hidden", "true");
                    builder.CloseElement();
                }
                builder.OpenElement(110, "span");
                builder.AddContent(111, skill.SkillName);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(112, "\r\n                            ");
                builder.OpenElement(113, "td");
                builder.AddContent(114, skill.Level);
                builder.CloseElement();
                builder.AddMarkupContent(115, "\r\n                            ");
                builder.OpenElement(116, "td");
                builder.AddContent(117, FormatNumber(skill.Experience));
                builder.CloseElement();
                builder.AddMarkupContent(118, "\r\n                            ");
                builder.OpenElement(119, "td");
                builder.AddContent(120, FormatNumber(skill.Rank));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// The flag is set before cancelling, so any code resumed by the cancellation already sees
    /// isDisposed as true.
    /// </summary>
    public void Dispose()
    {
        isDisposed = true;
        componentLifetimeCancellation.Cancel();
    }

    /// <summary>
    /// Clears the old result and error and sets isLoading before the first await, so the render
    /// that follows shows "Searching..." with no stale data. A null result becomes a not-found
    /// message. An OperationCanceledException is ignored only when disposal or this token caused
    /// it, and any other exception becomes a generic error. The finally block resets isLoading on
    /// every path unless the component is gone.
    /// </summary>
    private async Task LookupPlayerAsync()
    {
        if (isDisposed)
        {
            return;
        }

        var cancellationToken = componentLifetimeCancellation.Token;
        errorMessage = null;
        snapshot = null;
        isLoading = true;

        try
        {
            var result = await HiscoresClient.GetPlayerSnapshotAsync(
                searchModel.PlayerName,
                cancellationToken);

            // The component may have been disposed during the await, so the result is dropped
            // rather than written into a dead component.
            if (isDisposed || cancellationToken.IsCancellationRequested)
            {
                return;
            }

            snapshot = result;

            // The client signals an unknown player with a null result rather than an exception.
            if (snapshot is null)
            {
                errorMessage = "No public hiscores profile was found for that player.";
            }
        }
        catch (OperationCanceledException) when (isDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception)
        {
            errorMessage = "The hiscores request failed. Check the player name and try again.";
        }
        finally
        {
            if (!isDisposed)
            {
                isLoading = false;
            }
        }
    }

    /// <summary>
    /// Uses the current culture's group separator and no decimals. For example, 13034431 renders as
    /// "13,034,431" under en-US.
    /// </summary>
    private static string FormatNumber(long value) => value.ToString("N0");

    /// <summary>
    /// A null return means the catalog has no icon for that name, and the row then renders text
    /// only.
    /// </summary>
    private static string? GetSkillIconPath(string skillName) => SkillIconCatalog.GetIconPath(skillName);

    /// <summary>
    /// Exists only to carry the form field and its validation rules.
    /// </summary>
    private sealed class PlayerSearchModel
    {
        /// <summary>
        /// Required rejects null, empty and whitespace-only names. StringLength then limits the
        /// name to 1–12 characters, so a 13-character name fails before any request is sent.
        /// </summary>
        [Required]
        [StringLength(12, MinimumLength = 1)]
        public string PlayerName { get; set; } = string.Empty;
    }
}
