/*
 * Renders a fixed alert panel for a caught exception and shows a reference code that comes from
 * reporting that exception through the injected IErrorReportService. When parameters are set,
 * OnParametersSetAsync reports each new Exception instance once. It stores the instance and the
 * returned ErrorReport in fields that BuildRenderTree reads on later renders.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using RuneGains.App.Services;

namespace RuneGains.App.Components.Shared;

public class RuneGainsErrorPanel : ComponentBase
{
    [Inject]
    private IErrorReportService ErrorReportService { get; set; } = default!;

    [Parameter]
    public Exception? Exception { get; set; }

    [Parameter]
    public string Source { get; set; } = "Blazor route";

    /// <summary>
    /// Holds the last exception already passed to ReportAsync, so that a re-render with the same
    /// instance does not create a second report.
    /// </summary>
    private Exception? reportedException;
    private ErrorReport? errorReport;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "hero-panel error-report-panel");
        builder.AddAttribute(2, "role", "alert");

        builder.OpenElement(3, "div");
        builder.AddMarkupContent(4, "<p class=\"eyebrow\">RuneGains hit a problem</p>\r\n        ");
        builder.AddMarkupContent(5, "<h1>Something stopped working.</h1>\r\n        ");
        builder.AddMarkupContent(6, "<p class=\"hero-panel__copy\">\r\n            Reload RuneGains and include this reference code if you report the bug.\r\n        </p>\r\n        ");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "error-reference-code");
        // Shows a placeholder until ReportAsync completes, after which the component re-renders
        // with the code.
        builder.AddContent(9, errorReport?.ReferenceCode ?? "Creating reference...");
        builder.CloseElement();

        builder.AddMarkupContent(10, "\r\n        ");
        builder.AddMarkupContent(11, "<div class=\"dashboard-actions mt-3\"><a class=\"btn btn-primary\" href>Reload RuneGains</a></div>");
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // A null Exception or the same instance as before skips reporting, while a different
        // exception object triggers a fresh report.
        if (Exception is null || ReferenceEquals(Exception, reportedException))
        {
            return;
        }

        reportedException = Exception;
        errorReport = await ErrorReportService.ReportAsync(Exception, Source);
    }
}
