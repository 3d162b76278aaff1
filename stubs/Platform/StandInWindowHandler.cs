/*
 * Stands in for the platform's window handler (the native window), which MAUI on plain net10.0
 * lacks: it gives the window the MAUI context of its scope, where the window's elements find their
 * services (such as the animation manager for the page's fades). It has no native view.
 */
using Microsoft.Maui.Handlers;

namespace RuneGains.StandInPlatform;

internal sealed class StandInWindowHandler() : ElementHandler<Window, object>(ElementMapper)
{
    protected override object CreatePlatformElement() => new();
}
