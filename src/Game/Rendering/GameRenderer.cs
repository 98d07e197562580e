/*
 * Renders one frame of the mortar game with SkiaSharp, painting back to front onto a canvas the
 * caller supplies. Draw maps world meters to pixels with a single uniform scale and a flipped
 * y-axis, so world y grows upward from the ground. It then calls the private helpers for sky,
 * hills, terrain, wind streaks, trails, the predicted arc, the target, the mortar, shells and
 * particles, and finally draws the wind HUD in plain pixel space. Every helper shares the two
 * paints _fill and _stroke, so each one sets the color, width, shader or effect it relies on, and
 * shaders and dash effects are cleared after use. Shell, trail and particle data are copied from
 * the session into reusable lists once per frame, before any of them is drawn.
 */
using System.Numerics;
using Mortar.Game.Entities;
using Mortar.Game.Physics;
using Mortar.Game.State;
using Mortar.Game.Terrain;
using SkiaSharp;

namespace Mortar.Game.Rendering;

/// <summary>
/// Owns native SkiaSharp paints and fonts, so Dispose must be called, and Draw does nothing once it
/// has been.
/// </summary>
public sealed class GameRenderer : IDisposable
{
    /// <summary>Wind label/arrows at top-left.</summary>
    public bool ShowWindHud { get; set; } = true;

    private bool _disposed;
    /// <summary>
    /// Shared fill paint whose Color, and sometimes Shader, is changed by each helper; a gradient
    /// shader is set back to null after use so that later fills show their plain Color.
    /// </summary>
    private readonly SKPaint _fill;
    /// <summary>
    /// Shared stroke paint with round caps and joins; its width, color and dash PathEffect are
    /// reset per use, and the dash is removed right after the arc is drawn.
    /// </summary>
    private readonly SKPaint _stroke;
    private readonly SKFont _font;
    private readonly SKFont _windFont;
    /// <summary>
    /// Paint used only to draw target bitmaps, kept apart so fill colors never tint them.
    /// </summary>
    private readonly SKPaint _sprite;

    // Snapshot collections reused every frame — avoids LINQ/ToList allocations.
    private readonly List<ShellProjectile> _shellSnap = new(GameSession.MaxLiveShells);
    private readonly List<ShotTrail> _trailSnap       = new(16);
    private readonly List<Particle>  _particleSnap    = new(128);

    public GameRenderer()
    {
        _fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        _stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round };
        _font = new SKFont(SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold), 16f);
        _windFont = new SKFont(SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold), 32f);
        _sprite = new SKPaint { IsAntialias = true };
    }

    /// <summary>
    /// Paints a whole frame; timeSeconds drives every animation (shake, hill drift, wind streaks,
    /// flag flutter). It returns at once after Dispose or for a surface under 2 px on either side.
    /// </summary>
    public void Draw(SKCanvas canvas, SKImageInfo info, GameSession session, float timeSeconds)
    {
        if (_disposed || info.Width < 2 || info.Height < 2) return;

        var scenario = session.Scenario;

        float worldWidthM = scenario.Terrain.WorldWidth;
        // World height is at least the default height, or the highest terrain plus 40 m of
        // headroom when that is larger.
        float worldHeightM = MathF.Max(WorldUnits.DefaultHeight, scenario.Terrain.MaxHeight() + 40f);
        float padL = 4f, padR = 4f, padT = 4f, padB = 4f;
        float drawWidth = info.Width - padL - padR;
        float drawHeight = info.Height - padT - padB;
        // The same scale serves both axes, so proportions are kept, and the next line raises world
        // height to fill the view: for an 804×604 surface and a 400 m world, drawWidth 796 gives
        // scaleX 1.99, and 596 / 1.99 ≈ 299.5 m becomes the height if it is larger.
        float scaleX = drawWidth / worldWidthM;
        worldHeightM = MathF.Max(worldHeightM, drawHeight / scaleX);
        // Ground sits 8 px above the bottom edge: the 4 px pad plus 4 px more.
        float oy = padB + 4f;
        // Snow is the only pale theme; the flag picks contrast variants for trails, the arc and
        // shells.
        bool light = scenario.Theme == TerrainTheme.Snow;

        float shakeAmt = session.ScreenShake;
        float shakeOffX = 0f, shakeOffY = 0f;
        // Shake below 0.01 is ignored; otherwise the offset is in pixels before scaling, up to 6
        // px sideways and 5 px vertically at ScreenShake 1, with different frequencies so the
        // jitter does not follow one straight line.
        if (shakeAmt > 0.01f)
        {
            shakeOffX = MathF.Sin(timeSeconds * 55f) * shakeAmt * 6f;
            shakeOffY = MathF.Cos(timeSeconds * 48f) * shakeAmt * 5f;
        }

        canvas.Save();
        // Moves the origin to the bottom-left of the padded area, and Scale(s, -s) then flips y so
        // world heights rise up the screen.
        canvas.Translate(padL + shakeOffX, info.Height - oy + shakeOffY);
        canvas.Scale(scaleX, -scaleX);

        // Order matters: each layer covers the ones drawn before it.
        DrawSky(canvas, worldWidthM, worldHeightM, scenario.Theme, timeSeconds);
        DrawFarHills(canvas, worldWidthM, worldHeightM, scenario.Theme, timeSeconds);
        DrawTerrain(canvas, scenario.Terrain, scenario.Theme);
        DrawWindParticles(canvas, worldWidthM, worldHeightM, scenario.WindAccelX, timeSeconds);

        // Snapshot simulation collections into render-owned lists once per frame.
        // All downstream draw methods iterate the snapshots — no per-frame LINQ materializers.
        session.CopyDrawState(_shellSnap, _trailSnap, _particleSnap);

        // Trails, shells and particles from here on read only the snapshot lists filled just
        // above.
        DrawTrails(canvas, light);
        DrawPredictedArc(canvas, session, light);
        DrawTarget(canvas, session, timeSeconds);
        DrawMortar(canvas, session.Mortar, timeSeconds);

        // Shells come after the mortar and target so a shell in flight is drawn over them.
        foreach (var shell in _shellSnap)
            DrawShell(canvas, shell, light);

        DrawParticles(canvas);

        // Undoes the world transform and the shake, so the HUD is drawn in steady pixel
        // coordinates.
        canvas.Restore();

        if (ShowWindHud)
            DrawWindHud(canvas, info, session);
    }

    /// <summary>
    /// The gradient puts the first color at 1.1 × world height and the second at ground level, and
    /// Clamp extends both end colors past those points.
    /// </summary>
    private void DrawSky(SKCanvas canvas, float w, float h, TerrainTheme theme, float t)
    {
        SKColor top, bottom;
        switch (theme)
        {
            case TerrainTheme.Rock:
                top = new SKColor(43, 58, 85);
                bottom = new SKColor(139, 155, 176);
                break;
            case TerrainTheme.Snow:
                top = new SKColor(106, 140, 175);
                bottom = new SKColor(214, 228, 240);
                break;
            default:
                top = new SKColor(27, 58, 107);
                bottom = new SKColor(126, 200, 227);
                break;
        }

        using var shader = SKShader.CreateLinearGradient(
            new SKPoint(0, h * 1.1f), new SKPoint(0, 0),
            new[] { bottom, top }, null, SKShaderTileMode.Clamp);
        _fill.Shader = shader;
        // The rect overhangs the world by 20 m at each side and by 10 m below, 20 m above, so
        // shake offsets never show bare canvas.
        canvas.DrawRect(-20, -10, w + 40, h + 30, _fill);
        _fill.Shader = null;

        // Half-transparent sun disc fixed at 78% of world width and 72% of world height, radius 14
        // m.
        _fill.Color = new SKColor(255, 240, 192, 144);
        canvas.DrawCircle(w * 0.78f, h * 0.72f, 14f, _fill);
    }

    private void DrawFarHills(SKCanvas canvas, float w, float h, TerrainTheme theme, float t)
    {
        switch (theme)
        {
            case TerrainTheme.Rock:
                _fill.Color = new SKColor(74, 85, 104, 160);
                break;
            case TerrainTheme.Snow:
                _fill.Color = new SKColor(168, 192, 212, 144);
                break;
            default:
                _fill.Color = new SKColor(61, 107, 79, 144);
                break;
        }

        // Builds a closed silhouette: up from (-10, 0), along the ridge sampled every 12 m, and
        // down to ground at w + 10.
        using var path = new SKPath();
        path.MoveTo(-10, 0);
        for (float x = 0; x <= w + 10; x += 12f)
        {
            // Layered sines.
            float y = 18f + 10f * MathF.Sin(x * 0.02f + t * 0.05f) + 6f * MathF.Sin(x * 0.05f);
            path.LineTo(x, y);
        }
        path.LineTo(w + 10, 0);
        path.Close();
        canvas.DrawPath(path, _fill);
    }

    private void DrawTerrain(SKCanvas canvas, HeightMap terrain, TerrainTheme theme)
    {
        SKColor top, mid, bottom;
        switch (theme)
        {
            case TerrainTheme.Rock:
                top = new SKColor(154, 139, 122);
                mid = new SKColor(107, 94, 82);
                bottom = new SKColor(62, 54, 48);
                break;
            case TerrainTheme.Snow:
                top = new SKColor(242, 246, 250);
                mid = new SKColor(197, 212, 224);
                bottom = new SKColor(122, 142, 158);
                break;
            default:
                top = new SKColor(95, 168, 74);
                mid = new SKColor(62, 122, 56);
                bottom = new SKColor(42, 79, 40);
                break;
        }

        // Closed terrain polygon: from the origin along every height sample, then down to
        // (WorldWidth, 0).
        using var path = new SKPath();
        path.MoveTo(0, 0);
        for (int i = 0; i < terrain.SampleCount; i++)
            path.LineTo(terrain.XAtIndex(i), terrain[i]);
        path.LineTo(terrain.WorldWidth, 0);
        path.Close();

        float maxHMeters = terrain.MaxHeight();
        // Gradient stops map the top color to the highest terrain and the bottom color to ground,
        // with mid at 45% of the way down; for a max height of 80 m, mid falls at 44 m.
        using (var shader = SKShader.CreateLinearGradient(
            new SKPoint(0, maxHMeters), new SKPoint(0, 0),
            new[] { top, mid, bottom }, new[] { 0f, 0.45f, 1f }, SKShaderTileMode.Clamp))
        {
            _fill.Shader = shader;
            canvas.DrawPath(path, _fill);
            _fill.Shader = null;

            // outline along the top (subtle)
            _stroke.Color = new SKColor(32, 32, 32, 96);
            _stroke.StrokeWidth = 0.6f;
            // The outline is a separate open path so the stroke follows only the surface and not
            // the sides or bottom of the fill.
            using var outline = new SKPath();
            for (int i = 0; i < terrain.SampleCount; i++)
            {
                float x = terrain.XAtIndex(i);
                float y = terrain[i];
                if (i == 0) outline.MoveTo(x, y);
                else outline.LineTo(x, y);
            }
            canvas.DrawPath(outline, _stroke);
        }
    }

    private void DrawWindParticles(SKCanvas canvas, float w, float h, float windAccel, float t)
    {
        // Weak wind (|accel| below 0.05) draws no streaks.
        if (MathF.Abs(windAccel) < 0.05f)
            return;
        int dir = MathF.Sign(windAccel);
        // Intensity is |accel| / 3 clamped to 0.15–1; at accel 1.5 it is 0.5, giving alpha 80,
        // speed factor 3.5 and streaks 7 m long.
        float intensity = Math.Clamp(MathF.Abs(windAccel) / 3f, 0.15f, 1f);
        _stroke.Color = new SKColor(232, 244, 255, (byte)(40 + 80 * intensity));
        _stroke.StrokeWidth = 0.35f;
        for (int i = 0; i < 18; i++)
        {
            float phase = t * (2f + intensity * 3f) * dir + i * 1.7f;
            // C# % keeps the sign of the dividend, so the second modulo brings negative phases
            // back into [0, w+40); shifting by −20 lets streaks wrap 20 m beyond each edge.
            float x = (((phase * 25f + i * 37f) % (w + 40f)) + w + 40f) % (w + 40f) - 20f;
            // Rows are spread by 7.3 m steps folded into the lowest 55% of world height, starting
            // 20 m up.
            float y = 20f + (i * 7.3f % (h * 0.55f));
            canvas.DrawLine(x, y, x + dir * (4f + 6f * intensity), y + MathF.Sin(phase) * 1.2f, _stroke);
        }
    }

    private void DrawTrails(SKCanvas canvas, bool lightTerrain)
    {
        // Orange on snow and pale yellow elsewhere for shells still in flight; finished trails
        // keep their own Color.
        SKColor inFlightTint = lightTerrain
            ? new SKColor(196, 58, 0)
            : new SKColor(255, 208, 96);

        foreach (var trail in _trailSnap)
            DrawSmokeTrail(canvas, trail.Points, trail.Color, lightTerrain);

        // Shell trail points carry their own Age field; DrawSmokeTrail uses it for fade.
        foreach (var shell in _shellSnap)
        {
            if (shell.State != ShellState.InFlight || shell.Trail.Count < 2) continue;
            DrawSmokeTrail(canvas, shell.Trail, inFlightTint, lightTerrain);
        }
    }

    private void DrawSmokeTrail(SKCanvas canvas, IReadOnlyList<TrailSmoke> points, SKColor color, bool lightTerrain)
    {
        int n = points.Count;
        if (n < 2) return;
        // Trails longer than 80 points use every second point, halving the segments per pass.
        int stride = n > 80 ? 2 : 1;

        using var trailPath = new SKPath();
        AppendTrail(trailPath, points, 0, stride);
        // Opacity comes from the age of the oldest point: (1 − age/Lifetime) clamped to 0–1, times
        // 140, plus 20, giving 20–160; at half the lifetime that is 90.
        byte baseAlpha = (byte)Math.Clamp(Math.Clamp(1f - points[0].Age / TrailSmoke.Lifetime, 0, 1) * 140f + 20f, 0f, 160f);

        _stroke.StrokeCap = SKStrokeCap.Round;
        _stroke.StrokeJoin = SKStrokeJoin.Round;
        // On snow a wide white underlay sits under a narrower dark band; on darker themes one dark
        // band is enough.
        if (lightTerrain)
        {
            _stroke.Color = new SKColor(255, 255, 255, (byte)Math.Min(180, baseAlpha + 20));
            _stroke.StrokeWidth = 1.87f;
            canvas.DrawPath(trailPath, _stroke);
            _stroke.Color = new SKColor(18, 24, 40, baseAlpha);
            _stroke.StrokeWidth = 1.275f;
            canvas.DrawPath(trailPath, _stroke);
        }
        else
        {
            _stroke.Color = new SKColor(16, 20, 32, baseAlpha);
            _stroke.StrokeWidth = 1.445f;
            canvas.DrawPath(trailPath, _stroke);
        }

        _stroke.StrokeWidth = 0.85f; // hot core line across all three suffix renders
        // The three passes start at 0%, 38% and 68% along the trail with rising alpha, so the
        // segment nearest the head stacks the brightest color.
        DrawTrailSuffix(canvas, points, stride, 0f, color.WithAlpha(70));
        DrawTrailSuffix(canvas, points, stride, 0.38f, color.WithAlpha(150));
        DrawTrailSuffix(canvas, points, stride, 0.68f, color.WithAlpha(220));
    }

    // Draws a color-gradient suffix of the trail ending at the same head point.
    // startFrac: 0 = full tail (dark), higher = progressively shorter / brighter.
    private void DrawTrailSuffix(SKCanvas canvas, IReadOnlyList<TrailSmoke> points,
                                  int stride, float startFrac, SKColor color)
    {
        int n = points.Count;
        // Start is truncated and capped at n − 2 so at least two points remain; with 11 points the
        // three fractions give starts 0, 3 and 6.
        int start = Math.Clamp((int)((n - 1) * startFrac), 0, n - 2);
        using var suffix = new SKPath();
        AppendTrail(suffix, points, start, stride);
        _stroke.Color = color;
        // Stroke width is not set here and comes from the caller's 0.85.
        canvas.DrawPath(suffix, _stroke);
    }

    /// <summary>
    /// Needs start &lt; points.Count. It steps from start by stride and then always adds the last
    /// point, so the head is reached even when the stride skips it; for 10 points, stride 2 gives
    /// 0, 2, 4, 6, 8, then 9.
    /// </summary>
    private static void AppendTrail(SKPath path, IReadOnlyList<TrailSmoke> points, int start, int stride)
    {
        int n = points.Count;
        Vector2 first = points[start].Position;
        path.MoveTo(first.X, first.Y);
        for (int i = start + stride; i < n; i += stride)
        {
            Vector2 p = points[i].Position;
            path.LineTo(p.X, p.Y);
        }
        Vector2 last = points[n - 1].Position;
        path.LineTo(last.X, last.Y);
    }

    private void DrawPredictedArc(SKCanvas canvas, GameSession session, bool lightTerrain)
    {
        if (!session.ShowTrajectory)
            return;

        // Nothing is drawn while trajectory display is off or the arc has fewer than two points.
        var arc = session.GetPredictedArc();
        if (arc.Count < 2) return;
        using var path = new SKPath();
        path.MoveTo(arc[0].X, arc[0].Y);
        for (int i = 1; i < arc.Count; i++) path.LineTo(arc[i].X, arc[i].Y);
        // A new dash effect is made each call, cleared after and disposed; dash lengths are in world
        // meters because the canvas is scaled.
        using var dash = SKPathEffect.CreateDash(new[] { 1.8f, 1.4f }, 0f);
        _stroke.PathEffect = dash;
        // Must contrast against both sky and terrain: dark navy on snow, pale cyan on rock/grass.
        var arcColor = lightTerrain
            ? new SKColor(10, 64, 112, 208)
            : new SKColor(144, 224, 255, 160);
        DrawContrastingStroke(canvas, path, arcColor, 0.5f, lightTerrain);
        _stroke.PathEffect = null;
    }

    // Multi-pass stroke: soft halo → dark mid (light theme) → theme core.
    // Dark terrain gets a pale cyan core instead of a navy core so the arc reads against rock.
    private void DrawContrastingStroke(SKCanvas canvas, SKPath path, SKColor core, float width, bool lightTerrain)
    {
        // Halo alpha is the core alpha plus 40 on snow or plus 20 elsewhere, clamped to 255; for
        // the snow arc, 208 gives 248, and the white halo is capped at 200.
        byte a = (byte)Math.Clamp(core.Alpha + (lightTerrain ? 40 : 20), 0, 255);
        _stroke.Color = lightTerrain
            ? new SKColor(255, 255, 255, (byte)Math.Clamp(a - 20, 0, 200))
            : new SKColor(16, 20, 32, a);
        // Widths scale from the core width: on snow, 2.4× white then 1.65× dark navy (1.2 and
        // 0.825 at width 0.5); elsewhere one dark pass at 1.85×, and the core color is drawn last
        // on top.
        if (lightTerrain)
        {
            _stroke.StrokeWidth = width * 2.4f;
            canvas.DrawPath(path, _stroke);
            _stroke.Color = new SKColor(18, 24, 40, a);
            _stroke.StrokeWidth = width * 1.65f;
            canvas.DrawPath(path, _stroke);
        }
        else
        {
            _stroke.StrokeWidth = width * 1.85f;
            canvas.DrawPath(path, _stroke);
        }
        _stroke.Color = core;
        _stroke.StrokeWidth = width;
        canvas.DrawPath(path, _stroke);
    }

    private void DrawMortar(SKCanvas canvas, MortarUnit mortar, float t)
    {
        var b = mortar.Base;
        // Translate, scale, translate back: the whole mortar grows by DrawScale about its base
        // point, so the base stays on the terrain while all later sizes are in unscaled meters.
        canvas.Save();
        canvas.Translate(b.X, b.Y);
        canvas.Scale(MortarDims.DrawScale);
        canvas.Translate(-b.X, -b.Y);

        // Degrees to radians; dir is the unit vector along the tube, and pivot is the breech,
        // raised above the base.
        float rad = mortar.TubeAngleDeg * MathF.PI / 180f;
        var dir = new Vector2(MathF.Cos(rad), MathF.Sin(rad));
        var pivot = new Vector2(b.X, b.Y + MortarDims.UnscaledBreechHeight);
        float L = MortarDims.UnscaledTubeLength;

        var ink   = new SKColor(12, 14, 16);
        var steel = new SKColor(110, 118, 124);
        var steelHi = new SKColor(176, 184, 190);
        var gun   = new SKColor(90, 98, 58);
        var brass = new SKColor(212, 168, 42);

        // Base plate is stacked ovals: a dark outline, a lighter plate, a raised centre, then a
        // thin rim stroke.
        _fill.Color = ink;
        canvas.DrawOval(b.X - 4.4f, b.Y - 0.2f, 8.8f, 1.55f, _fill);
        _fill.Color = new SKColor(58, 64, 68);
        canvas.DrawOval(b.X - 4.15f, b.Y - 0.05f, 8.3f, 1.25f, _fill);
        _fill.Color = new SKColor(82, 88, 92);
        canvas.DrawOval(b.X - 2.6f, b.Y + 0.25f, 5.2f, 0.55f, _fill);
        _stroke.Color = brass;
        _stroke.StrokeWidth = 0.22f;
        canvas.DrawOval(b.X - 4.15f, b.Y - 0.05f, 8.3f, 1.25f, _stroke);

        // Both bipod legs run from 38% of the way up the tube to hinges 4.0 and 6.6 m right of the
        // base, so they follow the tube as its angle changes.
        var pivotShoulder = pivot + dir * (L * 0.38f);
        var hingeL = new Vector2(b.X + 4.0f, b.Y + 0.12f);
        var hingeR = new Vector2(b.X + 6.6f, b.Y + 0.12f);
        // Each leg is stroked wide in ink and then narrower in steel, which leaves a dark outline.
        _stroke.Color = ink;
        _stroke.StrokeWidth = 0.85f;
        canvas.DrawLine(pivotShoulder.X, pivotShoulder.Y, hingeL.X, hingeL.Y, _stroke);
        canvas.DrawLine(pivotShoulder.X, pivotShoulder.Y, hingeR.X, hingeR.Y, _stroke);
        _stroke.Color = steel;
        _stroke.StrokeWidth = 0.52f;
        canvas.DrawLine(pivotShoulder.X, pivotShoulder.Y, hingeL.X, hingeL.Y, _stroke);
        canvas.DrawLine(pivotShoulder.X, pivotShoulder.Y, hingeR.X, hingeR.Y, _stroke);
        _stroke.StrokeWidth = 0.35f;
        canvas.DrawLine(hingeL.X, hingeL.Y + 0.55f, hingeR.X, hingeR.Y + 0.55f, _stroke);
        _fill.Color = ink;
        canvas.DrawOval(hingeL.X - 0.55f, hingeL.Y - 0.12f, 1.15f, 0.38f, _fill);
        canvas.DrawOval(hingeR.X - 0.55f, hingeR.Y - 0.12f, 1.15f, 0.38f, _fill);
        _fill.Color = steel;
        canvas.DrawOval(hingeL.X - 0.42f, hingeL.Y - 0.04f, 0.88f, 0.24f, _fill);
        canvas.DrawOval(hingeR.X - 0.42f, hingeR.Y - 0.04f, 0.88f, 0.24f, _fill);

        // Inside this nested transform the tube is drawn along +x from the pivot and then rotated
        // by the same angle used for dir, so the tube and the leg anchors line up.
        canvas.Save();
        canvas.Translate(pivot.X, pivot.Y);
        canvas.RotateDegrees(mortar.TubeAngleDeg);

        _fill.Color = ink;
        canvas.DrawRoundRect(-0.55f, -1.37f, L + 1.15f, 2.74f, 0.5f, 0.5f, _fill);
        _fill.Color = steel;
        canvas.DrawRoundRect(0f, -1.05f, L, 2.1f, 0.38f, 0.38f, _fill);
        _fill.Color = steelHi;
        canvas.DrawRoundRect(0.45f, 0.294f, L - 1f, 2.1f * 0.21f, 0.2f, 0.2f, _fill);
        _fill.Color = gun;
        canvas.DrawRect(L * 0.20f, -1.19f, 0.48f, 2.38f, _fill);
        canvas.DrawRect(L * 0.52f, -1.15f, 0.38f, 2.3f, _fill);
        _fill.Color = brass;
        canvas.DrawRect(L - 0.55f, -1.23f, 0.55f, 2.46f, _fill);
        _fill.Color = gun;
        canvas.DrawRoundRect(L * 0.34f, -1.6f, 1.15f, 3.2f, 0.2f, 0.2f, _fill);
        _fill.Color = steelHi;
        canvas.DrawRoundRect(L * 0.36f, -1.43f, 0.75f, 0.42f, 0.1f, 0.1f, _fill);
        _fill.Color = new SKColor(18, 16, 12);
        // Dark circle at x = L marks the muzzle opening.
        canvas.DrawCircle(L, 0f, 0.651f, _fill);

        // Ends the tube rotation but keeps the mortar scale, so the pivot hub below is drawn in
        // the base frame on top of the tube's breech end.
        canvas.Restore();

        _fill.Color = ink;
        canvas.DrawCircle(pivot.X, pivot.Y, 1.55f, _fill);
        _fill.Color = steel;
        canvas.DrawCircle(pivot.X, pivot.Y, 1.28f, _fill);
        _fill.Color = steelHi;
        canvas.DrawCircle(pivot.X - 0.28f, pivot.Y + 0.38f, 0.38f, _fill);

        // A small dark shape made of a circle and two rounded rects, drawn 3.6 m left of the base.
        float dmX = b.X - 3.6f;
        _fill.Color = new SKColor(26, 22, 16);
        canvas.DrawCircle(dmX, b.Y + 3.15f, 0.72f, _fill);
        canvas.DrawRoundRect(dmX - 0.7f, b.Y + 0.85f, 1.4f, 1.7f, 0.25f, 0.25f, _fill);
        canvas.DrawRoundRect(dmX - 0.15f, b.Y + 0.15f, 1.55f, 0.7f, 0.2f, 0.2f, _fill);
        // Pairs with the Save at the top of the method and removes the DrawScale transform.
        canvas.Restore();
    }

    private void DrawTarget(SKCanvas canvas, GameSession session, float t)
    {
        var target = session.Target;
        var pos = target.Position;
        // A destroyed target shows only a flat 8 m wide oval at its position and nothing else.
        if (target.Destroyed)
        {
            _fill.Color = new SKColor(64, 48, 40, 160);
            canvas.DrawOval(pos.X - 4f, pos.Y, 8f, 1.5f, _fill);
            return;
        }

        // Uses the bitmap for this round's target when there is one, at 3.5× the target size;
        // otherwise falls through to the shape drawing.
        var sprite = TargetArt.Get(session.RoundTarget);
        if (sprite is not null)
        {
            DrawTargetSprite(canvas, target, sprite, 3.5f);
            return;
        }

        // Fallback target art (small box-castle).
        float w = target.Width * 2f, h = target.Height * 2f;
        _fill.Color = new SKColor(107, 91, 75);
        canvas.DrawRoundRect(pos.X - w * 0.5f, pos.Y, w, h * 0.7f, 0.5f, 0.5f, _fill);
        _fill.Color = new SKColor(139, 117, 96);
        canvas.DrawRoundRect(pos.X - w * 0.55f, pos.Y + h * 0.55f, w * 1.1f, h * 0.35f, 0.3f, 0.3f, _fill);
        float fx = pos.X + w * 0.15f, fy = pos.Y + h;
        _stroke.Color = new SKColor(221, 221, 221);
        _stroke.StrokeWidth = 0.25f;
        canvas.DrawLine(fx, fy, fx, fy + 4.5f, _stroke);
        _fill.Color = new SKColor(231, 57, 70);
        // Only the flag tip moves, by ±0.4 m at 4 rad/s.
        float flutter = MathF.Sin(t * 4f) * 0.4f;
        using var flag = new SKPath();
        flag.MoveTo(fx, fy + 4.5f);
        flag.LineTo(fx + 3.2f + flutter, fy + 3.6f);
        flag.LineTo(fx, fy + 2.6f);
        flag.Close();
        canvas.DrawPath(flag, _fill);
    }

    private void DrawTargetSprite(SKCanvas canvas, Target target, SKBitmap sprite, float visualScale)
    {
        float tw = target.Width * visualScale;
        float th = target.Height * visualScale;

        // Aspect-correct fit inside the target box.
        float spriteAspect = sprite.Width / (float)Math.Max(1, sprite.Height);
        float targetAspect = tw / Math.Max(0.01f, th);
        float drawW, drawH;
        if (spriteAspect > targetAspect) { drawW = tw; drawH = tw / spriteAspect; }
        else { drawH = th; drawW = th * spriteAspect; }

        // World is y-up; bitmaps are top-left. Feet sit on the ground.
        canvas.Save();
        canvas.Translate(target.Position.X, target.Position.Y);
        // The local y flip makes the bitmap upright; in flipped space the rect from −drawH to 0
        // extends upward in the world from Position, centred horizontally.
        canvas.Scale(1f, -1f);
        var dst = new SKRect(-drawW * 0.5f, -drawH, drawW * 0.5f, 0);
        canvas.DrawBitmap(sprite, dst, _sprite);
        canvas.Restore();
    }

    private void DrawShell(SKCanvas canvas, ShellProjectile shell, bool lightTerrain)
    {
        // Only shells in flight are drawn.
        if (shell.State != ShellState.InFlight) return;
        var p = shell.Position;
        float r = WorldUnits.ShellRadius;
        if (shell.Trail.Count > 2)
        {
            // Up to the six newest trail points become dots whose alpha rises by 12 toward the
            // shell: 40, 52, … 100.
            for (int i = Math.Max(0, shell.Trail.Count - 6); i < shell.Trail.Count; i++)
            {
                byte alpha = (byte)(40 + 12 * (i - Math.Max(0, shell.Trail.Count - 6)));
                _fill.Color = lightTerrain
                    ? new SKColor(58, 58, 66, alpha)
                    : new SKColor(192, 192, 192, alpha);
                var tp = shell.Trail[i].Position;
                canvas.DrawCircle(tp.X, tp.Y, 0.45f, _fill);
            }
        }
        if (lightTerrain)
        {
            // Dark ball on pale snow needed a light halo, not a second dark pass.
            _fill.Color = new SKColor(255, 255, 255, 224);
            canvas.DrawCircle(p.X, p.Y, r * 1.55f, _fill);
        }
        // Layers: dark rim at 1.25 r, body at r, then an orange and a yellow highlight offset
        // up-left at 0.42 r and 0.18 r.
        _fill.Color = new SKColor(16, 18, 24);
        canvas.DrawCircle(p.X, p.Y, r * 1.25f, _fill);
        _fill.Color = lightTerrain ? new SKColor(30, 36, 48) : new SKColor(42, 42, 48);
        canvas.DrawCircle(p.X, p.Y, r, _fill);
        _fill.Color = new SKColor(255, 160, 32);
        canvas.DrawCircle(p.X - 0.12f, p.Y + 0.12f, r * 0.42f, _fill);
        _fill.Color = new SKColor(255, 224, 128);
        canvas.DrawCircle(p.X - 0.18f, p.Y + 0.18f, r * 0.18f, _fill);
    }

    private void DrawParticles(SKCanvas canvas)
    {
        foreach (var p in _particleSnap)
        {
            if (!p.Active) continue;
            // Life / MaxLife is the remaining fraction; at 0.5, alpha is 127 and the radius is 0.8
            // × Size, shrinking to 60% as life runs out.
            float a = p.Life / p.MaxLife;
            byte alpha = (byte)(255 * a);
            _fill.Color = p.Color.WithAlpha(alpha);
            canvas.DrawCircle(p.Position.X, p.Position.Y, p.Size * (0.6f + 0.4f * a), _fill);
        }
    }

    private void DrawWindHud(SKCanvas canvas, SKImageInfo info, GameSession session)
    {
        // Pixel coordinates, so the HUD is not scaled or shaken; below 0.15 m/s the label reads
        // calm, otherwise it shows the magnitude to one decimal with an arrow for direction.
        float wind = session.Scenario.WindDisplayMs;
        string label = MathF.Abs(wind) < 0.15f ? "Wind: calm" : $"Wind: {MathF.Abs(wind):0.0} m/s {(wind >= 0 ? "→" : "←")}";
        _fill.Color = new SKColor(16, 24, 40, 200);
        canvas.DrawRoundRect(12, 10, 360, 56, 12, 12, _fill);
        _fill.Color = new SKColor(232, 241, 248);
        canvas.DrawText(label, 24, 48, SKTextAlign.Left, _windFont, _fill);
        float fx = 320f;
        float fy = 38f;
        _stroke.Color = new SKColor(126, 200, 227);
        _stroke.StrokeWidth = 4f;
        float sign = wind >= 0f ? 1f : -1f;
        // Arrow length is 14 px plus 4 px per m/s, capped at 50 px; for wind −3 it is 26, so the
        // shaft runs from x 327.8 to 301.8 with barbs meeting at 309.6, 8 px above and below.
        float len = 14f + Math.Clamp(MathF.Abs(wind) * 4f, 0f, 36f);
        canvas.DrawLine(fx - sign * len * 0.3f, fy, fx + sign * len * 0.7f, fy, _stroke);
        canvas.DrawLine(fx + sign * len * 0.7f, fy, fx + sign * len * 0.4f, fy - 8f, _stroke);
        canvas.DrawLine(fx + sign * len * 0.7f, fy, fx + sign * len * 0.4f, fy + 8f, _stroke);
    }

    public void Dispose()
    {
        // Repeat calls do nothing; the flag also makes Draw return early from now on.
        if (_disposed) return;
        _disposed = true;
        _fill?.Dispose();
        _stroke?.Dispose();
        _font?.Dispose();
        _windFont?.Dispose();
        _sprite?.Dispose();
    }
}
