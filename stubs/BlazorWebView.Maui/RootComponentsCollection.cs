/*
 * Stands in for Microsoft.AspNetCore.Components.WebView.Maui, which is not served here: the root
 * components of a BlazorWebView.
 */
using System.Collections.ObjectModel;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

public class RootComponentsCollection : ObservableCollection<RootComponent>
{
}
