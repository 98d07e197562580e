/*
 * These tests drive the real page end to end through HostDriver. Each test starts a host on a
 * fresh temporary preferences file and sends typed commands such as set, key, click, tap, wait and
 * shot. It then checks the readouts that `show` prints, the screenshot pixels, or control
 * properties read on the UI thread through Host.Invoke. Persistence tests dispose the first driver
 * and start a second one on the same preferences path. Disposing a driver also fails the test if
 * the log reports a UI-thread error.
 */
using Microsoft.Maui.Controls;
using SkiaSharp;

namespace Mortar.Tests;

/// <summary>One test a job, through the real page in stubs/Host.</summary>
[Collection("Host")]
public sealed class JobTests
{
    /// <summary>
    /// This is the exact status expected at startup and after every new battlefield.
    /// </summary>
    const string NewScenarioStatus = "New scenario — range the target over the mountain!";

    /// <summary>
    /// Matches every status a resolved shell can leave: prefixes for a hit, a close miss, a miss or
    /// a plain impact, plus the exact horizon-loss text. It is the stop condition for
    /// WaitForStatus.
    /// </summary>
    static bool IsShotResult(string status) =>
        status.StartsWith("DIRECT HIT!") || status.StartsWith("Close!") || status.StartsWith("Miss —") ||
        status.StartsWith("Impact.") || status == "Shell lost over the horizon.";

    /// <summary>
    /// Counts only pixels exactly equal to the colour, with no tolerance.
    /// </summary>
    static int CountPixels(SKBitmap frame, SKColor color) => frame.Pixels.Count(p => p == color);

    [Fact]
    public void StartShowsTheNewScenarioAndDrawsTheBattlefield()
    {
        using var app = new HostDriver();
        var shown = app.Show();
        Assert.Equal(NewScenarioStatus, shown["StatusLabel"]);
        Assert.Equal("Score 0", shown["ScoreLabel"]);

        // The wait lets the UI thread draw before the shot is taken. More than 100 distinct
        // colours shows a drawn battlefield rather than a blank frame.
        app.Run("wait 0.2");
        using var frame = app.Shot();
        Assert.Equal(1280, frame.Width);
        Assert.True(frame.Pixels.Distinct().Count() > 100);
    }

    [Fact]
    public void SlidersAndKeysAimWithinTheirRanges()
    {
        using var app = new HostDriver();
        app.Run("set AngleSlider 60", "set PowerSlider 70");
        // Each Show call runs `show` again and parses only the new log output.
        Assert.Equal(("60°", "70"), (app.Show()["AngleValueLabel"], app.Show()["PowerValueLabel"]));

        // Left takes one degree off the angle (60 to 59), and PageUp adds two to the power (70 to
        // 72).
        app.Run("key Left", "key PageUp");
        Assert.Equal(("59°", "72"), (app.Show()["AngleValueLabel"], app.Show()["PowerValueLabel"]));

        // Starting at 74° and 99, the extra keys push past the ends, yet the readouts stop at 75°
        // and 100.
        app.Run("set AngleSlider 74", "key Right", "key Up", "set PowerSlider 99", "key PageUp", "key Add");
        Assert.Equal(("75°", "100"), (app.Show()["AngleValueLabel"], app.Show()["PowerValueLabel"]));

        // The lower ends hold in the same way: 25° and 30.
        app.Run("set AngleSlider 26", "key Left", "key Down", "set PowerSlider 31", "key PageDown", "key Subtract");
        Assert.Equal(("25°", "30"), (app.Show()["AngleValueLabel"], app.Show()["PowerValueLabel"]));
    }

    [Fact]
    public void FireCountsTheShotAndTheShellResolves()
    {
        using var app = new HostDriver();
        // The flight speed is changed in settings before the first shot. The first number in
        // StatsLabel counts shells fired, and Space fires just as the button does.
        app.Run("click SettingsButton", "set FlightSpeedSlider 3", "click Done", "click FireButton");
        Assert.StartsWith("0/1 ", app.Show()["StatsLabel"]);
        app.Run("key Space");
        Assert.StartsWith("0/2 ", app.Show()["StatsLabel"]);

        // WaitForStatus returns the last status even after its 150 polls run out, so the result is
        // checked again here.
        Assert.True(IsShotResult(app.WaitForStatus(IsShotResult)));
    }

    [Fact]
    public void HudDimsFireWhileNoShellCanBeFired()
    {
        using var app = new HostDriver();
        // Opacity is read through Host.Invoke so the control is touched on the UI thread.
        double FireOpacity() => app.Host.Invoke(() => ((Button)app.Host.Page.FindByName("FireButton")!).Opacity);
        Assert.Equal(1.0, FireOpacity());

        // 24 shells in the air is the most a session flies; the 25th press does nothing.
        app.Run(Enumerable.Repeat("key Space", 25).ToArray());
        Assert.Equal("0/24 (0%) streak 0", app.Show()["StatsLabel"]);
        // The dimmed state shows as opacity 0.55, against 1.0 when a shell can be fired.
        Assert.Equal(0.55, FireOpacity());

        // R brings a new battlefield, which restores full opacity.
        app.Run("key R");
        Assert.Equal(1.0, FireOpacity());
    }

    [Fact]
    public void NewButtonAndRKeyBringANewBattlefield()
    {
        using var app = new HostDriver();
        app.Run("wait 0.1");
        using var first = app.Shot();

        // A shell is still flying when NewButton is clicked. The whole pixel arrays are compared,
        // so any drawn change counts as a new battlefield.
        app.Run("click FireButton", "click NewButton", "wait 0.1");
        Assert.Equal(NewScenarioStatus, app.Show()["StatusLabel"]);
        using var second = app.Shot();
        Assert.NotEqual(first.Pixels, second.Pixels);

        app.Run("click FireButton", "key R", "wait 0.1");
        Assert.Equal(NewScenarioStatus, app.Show()["StatusLabel"]);
        using var third = app.Shot();
        Assert.NotEqual(second.Pixels, third.Pixels);
    }

    [Fact]
    public void SettingsAreKeptForTheNextStart()
    {
        string preferences;
        using (var app = new HostDriver())
        {
            app.Run("click SettingsButton");
            // The Settings readout is "open" while the settings panel shows.
            Assert.Equal("open", app.Show()["Settings"]);
            // Random off, then tile 3: the monster truck.
            app.Run("set TrajectorySwitch on", "set FlightSpeedSlider 2.3", "tap RandomTargetRow", "tap TargetGrid 3", "click Done");
            var shown = app.Show();
            // The slider was set to 2.3, yet the label reads 2.5×, and this shown value is what
            // the next start must keep.
            Assert.Equal(("closed", "on", "2.5×", "off"), (shown["Settings"], shown["TrajectorySwitch"], shown["FlightSpeedValueLabel"], shown["Random"]));
            preferences = app.Preferences;
        }

        using var again = new HostDriver(preferences);
        var kept = again.Show();
        Assert.Equal(("on", "2.5×", "off"), (kept["TrajectorySwitch"], kept["FlightSpeedValueLabel"], kept["Random"]));
        // Children[3] is the tile tapped above. Its stroke colour is the one the test expects on
        // the chosen tile after a restart.
        var tile = again.Host.Invoke(() => (Border)((Grid)again.Host.Page.FindByName("TargetGrid")!).Children[3]);
        Assert.Equal(Color.FromArgb("#7EC8E3"), ((SolidColorBrush)tile.Stroke!).Color);
        // The round's target is the monster truck's placeholder picture.
        again.Run("wait 0.1");
        using var frame = again.Shot();
        // More than 100 pixels of this exact colour must appear in the new round's frame.
        Assert.True(CountPixels(frame, new SKColor(192, 57, 43)) > 100);
    }

    [Fact]
    public void SpeakerIconMutesAndIsKept()
    {
        string preferences;
        using (var app = new HostDriver())
        {
            Assert.Equal("🔊", app.Show()["SoundIcon"]);
            app.Run("tap SoundIcon");
            Assert.Equal("🔇", app.Show()["SoundIcon"]);
            preferences = app.Preferences;
        }

        using var again = new HostDriver(preferences);
        Assert.Equal("🔇", again.Show()["SoundIcon"]);
        again.Run("tap SoundIcon");
        Assert.Equal("🔊", again.Show()["SoundIcon"]);
    }

    [Fact]
    public void AboutShowsTheMortarAlert()
    {
        using var app = new HostDriver();
        app.Run("click SettingsButton", "click About Mortar");
        // Alerts reach the log as "alert: " followed by their text.
        Assert.Contains("alert: Mortar: Lob shells over the mountain", app.Log);
    }
}
