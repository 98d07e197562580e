/*
 * Runs the game page: it creates a GameSession, binds audio and a canvas view to it, and keeps the
 * XAML controls (aim sliders, HUD labels, settings overlay, target picker grid) in step with
 * session state in both directions. Input from sliders, taps and Windows key presses writes into
 * the session. Session events, dispatched to the main thread, and a 100 ms timer started in
 * OnAppearing push state back into the labels and sliders. Three flags guard this two-way flow:
 * _suppressSlider and _suppressSettings mute change handlers while code sets control values, and
 * _sliderDragging stops session updates from moving a slider the user is holding. Settings are
 * read from Preferences at construction and written back whenever the user changes one.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Platform;
using Microsoft.UI.Xaml.Input;
using Mortar.Game.Audio;
using Mortar.Game.Entities;
using Mortar.Game.Rendering;
using Mortar.Game.State;
using Mortar.Game.Util;
using Mortar.Game.Views;
using Plugin.Maui.Audio;
using Windows.System;

namespace Mortar;

public partial class MainPage : ContentPage
{
    readonly GameSession _session;
    readonly GameAudio _audio;
    readonly GameCanvasView _canvas;
    /// <summary>
    /// Created in OnAppearing and set to null in OnDisappearing, so it is null while the page is
    /// hidden.
    /// </summary>
    IDispatcherTimer? _hudTimer;
    /// <summary>
    /// Set around code-driven slider writes so OnAngleChanged and OnPowerChanged return early
    /// instead of feeding the value back into the session.
    /// </summary>
    bool _suppressSlider;
    /// <summary>
    /// True between DragStarted and DragCompleted on either aim slider; SyncAimFromSession leaves
    /// both sliders alone while it is set.
    /// </summary>
    bool _sliderDragging;
    /// <summary>
    /// Same role as _suppressSlider for the settings controls: set while SyncSettingsUi or the
    /// flight-speed snap writes controls, so the switch, slider and target handlers return without
    /// changing or persisting anything.
    /// </summary>
    bool _suppressSettings;

    /// <summary>
    /// Aim angle range in degrees; passed to AimSliderMath for both conversions and used to clamp
    /// keyboard nudges, so arrow keys keep the angle within 25–75.
    /// </summary>
    const double AngleSliderMin = 25;
    const double AngleSliderMax = 75;

    /// <summary>Slider thumb → aim angle.</summary>
    static double AngleFromSlider(double sliderValue) =>
        AimSliderMath.AngleFromSlider(sliderValue, AngleSliderMin, AngleSliderMax);

    /// <summary>
    /// Converts the other way, from aim angle to slider position; used whenever code moves the
    /// angle slider to match the session.
    /// </summary>
    static double SliderFromAngle(double angleDeg) =>
        AimSliderMath.SliderFromAngle(angleDeg, AngleSliderMin, AngleSliderMax);

    /// <summary>
    /// Preferences keys; the stored values are a bool, a bool, a float, a target kind name string
    /// and a bool, in that order.
    /// </summary>
    const string PrefTrajectory = "mortar.show_trajectory";
    const string PrefSound = "mortar.sound";
    const string PrefFlightSpeed = "mortar.flight_speed";
    const string PrefTarget = "mortar.target_kind";
    const string PrefRandomTarget = "mortar.random_target";

    /// <summary>
    /// Filled by BuildTargetGrid with one tile per target kind, so HighlightSelectedTarget can
    /// restyle tiles without walking the grid's children.
    /// </summary>
    readonly Dictionary<TargetKind, Border> _targetTiles = [];

    public MainPage()
    {
        InitializeComponent();
        _session = new GameSession();
        try
        {
            // If construction or binding throws, the catch builds a fresh GameAudio without
            // calling Bind, so the page still gets an audio object.
            _audio = new GameAudio(AudioManager.Current);
            _audio.Bind(_session);
        }
        catch
        {
            _audio = new GameAudio(AudioManager.Current);
        }

        _canvas = new GameCanvasView(_session);
        CanvasHost.Content = _canvas;
        // Initial slider values are written with _suppressSlider set, so the ValueChanged handlers
        // don't write them back into the session.
        _suppressSlider = true;
        AngleSlider.Value = SliderFromAngle(_session.AngleDeg);
        PowerSlider.Value = _session.Power;
        _suppressSlider = false;
        AngleSlider.DragStarted += OnSliderDragStarted;
        AngleSlider.DragCompleted += OnSliderDragCompleted;
        PowerSlider.DragStarted += OnSliderDragStarted;
        PowerSlider.DragCompleted += OnSliderDragCompleted;
        TuneWindowsSliders();
        // Runs before PaintSoundIcon, BuildTargetGrid and SyncSettingsUi, which read the sound,
        // target and random settings it restores.
        LoadPersistedSettings();
        var soundTap = new TapGestureRecognizer();
        soundTap.Tapped += OnSoundIconTapped;
        SoundIcon.GestureRecognizers.Add(soundTap);
        PaintSoundIcon();

        // The whole "Random" row toggles the checkbox.
        var randomTap = new TapGestureRecognizer();
        randomTap.Tapped += (_, _) => SetRandomTarget(!_session.RandomTarget);
        RandomTargetRow.GestureRecognizers.Add(randomTap);
        BuildTargetGrid();
        // Started without await; the constructor carries on without waiting for it.
        TargetArt.InitializeAsync();
        SyncHud();
        SyncAimReadouts();
        SyncSettingsUi();

        // Each session handler dispatches to the main thread before touching controls; a scenario
        // change also refreshes the status text, moves the sliders and redraws the canvas.
        _session.ScenarioChanged += () => MainThread.BeginInvokeOnMainThread(() =>
        {
            StatusLabel.Text = _session.StatusMessage;
            SyncHud();
            SyncAimFromSession();
            _canvas.RequestRedraw();
        });
        _session.ShotResolved += (_, _) => MainThread.BeginInvokeOnMainThread(SyncHud);
        _session.Fired += () => MainThread.BeginInvokeOnMainThread(SyncHud);
        SizeChanged += (_, _) => ApplyPlatformLayout();
    }

    /// <summary>
    /// Starts the canvas and a repeating 100 ms HUD refresh; a new timer is created on every
    /// appearance, paired with the stop in OnDisappearing.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        ApplyPlatformLayout();
        _canvas.Start();
        _hudTimer = Dispatcher.CreateTimer();
        _hudTimer.Interval = TimeSpan.FromMilliseconds(100);
        _hudTimer.IsRepeating = true;
        _hudTimer.Tick += (_, _) => SyncHud();
        _hudTimer.Start();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _canvas.Stop();
        // Stopping and dropping the timer keeps a later OnAppearing from leaving two timers
        // running.
        if (_hudTimer is not null)
        {
            _hudTimer.Stop();
            _hudTimer = null;
        }
    }

    void ApplyPlatformLayout()
    {
    }

    /// <summary>
    /// Removing the handler before adding it keeps exactly one KeyDown subscription however often
    /// the handler changes; IsTabStop lets the native root take focus so key presses reach it.
    /// </summary>
    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();
        if (Handler?.PlatformView is Microsoft.UI.Xaml.FrameworkElement root)
        {
            root.KeyDown -= OnWindowsKeyDown;
            root.KeyDown += OnWindowsKeyDown;
            root.IsTabStop = true;
            root.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
        }

        // Same remove-then-add pattern; the direct call covers a FIRE button whose handler already
        // exists.
        FireButton.HandlerChanged -= OnFireButtonHandlerChanged;
        FireButton.HandlerChanged += OnFireButtonHandlerChanged;
        OnFireButtonHandlerChanged(FireButton, EventArgs.Empty);
    }

    void OnFireButtonHandlerChanged(object? sender, EventArgs e)
    {
        // Taking the FIRE button out of tab focus keeps keyboard focus on the page root that
        // receives key presses.
        if (FireButton.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.Control fire)
            fire.IsTabStop = false;
    }

    void OnWindowsKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Setting Handled stops further routing of the keys listed here; any other key is left
        // untouched.
        switch (e.Key)
        {
            case VirtualKey.Space:
            case VirtualKey.Enter:
                OnFire(this, EventArgs.Empty);
                e.Handled = true;
                break;
            case VirtualKey.R:
                OnNewScenario(this, EventArgs.Empty);
                e.Handled = true;
                break;
            // Arrow keys nudge the aim angle in 1° steps.
            case VirtualKey.Left:
            case VirtualKey.Down:
                NudgeAngle(-1);
                e.Handled = true;
                break;
            case VirtualKey.Right:
            case VirtualKey.Up:
                NudgeAngle(+1);
                e.Handled = true;
                break;
            // PageDown/Subtract lower the shot power; PageUp/Add raise it.
            case VirtualKey.PageDown:
            case VirtualKey.Subtract:
                NudgePower(-2);
                e.Handled = true;
                break;
            case VirtualKey.PageUp:
            case VirtualKey.Add:
                NudgePower(+2);
                e.Handled = true;
                break;
        }
    }

    void NudgeAngle(float d)
    {
        // Clamped to the slider range, e.g. angle 75 nudged +1 stays 75; the slider is then set
        // under suppression, so the labels are refreshed here rather than by OnAngleChanged.
        _session.AngleDeg = Math.Clamp(_session.AngleDeg + d, (float)AngleSliderMin, (float)AngleSliderMax);
        _suppressSlider = true;
        AngleSlider.Value = SliderFromAngle(_session.AngleDeg);
        _suppressSlider = false;
        SyncAimReadouts();
        SyncHud();
    }

    void NudgePower(float d)
    {
        _suppressSlider = true;
        // Clamps to the slider's own Minimum/Maximum and then copies the slider value into the
        // session, so session power always matches the slider; a step of +2 from one below Maximum
        // lands on Maximum.
        PowerSlider.Value = Math.Clamp(PowerSlider.Value + d, PowerSlider.Minimum, PowerSlider.Maximum);
        _session.Power = (float)PowerSlider.Value;
        _suppressSlider = false;
        SyncAimReadouts();
        SyncHud();
    }

    void OnSliderDragStarted(object? sender, EventArgs e) => _sliderDragging = true;

    void OnSliderDragCompleted(object? sender, EventArgs e)
    {
        // Ending a drag re-syncs labels and HUD, which SyncAimFromSession may have skipped during
        // the drag.
        _sliderDragging = false;
        SyncAimReadouts();
        SyncHud();
    }

    // Minimal WinUI tuning for the two aim sliders (no custom drawing):
    //  * IsFocusEngagementEnabled=false — no focus engagement on the slider.
    //  * IsThumbToolTipEnabled=false — no auto tooltip over the thumb.
    void TuneWindowsSliders()
    {
        TuneWindowsSlider(AngleSlider);
        TuneWindowsSlider(PowerSlider);
    }

    static void TuneWindowsSlider(Microsoft.Maui.Controls.Slider slider)
    {
        // The native WinUI slider exists only once a handler is attached, so apply returns without
        // a handler and runs again on every HandlerChanged; a failing resource write is ignored by
        // the empty catch.
        void apply()
        {
            if (slider.Handler?.PlatformView is not Microsoft.UI.Xaml.Controls.Slider s)
                return;
            s.IsFocusEngagementEnabled = false;
            s.IsThumbToolTipEnabled = false;
            s.MinHeight = 80;
            s.Height = 80;
            s.ManipulationMode = ManipulationModes.System | ManipulationModes.TranslateX;
            try
            {
                s.Resources["SliderTrackThemeOffset"] = 0d;
            }
            catch { }
        }

        slider.HandlerChanged += (_, _) => apply();
        apply();
    }

    void OnAngleChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_suppressSlider) return;
        // The label shows the converted angle rounded to whole degrees, not the raw slider value.
        var angle = AngleFromSlider(e.NewValue);
        _session.AngleDeg = (float)angle;
        AngleValueLabel.Text = $"{angle:0}°";
    }

    void OnPowerChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_suppressSlider) return;
        _session.Power = (float)e.NewValue;
        PowerValueLabel.Text = $"{e.NewValue:0}";
    }

    void OnFire(object? sender, EventArgs e)
    {
        // Focus goes back to the page root so keyboard shortcuts keep working after the FIRE
        // button is clicked.
        _session.Fire();
        if (Handler?.PlatformView is Microsoft.UI.Xaml.FrameworkElement root)
            root.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
    }

    void OnNewScenario(object? sender, EventArgs e)
    {
        // Updates HUD and sliders here as well as through the ScenarioChanged handler.
        _session.NewScenario();
        SyncHud();
        SyncAimFromSession();
        _canvas.RequestRedraw();
    }

    void OnSettingsClicked(object? sender, EventArgs e)
    {
        SyncSettingsUi();
        SettingsOverlay.IsVisible = true;
    }

    void OnSettingsDone(object? sender, EventArgs e) => SettingsOverlay.IsVisible = false;

    void OnTrajectoryToggled(object? sender, ToggledEventArgs e)
    {
        // Returns while SyncSettingsUi sets the switch; otherwise stores, persists and reports the
        // choice through the status text that SyncHud shows.
        if (_suppressSettings)
            return;
        _session.ShowTrajectory = e.Value;
        Preferences.Default.Set(PrefTrajectory, e.Value);
        _session.StatusMessage = e.Value ? "Trajectory preview ON — dotted aim arc visible" : "Trajectory preview OFF";
        SyncHud();
        _canvas.RequestRedraw();
    }

    // Sound toggle is the battlefield speaker icon (upper right), not a Settings switch.
    void OnSoundIconTapped(object? sender, TappedEventArgs e)
    {
        // Flips sound and persists it immediately; the icon glyph and tooltip are repainted to
        // match.
        _audio.Enabled = !_audio.Enabled;
        Preferences.Default.Set(PrefSound, _audio.Enabled);
        PaintSoundIcon();
    }

    void PaintSoundIcon()
    {
        SoundIcon.Text = _audio.Enabled ? "🔊" : "🔇";
        ToolTipProperties.SetText(SoundIcon, _audio.Enabled ? "Mute sound" : "Unmute sound");
    }

    void OnFlightSpeedChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_suppressSettings)
            return;
        // The raw value is snapped; if the slider differs from the snapped speed by more than
        // 0.001 it is moved there under _suppressSettings, so the re-entrant call returns early.
        // The label shows one decimal, e.g. 1.5×.
        var speed = FlightSpeed.Snap((float)e.NewValue);
        if (Math.Abs(FlightSpeedSlider.Value - speed) > 0.001)
        {
            _suppressSettings = true;
            FlightSpeedSlider.Value = speed;
            _suppressSettings = false;
        }
        _session.FlightSpeedMultiplier = speed;
        FlightSpeedValueLabel.Text = $"{speed:0.0}×";
        Preferences.Default.Set(PrefFlightSpeed, speed);
    }

    void SelectTarget(TargetKind kind)
    {
        if (_suppressSettings)
            return;
        _session.SelectedTarget = kind;
        // Persisted by enum name, which LoadPersistedSettings parses back; the round target is
        // refreshed only while random mode is off.
        Preferences.Default.Set(PrefTarget, kind.ToString());
        if (!_session.RandomTarget)
            _session.RefreshRoundTarget();
        HighlightSelectedTarget();
        _canvas.RequestRedraw();
    }

    void SetRandomTarget(bool on)
    {
        if (_suppressSettings)
            return;
        // The round target is refreshed in both directions of the toggle, and the grid highlight
        // is repainted to match.
        _session.RandomTarget = on;
        Preferences.Default.Set(PrefRandomTarget, on);
        PaintRandomCheckbox();
        _session.RefreshRoundTarget();
        HighlightSelectedTarget();
        _canvas.RequestRedraw();
    }

    void PaintRandomCheckbox()
    {
        var on = _session.RandomTarget;
        RandomTargetMark.IsVisible = on;
        RandomTargetBox.BackgroundColor = on ? Color.FromArgb("#2A6A80") : Colors.Transparent;
    }

    /// <summary>
    /// An async void event handler; the alert is awaited so the page is not blocked.
    /// </summary>
    async void OnAboutClicked(object? sender, EventArgs e)
    {
        await DisplayAlertAsync(
            "Mortar",
            "Lob shells over the mountain with realistic gravity and wind.\n\n" +
            "Every scenario has at least one angle/power that hits the target.\n" +
            "Show Trajectory (Settings) draws a dotted aim arc when enabled (default Off).\n" +
            "Flight speed speeds up in-flight shells only (1.0×–3.0×).\n\n" +
            "Windows: Space = Fire, arrows = angle, PageUp/Down = power, R = new scenario.\n" +
            "Android: sliders along the bottom; FIRE, score, and wind on the right rail.\n" +
            "Speaker icon (upper-right of the battlefield) mutes or unmutes sound.",
            "OK");
    }

    void LoadPersistedSettings()
    {
        // Defaults when nothing is stored: trajectory off, sound on, speed 1 (snapped), target
        // "Building", random on; RefreshRoundTarget runs after both target settings are restored.
        _session.ShowTrajectory = Preferences.Default.Get(PrefTrajectory, defaultValue: false);
        _audio.Enabled = Preferences.Default.Get(PrefSound, defaultValue: true);
        _session.FlightSpeedMultiplier = FlightSpeed.Snap(Preferences.Default.Get(PrefFlightSpeed, defaultValue: 1f));
        _session.SelectedTarget = TargetKindInfo.Parse(Preferences.Default.Get(PrefTarget, "Building"));
        _session.RandomTarget = Preferences.Default.Get(PrefRandomTarget, defaultValue: true);
        _session.RefreshRoundTarget();
    }

    void BuildTargetGrid()
    {
        // Phones get 2 columns, everything else 4; rows are rounded up, e.g. 7 kinds in 4 columns
        // give 2 rows.
        var columns = DeviceInfo.Idiom == DeviceIdiom.Phone ? 2 : 4;
        TargetGrid.ColumnDefinitions.Clear();
        TargetGrid.RowDefinitions.Clear();
        TargetGrid.Children.Clear();
        // Clearing grid and dictionary first lets a rebuild start empty instead of stacking tiles.
        _targetTiles.Clear();

        var all = TargetKindInfo.All;
        var rows = (int)Math.Ceiling(all.Length / (double)columns);
        for (var c = 0; c < columns; c++)
            TargetGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        for (var r = 0; r < rows; r++)
            TargetGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        for (var i = 0; i < all.Length; i++)
        {
            var info = all[i];
            var preview = new Microsoft.Maui.Controls.Image
            {
                WidthRequest = 160,
                HeightRequest = 160,
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Source = ImageSource.FromStream(async _ => await OpenTargetStreamAsync(info.PickerFile)),
            };

            var tile = new Border
            {
                BackgroundColor = Color.FromArgb("#121E30"),
                Stroke = Color.FromArgb("#2A4055"),
                StrokeThickness = 2,
                Padding = 6,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                Content = preview,
            };
            // Copied to a local so each tap closure keeps its own kind.
            var kind = info.Kind;
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) => SelectTarget(kind);
            tile.GestureRecognizers.Add(tap);
            // Tile i goes to row i / columns and column i % columns, e.g. i = 5 with 4 columns
            // lands in row 1, column 1.
            Grid.SetRow(tile, i / columns);
            Grid.SetColumn(tile, i % columns);
            TargetGrid.Add(tile);
            _targetTiles[kind] = tile;
        }

        HighlightSelectedTarget();
    }

    static async Task<Stream> OpenTargetStreamAsync(string logicalName)
    {
        // Prefer a loose file beside the app; otherwise read from the app package.
        var local = Path.Combine(AppContext.BaseDirectory, logicalName);
        // A loose file beside the app is used first; only when none exists is the app package
        // read.
        if (File.Exists(local))
            return File.OpenRead(local);

        return await FileSystem.OpenAppPackageFileAsync(logicalName);
    }

    void HighlightSelectedTarget()
    {
        var selected = _session.SelectedTarget;
        var random = _session.RandomTarget;
        // In random mode the whole grid is dimmed to 0.55 opacity and no tile is highlighted.
        TargetGrid.Opacity = random ? 0.55 : 1.0;
        foreach (var (kind, tile) in _targetTiles)
        {
            var isSelected = !random && kind == selected;
            tile.Stroke = Color.FromArgb(isSelected ? "#7EC8E3" : "#2A4055");
            tile.StrokeThickness = isSelected ? 3 : 2;
            tile.BackgroundColor = Color.FromArgb(isSelected ? "#1E3A4C" : "#121E30");
        }
    }

    void SyncSettingsUi()
    {
        // Controls are written with _suppressSettings set so their handlers don't re-persist the
        // values being displayed.
        _suppressSettings = true;
        TrajectorySwitch.IsToggled = _session.ShowTrajectory;
        PaintRandomCheckbox();
        FlightSpeedSlider.Value = _session.FlightSpeedMultiplier;
        FlightSpeedValueLabel.Text = $"{_session.FlightSpeedMultiplier:0.0}×";
        HighlightSelectedTarget();
        _suppressSettings = false;
    }

    void SyncHud()
    {
        ScoreLabel.Text = $"Score {_session.Score}";
        // Zero attempts shows 0% instead of dividing by zero; 3 hits in 4 attempts shows 75%.
        var pct = _session.Attempts > 0 ? 100.0 * _session.Hits / _session.Attempts : 0;
        StatsLabel.Text = $"{_session.Hits}/{_session.Attempts} ({pct:0}%) streak {_session.BestStreak}";
        StatusLabel.Text = _session.StatusMessage;
        var fireOpacity = _session.CanFire ? 1.0 : 0.55;
        // Opacity is written only when it moves by more than 0.01, avoiding redundant writes on
        // every 100 ms tick.
        if (Math.Abs(FireButton.Opacity - fireOpacity) > 0.01)
            FireButton.Opacity = fireOpacity;
    }

    void SyncAimReadouts()
    {
        AngleValueLabel.Text = $"{_session.AngleDeg:0}°";
        PowerValueLabel.Text = $"{_session.Power:0}";
    }

    void SyncAimFromSession()
    {
        SyncAimReadouts();
        // Labels always refresh, but while the user drags a slider the session does not move it.
        if (_sliderDragging)
            return; // user owns the slider
        _suppressSlider = true;
        var sliderAngle = SliderFromAngle(_session.AngleDeg);
        // Slider writes happen only when they differ by more than 0.01, under suppression so the
        // handlers don't echo them back.
        if (Math.Abs(AngleSlider.Value - sliderAngle) > 0.01) AngleSlider.Value = sliderAngle;
        if (Math.Abs(PowerSlider.Value - _session.Power) > 0.01)
            PowerSlider.Value = _session.Power;
        _suppressSlider = false;
    }
}
