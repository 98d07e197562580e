/*
 * These tests check the game rules directly, with no page, using the Sessions helpers to put a
 * chosen scenario into a GameSession and fly its shells to the end. Outcomes are read from Hits,
 * Score, streaks, StatusMessage, LastResult and the ShotResolved event, which passes each result
 * and its shell. Scenario, ShotSimulator, ProjectilePhysics, TerrainGenerator and HeightMap are
 * also called on their own. Reflection reaches the non-public fallback scenario factory.
 */
using System.Numerics;
using System.Reflection;
using Mortar.Game.Entities;
using Mortar.Game.Physics;
using Mortar.Game.State;
using Mortar.Game.Terrain;

namespace Mortar.Tests;

/// <summary>The rules that the jobs rest on: scenarios, scoring, misses, physics and terrain.</summary>
public sealed class RuleTests
{
    [Fact]
    public void ANewSessionHitsAtItsScenarioSolution()
    {
        // A default session already holds a scenario, and firing at its stored solution must hit.
        var session = new GameSession();
        session.FireAndResolve(session.Scenario.SolutionAngleDeg, session.Scenario.SolutionPower);

        Assert.Equal(1, session.Hits);
        Assert.True(session.Score > 0);
        Assert.StartsWith("DIRECT HIT", session.StatusMessage);
    }

    [Fact]
    public void EverySeededScenarioAndTheFallbackCarryASolutionThatHits()
    {
        // The method is found by name through reflection, so renaming CreateGuaranteedFallback
        // makes this test throw rather than fail an assertion.
        var fallback = typeof(Scenario).GetMethod("CreateGuaranteedFallback", BindingFlags.Static | BindingFlags.NonPublic)!;
        // Forty seeded scenarios plus the fallback built with seed 7 are checked.
        var scenarios = Enumerable.Range(1, 40).Select(seed => Scenario.CreateRandom(seed))
            .Append((Scenario)fallback.Invoke(null, [7])!);
        foreach (var scenario in scenarios)
        {
            var session = Sessions.On(scenario);
            session.FireAndResolve(scenario.SolutionAngleDeg, scenario.SolutionPower);
            // On failure the message names the seed and the status text.
            Assert.True(session.Hits == 1, $"seed {scenario.Seed}: {session.StatusMessage}");
        }
    }

    [Fact]
    public void ScoringCountsBonusStreaksAndLateShells()
    {
        var session = Sessions.On(Scenario.CreateRandom(3));
        session.FireAndResolve(session.Scenario.SolutionAngleDeg, session.Scenario.SolutionPower);
        // With seed 3, the first hit scores 178 at streak 1.
        Assert.Equal((1, 1, 178), (session.Hits, session.CurrentStreak, session.Score));
        Assert.StartsWith("DIRECT HIT! +178 pts  (streak 1)", session.StatusMessage);
        // Once the target is destroyed, Fire does nothing.
        session.Fire();
        // Firing at a destroyed target is not counted, so Attempts stays at 1.
        Assert.Equal(1, session.Attempts);

        session.NewScenario();
        session.FireAndResolve(session.Scenario.SolutionAngleDeg, session.Scenario.SolutionPower);
        // The second hit adds 176, making 178 + 176 = 354, and raises both CurrentStreak and
        // BestStreak to 2.
        Assert.Equal((2, 2, 178 + 176), (session.CurrentStreak, session.BestStreak, session.Score));

        session.NewScenario();
        // 25° at power 30 misses here. The current streak drops to 0, while the best streak stays
        // at 2.
        session.FireAndResolve(25f, 30f);
        Assert.Equal((0, 2, FireResult.Miss), (session.CurrentStreak, session.BestStreak, session.LastResult));

        session.IsPaused = true;
        session.Fire();
        // While paused, Fire is not counted, so the three earlier shots remain.
        Assert.Equal(3, session.Attempts);
    }

    [Fact]
    public void AShellLandingAfterTheTargetIsDestroyedIsAMissThatKeepsTheStreak()
    {
        var scenario = Scenario.CreateRandom(3);
        var session = Sessions.On(scenario);
        var results = new List<FireResult>();
        session.ShotResolved += (result, _) => results.Add(result);
        session.AngleDeg = scenario.SolutionAngleDeg;
        session.Power = scenario.SolutionPower;
        // Two shells on one path: the first destroys the target, the second lands after it.
        session.Fire();
        // Both shells are in the air before Resolve steps either one.
        session.Fire();
        session.Resolve();

        Assert.Equal([FireResult.Hit, FireResult.Miss], results);
        // The same seed 3 hit scores 176 here, against 178 in the single-shell test above.
        Assert.Equal((2, 1, 1, 176), (session.Attempts, session.Hits, session.CurrentStreak, session.Score));
        // The late miss changes neither LastResult nor the status, which still report the hit.
        Assert.Equal(FireResult.Hit, session.LastResult);
        Assert.StartsWith("DIRECT HIT! +176 pts", session.StatusMessage);
    }

    [Fact]
    public void MissMessagesTellHowFarOff()
    {
        var session = Sessions.Flat(targetX: 400f);
        float landedX = 0f;
        session.ShotResolved += (_, shell) => landedX = shell.Position.X;
        // The first shot only measures where this angle and power land.
        session.FireAndResolve(70f, 30f);

        (float offset, string status)[] cases = [(7f, "Close! Only 7.0 m"), (15f, "Miss — 15.0 m"), (30f, "Impact. 30.0 m")];
        foreach (var (offset, status) in cases)
        {
            // Moving the target to landedX + offset makes the same shot land that far from it. 7 m
            // gives "Close!", 15 m gives "Miss —" and 30 m gives "Impact.", and LastMissDistance
            // must match to within 0.05.
            session.Target.Position = new Vector2(landedX + offset, 10f);
            session.FireAndResolve(70f, 30f);
            Assert.StartsWith(status, session.StatusMessage);
            Assert.Equal(offset, session.LastMissDistance, 0.05f);
        }
    }

    [Fact]
    public void AShellPastTheEdgeIsLostOverTheHorizon()
    {
        var session = Sessions.Flat(targetX: 400f);
        // Full power at a low angle on flat ground carries the shell past the map edge.
        session.FireAndResolve(25f, 100f);

        Assert.Equal("Shell lost over the horizon.", session.StatusMessage);
        Assert.Equal((0, FireResult.Miss), (session.Hits, session.LastResult));
    }

    [Fact]
    public void ShotSimulatorWithoutASolutionGivesFalseAndTheDefaults()
    {
        var flat = new HeightMap(420f, [10f, 10f]);
        // Drag this heavy stops every shell long before the far target.
        bool found = ShotSimulator.TryFindSolution(flat, new Vector2(20f, 10f), new Vector2(400f, 10f), 0f, 2f, out var angle, out var power);

        Assert.False(found);
        // When no solution is found, the out values still come back as 45° and 55.
        Assert.Equal((45f, 55f), (angle, power));
    }

    [Fact]
    public void PhysicsIgnoresEmptyStepsAndFollowsTheVacuumArcWithoutDragOrWind()
    {
        var position = new Vector2(1f, 2f);
        var velocity = new Vector2(3f, 4f);
        // A zero or negative step must leave both position and velocity unchanged.
        ProjectilePhysics.Integrate(ref position, ref velocity, 0f, 5f, 0.1f);
        ProjectilePhysics.Integrate(ref position, ref velocity, -1f, 5f, 0.1f);
        Assert.Equal((new Vector2(1f, 2f), new Vector2(3f, 4f)), (position, velocity));

        // minY is far below the start, so the ground never cuts the predicted arc short. The
        // vacuum arc's 100 samples over 4 s are 0.04 s apart, which equals the predicted dt, so
        // samples with the same index line up.
        var predicted = ProjectilePhysics.SamplePredictedArc(Vector2.Zero, 50f, 40f, 0f, 0f, maxTime: 4f, minY: -1000f, dt: 0.04f);
        var vacuum = ProjectilePhysics.SampleVacuumArc(Vector2.Zero, 50f, 40f, duration: 4f, samples: 100);
        Assert.True(predicted.Count >= vacuum.Count);
        for (int i = 0; i < vacuum.Count; i++)
            Assert.True(Vector2.Distance(vacuum[i], predicted[i]) < 0.3f, $"sample {i}: {vacuum[i]} vs {predicted[i]}");
    }

    [Fact]
    public void TerrainFollowsItsSeedAndKeepsTheMountainBetweenTheBases()
    {
        // Two generators given Random(11) must produce identical samples. bigMountain 0.55 must
        // give a lower peak than 1.
        var terrain = TerrainGenerator.Generate(new Random(11), 420f, 220f, bigMountain: 1f);
        var again = TerrainGenerator.Generate(new Random(11), 420f, 220f, bigMountain: 1f);
        var lower = TerrainGenerator.Generate(new Random(11), 420f, 220f, bigMountain: 0.55f);

        Assert.Equal(Enumerable.Range(0, terrain.SampleCount).Select(i => terrain[i]), Enumerable.Range(0, again.SampleCount).Select(i => again[i]));
        // The peak lies well inside the 420 m width and rises more than 50 m above the ground at x
        // 25 and x 380. Every sample stays strictly inside the 220 m height.
        Assert.InRange(terrain.PeakX(), 32f, 365f);
        Assert.True(terrain.MaxHeight() > terrain.Sample(25f) + 50f && terrain.MaxHeight() > terrain.Sample(380f) + 50f);
        Assert.True(lower.MaxHeight() < terrain.MaxHeight());
        Assert.All(Enumerable.Range(0, terrain.SampleCount), i => Assert.InRange(terrain[i], 0.01f, 219.99f));
    }

    [Fact]
    public void AShellMeetsTheGroundWhereTheHeightMapSaysBetweenSamples()
    {
        // Three samples: flat to x 210, then a straight slope up to 50 m at x 420.
        var slope = new HeightMap(420f, [10f, 10f, 50f]);
        // Sample clamps outside the map (-5 gives 10, 500 gives 50) and interpolates linearly
        // between samples: 315 is halfway from 210 to 420, so it gives 30.
        Assert.Equal((10f, 30f, 50f), (slope.Sample(-5f), slope.Sample(315f), slope.Sample(500f)));

        // The target at x 60 is far short of where a 45° shot at power 30 comes down.
        var session = Sessions.On(new Scenario { Terrain = slope, MortarBase = new Vector2(20f, 10f), TargetBase = new Vector2(60f, 10f) });
        Vector2 impact = default;
        session.ShotResolved += (_, shell) => impact = shell.Position;
        session.FireAndResolve(45f, 30f);

        // The impact x lies on the slope, not on the flat stretch.
        Assert.InRange(impact.X, 215f, 415f);
        // The shell stops 0.275 m above the interpolated ground line, to within 0.001.
        Assert.Equal(slope.Sample(impact.X) + 0.275f, impact.Y, 0.001f);
    }
}
