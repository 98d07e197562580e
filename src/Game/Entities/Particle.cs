using System.Numerics;
using SkiaSharp;

namespace Mortar.Game.Entities;

/// <summary>Heavy muzzle / impact / dirt particles — world units.</summary>
public sealed class Particle
{
    public Vector2 Position;
    public Vector2 Velocity;
    public float Life;
    public float MaxLife;
    public float Size;
    public SKColor Color;
    /// <summary>
    /// A particle is live only while Life stays above zero; MaxLife and the rest are kept as set.
    /// </summary>
    public bool Active => Life > 0f;
}
