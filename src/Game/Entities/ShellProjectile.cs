/*
 * Holds one shell's mutable flight state and trail. Each instance gets a unique Id from a static
 * counter that is incremented atomically.
 */
using System.Collections.Generic;
using System.Numerics;

namespace Mortar.Game.Entities;

public sealed class ShellProjectile
{
    private static int _nextId;
    public int Id { get; } = System.Threading.Interlocked.Increment(ref _nextId);
    public Vector2 Position;
    public Vector2 Velocity;
    public ShellState State;
    public readonly List<TrailSmoke> Trail = new(256);
    public float Age;
    public ImpactKind Impact;
    public bool IncomingSignaled;

    /// <summary>
    /// Reset returns the shell to Idle for reuse but keeps its Id.
    /// </summary>
    public void Reset()
    {
        State = ShellState.Idle;
        Trail.Clear();
        Age = 0f;
        Impact = ImpactKind.None;
        IncomingSignaled = false;
        Position = default;
        Velocity = default;
    }
}
