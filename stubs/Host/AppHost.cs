// Stand-in for what Windows does for the app, and no more: platform services that MAUI has no
// implementation of on plain net10.0 (a UI thread with real-time timers, Preferences in a file,
// device info), the app's window and page with handlers, and alerts shown on the console.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;

namespace Mortar.Host;

/// <summary>Runs the real app, built by <see cref="MauiProgram.CreateMauiApp"/>, on one UI thread.</summary>
public sealed class AppHost : IDisposable
{
    readonly UiDispatcher _ui;

    public AppHost(string preferencesPath, TextWriter output)
    {
        Output = output;
        _ui = new UiDispatcher(e => output.WriteLine($"error on the UI thread: {e}"));
        DispatcherProvider.SetCurrent(_ui);
        // Preferences and DeviceInfo take an implementation only through their internal setters.
        SetInternal(typeof(Preferences), "SetDefault", new JsonPreferences(preferencesPath));
        SetInternal(typeof(DeviceInfo), "SetCurrent", new HostDeviceInfo());
        Page = _ui.Invoke(Start);
    }

    public TextWriter Output { get; }
    public MainPage Page { get; }

    MainPage Start()
    {
        var mauiApp = MauiProgram.CreateMauiApp();
        var app = mauiApp.Services.GetRequiredService<IApplication>();
        var window = (Window)app.CreateWindow(new ActivationState(new MauiContext(mauiApp.Services)));

        // MAUI asks the window handler's services for this keyed function to show an alert.
        var services = new ServiceCollection()
            .AddKeyedSingleton<Func<Page, AlertArguments, Task<bool>>>("Microsoft.Maui.Controls.DisplayAlert", (_, _) => ShowAlert)
            .BuildServiceProvider();
        var windowHandler = new HostWindowHandler();
        windowHandler.SetMauiContext(new MauiContext(services));
        window.Handler = windowHandler;
        window.Page!.Handler = new HostPageHandler();

        ((IWindow)window).Created();
        ((IWindow)window).Activated();
        return (MainPage)window.Page;
    }

    /// <summary>Prints the alert and answers as if its first button was pressed.</summary>
    Task<bool> ShowAlert(Page page, AlertArguments alert)
    {
        Output.WriteLine($"alert: {alert.Title}: {alert.Message} [{alert.Accept ?? alert.Cancel}]");
        return Task.FromResult(alert.Accept is not null);
    }

    /// <summary>Runs <paramref name="func"/> on the UI thread.</summary>
    public T Invoke<T>(Func<T> func) => _ui.Invoke(func);

    static void SetInternal(Type type, string method, object implementation) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [implementation]);

    public void Dispose()
    {
        _ui.Invoke(() =>
        {
            Page.SendDisappearing();
            return 0;
        });
        _ui.Dispose();
    }
}
