/*
 * Stands in for Microsoft.AspNetCore.Components.WebView.Maui, which is not served here: the view
 * that names a host page and the root components rendered into it. Showing them is the hosting
 * platform's part.
 */
namespace Microsoft.AspNetCore.Components.WebView.Maui;

public class BlazorWebView : View
{
    public string? HostPage { get; set; }

    public RootComponentsCollection RootComponents { get; } = [];
}
