using System.Numerics;
using System.Reflection;
using Mortar.Game.State;
using Mortar.Game.Terrain;

namespace Mortar.Tests;

/// <summary>Puts a chosen scenario into a GameSession and flies its shells to the end.</summary>
static class Sessions
{
    /// <summary>A session laid out on <paramref name="scenario"/>, as NewScenario lays out a random one.</summary>
    public static GameSession On(Scenario scenario)
    {
        var session = new GameSession();
        typeof(GameSession).GetProperty(nameof(GameSession.Scenario))!.SetValue(session, scenario);
        typeof(GameSession).GetMethod("ApplyScenarioLayout", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(session, null);
        return session;
    }

    /// <summary>Flat ground 10 m high, no wind and no drag, mortar at x 20 and target at <paramref name="targetX"/>.</summary>
    public static GameSession Flat(float targetX) => On(new Scenario
    {
        Terrain = new HeightMap(420f, [10f, 10f]),
        MortarBase = new Vector2(20f, 10f),
        TargetBase = new Vector2(targetX, 10f),
    });

    /// <summary>Fires at <paramref name="angle"/> and <paramref name="power"/> and steps 20 ms ticks until no shell flies.</summary>
    public static void FireAndResolve(this GameSession session, float angle, float power)
    {
        session.AngleDeg = angle;
        session.Power = power;
        session.Fire();
        session.Resolve();
    }

    public static void Resolve(this GameSession session)
    {
        for (int i = 0; i < 5000 && session.Shells.Count > 0; i++)
            session.Update(0.02f);
    }
}
