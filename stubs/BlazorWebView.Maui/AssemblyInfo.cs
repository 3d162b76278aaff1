/*
 * Stands in for Microsoft.AspNetCore.Components.WebView.Maui, which is not served here: maps its
 * namespace into the MAUI XAML namespace, so pages name BlazorWebView and RootComponent without a
 * prefix.
 */
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2021/maui", "Microsoft.AspNetCore.Components.WebView.Maui")]
