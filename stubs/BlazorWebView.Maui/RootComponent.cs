/*
 * Stands in for Microsoft.AspNetCore.Components.WebView.Maui, which is not served here: a component
 * type rendered at a CSS selector of the host page, with optional parameters.
 */
namespace Microsoft.AspNetCore.Components.WebView.Maui;

public class RootComponent
{
    public string? Selector { get; set; }

    public Type? ComponentType { get; set; }

    public IDictionary<string, object?>? Parameters { get; set; }
}
