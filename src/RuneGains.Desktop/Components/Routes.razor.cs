/*
 * Desktop root component that renders only the shared RuneGains.App Routes component, so routing
 * lives in the shared library; _Imports holds an empty Execute.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
namespace RuneGains.Desktop.Components
{
    public partial class Routes : Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        /// <summary>
        /// Sequence number 0 is the component's only frame; the open and close calls must pair.
        /// </summary>
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<global::RuneGains.App.Components.Routes>(0);
            __builder.CloseComponent();
        }
        #pragma warning restore 1998
    }
}
namespace RuneGains.Desktop.Components
{
    public class _Imports
    {
        #pragma warning disable 1998
        protected void Execute()
        {
        }
        #pragma warning restore 1998
    }
}
