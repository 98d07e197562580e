// Part of the stand-in host for Windows (see AppHost.cs): typed commands in place of mouse and keyboard.
using System.Globalization;
using System.Reflection;
using SkiaSharp;
using SkiaSharp.Views.Maui.Controls;
using Windows.System;

namespace Mortar.Host;

/// <summary>Typed commands in place of mouse and keyboard, one a line.</summary>
public sealed class CommandInterpreter(AppHost host)
{
    static readonly MethodInfo SendTapped =
        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;

    TextWriter Output => host.Output;
    MainPage Page => host.Page;

    /// <summary>Runs one command; false once the host should quit.</summary>
    public bool Execute(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0) return true;
        try
        {
            switch (words[0].ToLowerInvariant(), words.Length)
            {
                case ("quit", _):
                    return false;
                case ("wait", 2):
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], CultureInfo.InvariantCulture)));
                    break;
                case ("click", >= 2):
                    Ui(() => Click(string.Join(' ', words[1..])));
                    break;
                case ("set", 3):
                    Ui(() => Set(words[1], words[2]));
                    break;
                case ("tap", 2 or 3):
                    Ui(() => Tap(words[1], words.Length == 3 ? int.Parse(words[2], CultureInfo.InvariantCulture) : null));
                    break;
                case ("key", 2):
                    // Only names of defined keys pass, so a number such as 999 is refused even
                    // though Enum.TryParse alone accepts numeric strings.
                    var key = Enum.TryParse<VirtualKey>(words[1], ignoreCase: true, out var k) && Enum.IsDefined(k)
                        ? k : throw new ArgumentException($"unknown key {words[1]}");
                    Ui(() => ((Microsoft.UI.Xaml.FrameworkElement)Page.Handler!.PlatformView!).RaiseKeyDown(key));
                    break;
                case ("show", 1):
                    Ui(Show);
                    break;
                case ("shot", 2):
                    Ui(() => Shot(words[1]));
                    break;
                default:
                    Output.WriteLine($"unknown command: {line.Trim()}");
                    break;
            }
        }
        catch (Exception e) when (e is ArgumentException or FormatException or OverflowException or IOException or UnauthorizedAccessException)
        {
            Output.WriteLine($"{words[0]}: {e.Message}");
        }
        return true;
    }

    void Ui(Action action) => host.Invoke(() =>
    {
        action();
        return 0;
    });

    T Find<T>(string name) where T : Element =>
        Page.FindByName(name) as T ?? throw new ArgumentException($"no {typeof(T).Name} named {name}");

    void Click(string nameOrText)
    {
        var button = Page.FindByName(nameOrText) as Button
            ?? Page.GetVisualTreeDescendants().OfType<Button>().FirstOrDefault(b => b.Text == nameOrText)
            ?? throw new ArgumentException($"no button named or showing {nameOrText}");
        button.SendClicked();
    }

    void Set(string name, string value)
    {
        switch (Page.FindByName(name))
        {
            case Slider slider:
                var controller = (ISliderController)slider;
                // The value is set between drag start and drag completion, the order in which a
                // pointer drag on a real slider raises them.
                controller.SendDragStarted();
                slider.Value = double.Parse(value, CultureInfo.InvariantCulture);
                controller.SendDragCompleted();
                break;
            case Switch toggle:
                toggle.IsToggled = value.ToLowerInvariant() switch
                {
                    "on" or "true" => true,
                    "off" or "false" => false,
                    _ => throw new ArgumentException($"{value} is not on or off"),
                };
                break;
            default:
                throw new ArgumentException($"no slider or switch named {name}");
        }
    }

    void Tap(string name, int? index)
    {
        var view = Find<View>(name);
        if (index is { } i)
        {
            var children = view is Layout layout ? layout.Children : [];
            view = i >= 0 && i < children.Count ? (View)children[i] : throw new ArgumentException($"{name} has no item {i}");
        }
        var tap = view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault()
            ?? throw new ArgumentException($"{name} takes no taps");
        SendTapped.Invoke(tap, [view, null]);
    }

    void Show()
    {
        foreach (var label in new[] { "StatusLabel", "ScoreLabel", "StatsLabel", "AngleValueLabel", "PowerValueLabel", "SoundIcon", "FlightSpeedValueLabel" })
            Output.WriteLine($"{label}: {Find<Label>(label).Text}");
        Output.WriteLine($"TrajectorySwitch: {(Find<Switch>("TrajectorySwitch").IsToggled ? "on" : "off")}");
        Output.WriteLine($"Random: {(Find<Label>("RandomTargetMark").IsVisible ? "on" : "off")}");
        Output.WriteLine($"Settings: {(Find<View>("SettingsOverlay").IsVisible ? "open" : "closed")}");
    }

    void Shot(string path)
    {
        var frame = Find<ContentView>("CanvasHost").Content is SKCanvasView { LastFrame: { } last }
            ? last : throw new ArgumentException("nothing drawn yet");
        using var png = frame.Encode(SKEncodedImageFormat.Png, 100);
        using var file = File.Create(path);
        png.SaveTo(file);
        Output.WriteLine($"shot: {path}");
    }
}
