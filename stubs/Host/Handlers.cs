// Part of the stand-in host for Windows (see AppHost.cs): handlers for the app's window and page.
using Microsoft.Maui.Handlers;
using Microsoft.UI.Xaml;

namespace Mortar.Host;

/// <summary>The window's handler: it only holds the MauiContext whose services show alerts.</summary>
sealed class HostWindowHandler() : ElementHandler<IWindow, object>(new PropertyMapper<IWindow>())
{
    protected override object CreatePlatformElement() => new();
}

/// <summary>The page's handler: its platform view is the WinUI stand-in root that takes key presses.</summary>
sealed class HostPageHandler() : ViewHandler<IView, FrameworkElement>(new PropertyMapper<IView>())
{
    protected override FrameworkElement CreatePlatformView() => new();
}
