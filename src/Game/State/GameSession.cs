using System.Numerics;
using Mortar.Game.Entities;
using Mortar.Game.Physics;
using Mortar.Game.Terrain;
using Mortar.Game.Util;
using SkiaSharp;

namespace Mortar.Game.State;

/// <summary>Core simulation + round/scoring state.</summary>
public sealed class GameSession
{
    /// <summary>
    /// Upper bound on shells simultaneously in flight; CanFire refuses a new shot once this many
    /// are airborne, and it also sizes the shell list up front.
    /// </summary>
    public const int MaxLiveShells = 24;

    private readonly List<Particle> _particles = new(128);
    private readonly List<ShotTrail> _trails = new(16);
    private readonly List<ShellProjectile> _shells = new(MaxLiveShells);
    /// <summary>
    /// Guards shells, trails, particles and round state; the UI thread reads snapshots while Update
    /// mutates them on the tick.
    /// </summary>
    private readonly object _lock = new();
    private readonly Random _rng = new();
    // Scratch buffers reused every tick to avoid GC churn at 60 Hz.
    private readonly List<(FireResult res, ShellProjectile shell)> _resolvedBuf = new(8);
    /// <summary>
    /// Shells that crossed the ridge during this tick, collected under the lock and announced after
    /// it is released.
    /// </summary>
    private readonly List<ShellProjectile> _incomingBuf = new(8);
    /// <summary>
    /// Kept inside 30–100 by the Power setter; 55 is the starting value before any clamp runs.
    /// </summary>
    private float _power = 55f;
    private float _flightSpeed = 1f;

    // --- Public state ---
    public Scenario Scenario { get; private set; } = null!;
    public MortarUnit Mortar { get; } = new();
    public Target Target { get; } = new();

    // Shot setup
    public bool RandomTarget { get; set; } = true;
    /// <summary>
    /// The clamp lives on the session, so the tube angle is always 25–75° when set through here.
    /// </summary>
    public float AngleDeg { get => Mortar.TubeAngleDeg; set => Mortar.TubeAngleDeg = Math.Clamp(value, ShotSimulator.MinAngle, ShotSimulator.MaxAngle); }
    public float Power { get => _power; set => _power = Math.Clamp(value, ShotSimulator.MinPower, ShotSimulator.MaxPower); }
    public float MuzzleSpeed => ShotSimulator.MuzzleSpeedFromPower(Power);
    public bool ShowTrajectory { get; set; }

    /// <summary>Global flight speed multiplier, snapped by <see cref="FlightSpeed.Snap"/>.</summary>
    public float FlightSpeedMultiplier
    {
        get => _flightSpeed;
        // Stored already snapped, so readers never see an off-grid multiplier.
        set => _flightSpeed = FlightSpeed.Snap(value);
    }

    public TargetKind SelectedTarget { get; set; } = TargetKind.Building;
    /// <summary>
    /// Fixed per round by RefreshRoundTarget; SelectedTarget is only the preference when random
    /// picking is off.
    /// </summary>
    public TargetKind RoundTarget { get; private set; } = TargetKind.Building;

    // --- Round state ---
    public bool IsPaused { get; set; }
    public int Attempts { get; private set; }
    public int Hits { get; private set; }
    public int CurrentStreak { get; private set; }
    public int BestStreak { get; private set; }
    public int Score { get; private set; }
    /// <summary>
    /// -1 means no miss recorded yet; a hit sets it to 0.
    /// </summary>
    public float LastMissDistance { get; private set; } = -1f;
    public FireResult LastResult { get; private set; }
    public string StatusMessage { get; internal set; } = "Adjust angle & power, then Fire!";
    public float ScreenShake { get; private set; }

    /// <summary>
    /// Read inside Fire under the lock; the live-shell count ignores exploded shells still waiting
    /// to be removed.
    /// </summary>
    public bool CanFire => !IsPaused && !Target.Destroyed && LiveShellCount < MaxLiveShells;

    private int LiveShellCount
    {
        get
        {
            int count = 0;
            foreach (var shell in _shells)
            {
                // Exploded shells may sit in the list until the end of the tick's removal pass, so
                // they are excluded from the count.
                if (shell.State == ShellState.InFlight)
                    count++;
            }
            return count;
        }
    }

    /// <summary>True while any in-flight shell has crossed the ridge and is descending.</summary>
    public bool HasIncomingShells
    {
        get
        {
            lock (_lock)
            {
                foreach (var shell in _shells)
                {
                    if (shell.State == ShellState.InFlight && shell.IncomingSignaled)
                        return true;
                }
                return false;
            }
        }
    }

    /// <summary>Snapshot of the live particles.</summary>
    public IReadOnlyList<Particle> Particles
    {
        // Copy under the lock so callers can enumerate while Update keeps mutating the list.
        get { lock (_lock) return _particles.ToList(); }
    }

    /// <summary>Snapshot of the archived shot trails.</summary>
    public IReadOnlyList<ShotTrail> Trails
    {
        get { lock (_lock) return _trails.ToList(); }
    }

    /// <summary>Copies shells, trails and particles into caller-owned lists under one lock.</summary>
    public void CopyDrawState(List<ShellProjectile> shells, List<ShotTrail> trails, List<Particle> particles)
    {
        // One lock for all three lists keeps shells, trails and particles from the same tick
        // consistent for a frame.
        lock (_lock)
        {
            shells.Clear();
            shells.AddRange(_shells);
            trails.Clear();
            trails.AddRange(_trails);
            particles.Clear();
            particles.AddRange(_particles);
        }
    }

    // --- Events (subscribe from MainPage) ---
    public event Action? ScenarioChanged;
    /// <summary>Fired exactly once per shell resolution (hit or miss), after
    /// the session lock is released. The shell is already <c>Exploded</c>
    /// when this fires.</summary>
    public event Action<FireResult, ShellProjectile>? ShotResolved;
    public event Action? Fired;
    /// <summary>A shell just crossed the ridge line and started descending.
    /// Subscribe to play an "incoming shell whistle" cue on the player's side
    /// of the terrain before the impact arrives.</summary>
    public event Action<ShellProjectile>? IncomingStarted;

    public GameSession()
    {
        NewScenario();
    }

    /// <summary>New random scenario: terrain, bases, wind, solved target. No free target roll.</summary>
    public void NewScenario()
    {
        lock (_lock)
        {
            // The layout, list clears and stats reset happen under one lock so a tick never sees a
            // new scenario with old shells.
            Scenario = Scenario.CreateRandom();
            ApplyScenarioLayout();
            _shells.Clear();
            _particles.Clear();
            _trails.Clear();
            LastResult = FireResult.None;
            LastMissDistance = -1f;
            StatusMessage = "New scenario — range the target over the mountain!";
            ScreenShake = 0;
            RefreshRoundTarget();
        }
        // Raised outside the lock so subscribers can call back into the session without holding
        // it.
        ScenarioChanged?.Invoke();
    }

    /// <summary>Pick next graphic for this round. When <see cref="RandomTarget"/>
    /// is on, cycles a fresh random pick per round; otherwise uses <see cref="SelectedTarget"/>.</summary>
    public void RefreshRoundTarget()
    {
        // With random on this rolls again on every call, so it should be called once per round.
        RoundTarget = TargetKindInfo.ResolveForRound(RandomTarget, SelectedTarget);
    }

    private void ApplyScenarioLayout()
    {
        Mortar.Base = Scenario.MortarBase;
        Target.Position = Scenario.TargetBase;
        // Every round starts with an intact target regardless of how the previous one ended.
        Target.Destroyed = false;
        // Mid-range default angle back on the 25–75° clamp.
        if (AngleDeg < 10f)
            AngleDeg = 48f;
    }

    /// <summary>Launch a shell; result resolves over multiple ticks.</summary>
    public void Fire()
    {
        lock (_lock)
        {
            // Rechecked under the lock, since the check and the Add must be atomic against the
            // tick.
            if (!CanFire) return;
            Attempts++;
            StatusMessage = "Shell away…";

            var shell = new ShellProjectile
            {
                State = ShellState.InFlight,
                Position = Mortar.MuzzlePosition
            };
            // Degrees to radians; at 45° and muzzle speed 40 this gives a velocity of about (28.3,
            // 28.3), with +Y upward.
            float rad = AngleDeg * MathF.PI / 180f;
            float v = MuzzleSpeed;
            shell.Velocity = new Vector2(MathF.Cos(rad) * v, MathF.Sin(rad) * v);
            shell.Trail.Add(new TrailSmoke { Position = shell.Position });
            _shells.Add(shell);
        }
        // Raised after the lock is released, for the same reason as the other events.
        Fired?.Invoke();
    }

    /// <summary>Snapshot of the live shells.</summary>
    public IReadOnlyList<ShellProjectile> Shells
    {
        get { lock (_lock) return _shells.ToList(); }
    }

    /// <summary>Per-frame physics/animation step. <paramref name="dt"/> is the
    /// real tick. Flight speed is applied by scaling trail aging and the
    /// integrated time of in-flight shells, split into bounded substeps —
    /// so at 0.5× the world is slow-mo and at 2.0× runs twice the dt.</summary>
    public void Update(float dt)
    {
        // A zero or negative tick would age nothing and could drive the substep loop wrongly, so
        // it is ignored.
        if (dt <= 0f) return;
        _resolvedBuf.Clear();
        _incomingBuf.Clear();

        lock (_lock)
        {
            // Shake decays at 4.5 per second in real time; a full 1.0 shake fades in about 0.22 s.
            ScreenShake = Math.Max(0f, ScreenShake - dt * 4.5f);

            // Archived trails age in real time so fading is independent of speed.
            for (int t = _trails.Count - 1; t >= 0; t--)
            {
                AgeSmoke(_trails[t].Points, dt);
                if (_trails[t].Points.Count < 2)
                    _trails.RemoveAt(t);
            }

            // Debris runs on real dt and keeps animating while paused; only shell flight is
            // frozen.
            UpdateParticles(dt);

            // Returning inside the lock still releases it; the buffers are empty, so the event
            // loops below do nothing.
            if (IsPaused) return;

            // Example: a 16 ms tick at 2× gives 32 ms of sim time, integrated as a 20 ms substep
            // followed by a 12 ms one.
            float scaledDt = dt * FlightSpeedMultiplier;

            for (int s = 0; s < _shells.Count; s++)
            {
                var shell = _shells[s];
                // Smoke on live and exploded shells ages in scaled time so it stays in step with
                // flight speed.
                AgeSmoke(shell.Trail, scaledDt);

                if (shell.State != ShellState.InFlight) continue;

                // Substeps give the integrator a bounded inner dt (≤20 ms)
                // regardless of outer dt, so speed >1× stays numerically
                // stable. remaining is in seconds of *scaled* sim time; we
                // bail out of the loop as soon as the shell resolves so we
                // don't integrate past where it died.
                float remaining = scaledDt;
                while (remaining > 1e-5f && shell.State == ShellState.InFlight)
                {
                    float sub = MathF.Min(0.02f, remaining);
                    // StepShell may mark the shell Exploded, which ends the while condition on the
                    // next check.
                    var res = StepShell(shell, sub, out bool becameIncoming);
                    remaining -= sub;
                    if (becameIncoming) _incomingBuf.Add(shell);
                    if (res != FireResult.None)
                    {
                        _resolvedBuf.Add((res, shell));
                        break;
                    }
                }
            }

            // Resolved shells are dropped only after the loop, so indices stay valid during
            // iteration.
            _shells.RemoveAll(s => s.State != ShellState.InFlight);
        }

        // Raise incoming + resolved events after leaving the lock so
        // subscribers don't run while holding the session lock.
        foreach (var shell in _incomingBuf) IncomingStarted?.Invoke(shell);
        // Each shell resolves at most once, because its state leaves InFlight and it is then
        // removed.
        foreach (var (res, shell) in _resolvedBuf) ShotResolved?.Invoke(res, shell);
    }

    /// <returns><see cref="FireResult.None"/> if still airborne.</returns>
    private FireResult StepShell(ShellProjectile shell, float dt, out bool becameIncoming)
    {
        becameIncoming = false;
        shell.Age += dt;
        var pos = shell.Position;
        var vel = shell.Velocity;
        // Gravity is passed as a positive magnitude with +Y up, so it acts downward on the shell.
        ProjectilePhysics.Integrate(ref pos, ref vel, dt, Scenario.WindAccelX, Scenario.DragCoefficient, WorldUnits.Gravity);
        shell.Position = pos;
        shell.Velocity = vel;

        // A new smoke puff is added only after about 0.85 m of travel, so point density is
        // independent of substep size.
        if (shell.Trail.Count == 0 ||
            Vector2.DistanceSquared(shell.Trail[^1].Position, pos) > 0.85f * 0.85f)
            shell.Trail.Add(new TrailSmoke { Position = pos });

        FireResult result;
        // Out-of-bounds test: 30 m left of the world, 50 m past its right edge, or above 260 m
        // counts as lost.
        if (pos.X < -30f || pos.X > Scenario.Terrain.WorldWidth + 50f || pos.Y > 260f)
        {
            result = ResolveImpact(shell, pos, hit: false, "Shell lost over the horizon.");
        }
        else if (!Target.Destroyed && Target.Contains(pos))
        {
            // A direct hit on the target box is checked before the ground, so a shell that clips
            // the target never reads as a ground impact.
            result = ResolveImpact(shell, pos, hit: true, null);
        }
        else
        {
            float terrainY = Scenario.Terrain.Sample(pos.X);
            // ~0.55 m fall per coarse step — tight termination, no crater pop.
            if (pos.Y > terrainY + WorldUnits.ShellRadius)
            {
                result = FireResult.None;
            }
            else
            {
                // Snap to half the tolerance above the surface so the explosion and archived trail
                // sit on the ground.
                pos.Y = terrainY + WorldUnits.ShellRadius * 0.5f;
                shell.Position = pos;

                // Ground splash counts as a hit within 0.65 of the target width horizontally and
                // 0.55 of its height vertically; at width 10 that is ±6.5 m.
                if (!Target.Destroyed &&
                    MathF.Abs(pos.X - Target.Position.X) <= Target.Width * 0.65f &&
                    pos.Y <= Target.Position.Y + Target.Height * 0.55f)
                {
                    result = ResolveImpact(shell, pos, hit: true, null);
                }
                else
                {
                    float dist = MathF.Abs(pos.X - Target.Position.X);
                    // Thresholds: under 8 m reads as close, 8–20 m as short/long, beyond that as a
                    // plain impact.
                    string? msg = dist < 8f
                        ? $"Close! Only {dist:0.0} m from the target."
                        : dist < 20f
                            ? $"Miss — {dist:0.0} m short/long of target."
                            : $"Impact. {dist:0.0} m from target. Adjust and fire again.";
                    result = ResolveImpact(shell, pos, hit: false, msg);
                }
            }
        }

        // Flag the shell as "incoming" once it crosses over the ridge into
        // the descending side — gives the player's terrain a half-second-ish
        // warning before the impact lands so the whistle gets heard properly.
        if (result == FireResult.None && !shell.IncomingSignaled && IsOverRidgeDescending(pos, vel))
        {
            shell.IncomingSignaled = true;
            becameIncoming = true;
        }
        return result;
    }

    private bool IsOverRidgeDescending(Vector2 pos, Vector2 vel)
    {
        float peakX = Scenario.Terrain.PeakX();
        float terrainY = Scenario.Terrain.Sample(pos.X);
        // Past 92% of the peak X, rising no faster than 0.25 m/s, and more than 8 m above the
        // local ground.
        return pos.X >= peakX * 0.92f && vel.Y <= 0.25f && pos.Y > terrainY + 8f;
    }

    private FireResult ResolveImpact(ShellProjectile shell, Vector2 pos, bool hit, string? missMessage)
    {
        // A second shell landing after the target is already destroyed is scored as a miss and can
        // never double-count.
        if (hit && Target.Destroyed)
            hit = false;

        shell.State = ShellState.Exploded;
        shell.Impact = hit ? ImpactKind.Target : ImpactKind.Ground;
        ArchiveTrail(shell, pos);

        if (hit)
        {
            Target.Destroyed = true;
            Hits++;
            CurrentStreak++;
            BestStreak = Math.Max(BestStreak, CurrentStreak);
            // The bonus shrinks with attempts and resets every 20. Attempts 1 scores 100+78=178;
            // 20 wraps to 0 and scores 180.
            int pts = 100 + Math.Max(0, 40 - (Attempts % 20)) * 2;
            Score += pts;
            LastResult = FireResult.Hit;
            LastMissDistance = 0f;
            StatusMessage = $"DIRECT HIT! +{pts} pts  (streak {CurrentStreak}) — press New for the next bunker.";
            ScreenShake = 1f;
            SpawnExplosion(pos, true);
            return FireResult.Hit;
        }

        // Once the target is gone, late shells leave streak, miss distance and status untouched
        // and add only a small shake.
        if (!Target.Destroyed)
        {
            CurrentStreak = 0;
            LastResult = FireResult.Miss;
            LastMissDistance = MathF.Abs(pos.X - Target.Position.X);
            if (missMessage != null) StatusMessage = missMessage;
            ScreenShake = 0.35f;
        }
        else
            ScreenShake = MathF.Max(ScreenShake, 0.2f);
        SpawnExplosion(pos, false);
        return FireResult.Miss;
    }

    private static void AgeSmoke(List<TrailSmoke> points, float dt)
    {
        for (int i = 0; i < points.Count; i++)
        {
            var p = points[i];
            p.Age += dt;
            points[i] = p;
        }
        for (int i = points.Count - 1; i >= 0; i--)
        {
            // Smoke disappears 3 s after it was spawned; a trail with fewer than two points is
            // then discarded by Update.
            if (points[i].Age >= TrailSmoke.Lifetime)
                points.RemoveAt(i);
        }
    }

    private void ArchiveTrail(ShellProjectile shell, Vector2 impact)
    {
        // Adds the exact impact point unless the last puff is already within 0.2 m, so the trace
        // ends where the shell landed.
        if (shell.Trail.Count == 0 ||
            Vector2.DistanceSquared(shell.Trail[^1].Position, impact) > 0.2f * 0.2f)
            shell.Trail.Add(new TrailSmoke { Position = impact });

        bool snow = Scenario.Theme == TerrainTheme.Snow;
        // Keep the archive trace when the shell state is removed so hit/miss
        // still has a visible ground track for a few seconds.
        var trace = new ShotTrail { Color = snow ? new SKColor(196, 58, 0) : new SKColor(255, 208, 96) };
        trace.Points.AddRange(shell.Trail);
        _trails.Add(trace);
        while (_trails.Count > 16) _trails.RemoveAt(0);
    }

    private void SpawnExplosion(Vector2 pos, bool hit)
    {
        int count = hit ? 48 : 28;
        for (int i = 0; i < count; i++)
        {
            // Burst shape: radial spray biased upward; hits throw faster,
            // bigger and longer-lived debris.
            float angle = _rng.NextSingle() * MathF.PI * 2f;
            float speed = hit ? _rng.NextSingle(8f, 32f) : _rng.NextSingle(4f, 18f);
            float life = hit ? _rng.NextSingle(0.4f, 1.1f) : _rng.NextSingle(0.25f, 0.75f);
            var color = hit
                ? _rng.Next(3) switch
                {
                    0 => new SKColor(255, 224, 96),
                    1 => new SKColor(255, 128, 48),
                    _ => new SKColor(255, 64, 32)
                }
                : _rng.Next(3) switch
                {
                    0 => new SKColor(192, 160, 112),
                    1 => new SKColor(144, 128, 96),
                    _ => new SKColor(96, 85, 69)
                };

            _particles.Add(new Particle
            {
                Position = pos,
                Velocity = new Vector2(MathF.Cos(angle) * speed, MathF.Sin(angle) * speed + (hit ? 6f : 2f)),
                Life = life,
                MaxLife = life,
                Size = hit ? _rng.NextSingle(1.2f, 3.5f) : _rng.NextSingle(0.8f, 2.4f),
                Color = color
            });
        }
    }

    private void UpdateParticles(float dt)
    {
        for (int i = _particles.Count - 1; i >= 0; i--)
        {
            var p = _particles[i];
            p.Life -= dt;
            if (p.Life <= 0) { _particles.RemoveAt(i); continue; }
            // Debris falls at 0.55 g.
            p.Velocity.Y -= WorldUnits.Gravity * 0.55f * dt; // particles feel lighter
            // The damping is applied per tick rather than per second, so its strength depends on
            // the frame rate.
            p.Velocity *= 0.985f;
            p.Position += p.Velocity * dt;
        }
    }

    /// <summary>Predicted arc for the UI; empty unless <see cref="ShowTrajectory"/> is on.</summary>
    public List<Vector2> GetPredictedArc()
    {
        if (!ShowTrajectory)
            return new List<Vector2>();
        var muzzle = Mortar.MuzzlePosition;
        // Arc sampling stops 5 m below the lower of the two bases.
        float groundY = MathF.Min(Scenario.MortarBase.Y, Scenario.TargetBase.Y) - 5f;
        return ProjectilePhysics.SamplePredictedArc(
            muzzle, AngleDeg, MuzzleSpeed, Scenario.WindAccelX, Scenario.DragCoefficient,
            maxTime: 18f, minY: groundY, dt: 0.04f);
    }

    public void ResetStats()
    {
        // Resets counters only; the current round, target and status message stay as they are.
        Attempts = 0;
        Hits = 0;
        CurrentStreak = 0;
        BestStreak = 0;
        Score = 0;
    }
}

/// <summary>Randomized terrain, base positions, wind and a proven firing solution.</summary>
public sealed class Scenario
{
    public HeightMap Terrain { get; init; } = null!;
    public Vector2 MortarBase { get; init; }
    public Vector2 TargetBase { get; init; }
    public float WindAccelX { get; init; }
    public float DragCoefficient { get; init; }
    public TerrainTheme Theme { get; init; }
    public int Seed { get; init; }
    public float SolutionAngleDeg { get; init; }
    public float SolutionPower { get; init; }

    /// <summary>Wind value for the HUD readout.</summary>
    public float WindDisplayMs => WindAccelX * 4.2f;

    /// <summary>Random scenario with a ballistic solution proven before returning.</summary>
    public static Scenario CreateRandom(int? seed = null)
    {
        // Without a seed, the tick count seeds the RNG; the seed is stored so a layout can be
        // recreated.
        int actual = seed ?? Environment.TickCount;
        var rng = new Random(actual);

        // A scenario without a solvable ballistic line is useless, so generate
        // candidates until one proves solvable.
        for (int attempt = 0; attempt < 80; attempt++)
        {
            const float worldWidth = WorldUnits.DefaultWidth;
            // Later attempts flatten the mountain to 0.82 so a shot over it becomes easier to
            // find.
            var terrain = TerrainGenerator.Generate(rng, worldWidth, WorldUnits.DefaultHeight,
                bigMountain: attempt < 40 ? 1f : 0.82f);

            float mortarX = rng.NextSingle(18f, 32f);
            float targetX = rng.NextSingle(worldWidth - 55f, worldWidth - 22f);
            float mortarY = terrain.Sample(mortarX);
            float targetY = terrain.Sample(targetX);

            // Wind range narrows over attempts: up to 1.35, then 0.9 after 30 attempts, then 0.45
            // after 55.
            float spread = attempt < 30 ? 1.35f : (attempt < 55 ? 0.9f : 0.45f);
            float wind = rng.NextSingle(0.05f, spread) * (rng.NextSingle() < 0.5f ? -1f : 1f);
            float drag = attempt < 40 ? rng.NextSingle(0.008f, 0.022f) : rng.NextSingle(0.004f, 0.012f);

            var theme = (TerrainTheme)rng.Next(0, 3);
            var mortarBase = new Vector2(mortarX, mortarY);
            var targetBase = new Vector2(targetX, targetY);

            if (ShotSimulator.TryFindSolution(terrain, mortarBase, targetBase, wind, drag,
                    out var angle, out var power))
            {
                return new Scenario
                {
                    Terrain = terrain,
                    MortarBase = mortarBase,
                    TargetBase = targetBase,
                    WindAccelX = wind,
                    DragCoefficient = drag,
                    Theme = theme,
                    Seed = actual,
                    SolutionAngleDeg = angle,
                    SolutionPower = power
                };
            }
        }

        // No candidate proved solvable: fall back to a gentler fixed layout.
        return CreateGuaranteedFallback(actual);
    }

    private static Scenario CreateGuaranteedFallback(int seed)
    {
        // XOR gives the fallback its own random stream, distinct from the 80 attempts made with
        // the same seed.
        var rng = new Random(seed ^ 0x5F3759DF);
        const float worldWidth = WorldUnits.DefaultWidth;
        var terrain = TerrainGenerator.Generate(rng, worldWidth, WorldUnits.DefaultHeight, bigMountain: 0.55f);
        float mortarX = 24f;
        float targetX = worldWidth - 36f;
        var mortarBase = new Vector2(mortarX, terrain.Sample(mortarX));
        var targetBase = new Vector2(targetX, terrain.Sample(targetX));
        const float wind = 0.25f;
        const float drag = 0.01f;
        if (!ShotSimulator.TryFindSolution(terrain, mortarBase, targetBase, wind, drag,
                out var angle, out var power))
        {
            // No solution found: use a sane mid-range arc.
            angle = 52f;
            power = 72f;
        }

        return new Scenario
        {
            Terrain = terrain,
            MortarBase = mortarBase,
            TargetBase = targetBase,
            WindAccelX = wind,
            DragCoefficient = drag,
            Theme = TerrainTheme.Grass,
            Seed = seed,
            SolutionAngleDeg = angle,
            SolutionPower = power
        };
    }
}
