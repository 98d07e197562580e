using System.Diagnostics;
using Mortar.Game.Rendering;
using Mortar.Game.State;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace Mortar.Game.Views;

/// <summary>The battlefield: advances the session on a UI timer and paints it with one <see cref="GameRenderer"/>.</summary>
public sealed class GameCanvasView : SKCanvasView
{
    private readonly GameSession _session;
    private readonly GameRenderer _renderer = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private IDispatcherTimer? _timer;
    private TimeSpan _lastTick;

    public GameCanvasView(GameSession session)
    {
        _session = session;
    }

    /// <summary>Starts the frame timer; a second call while it runs makes no second timer.</summary>
    public void Start()
    {
        if (_timer is not null) return;
        _lastTick = _clock.Elapsed;
        // About 60 frames a second, on a dispatcher timer like the page's own HUD timer.
        _timer = Dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromMilliseconds(16);
        _timer.IsRepeating = true;
        _timer.Tick += (_, _) =>
        {
            // The session advances by the real seconds since the last tick, so a late tick catches up.
            var now = _clock.Elapsed;
            _session.Update((float)(now - _lastTick).TotalSeconds);
            _lastTick = now;
            InvalidateSurface();
        };
        _timer.Start();
    }

    public void Stop()
    {
        _timer?.Stop();
        _timer = null;
    }

    public void RequestRedraw() => InvalidateSurface();

    protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
    {
        base.OnPaintSurface(e);
        var canvas = e.Surface.Canvas;
        canvas.Clear();
        _renderer.Draw(canvas, e.Info, _session, (float)_clock.Elapsed.TotalSeconds);
    }
}
