/*
 * One trail point with its age. Lifetime is a shared constant of 3.0.
 */
using System.Numerics;

namespace Mortar.Game.Entities;

public struct TrailSmoke
{
    public Vector2 Position;
    public float Age;
    public const float Lifetime = 3.0f;
}
