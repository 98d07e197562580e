/*
 * A box whose Position is its bottom center. Contains accepts points within half the width on
 * either side and from Position.Y up to Position.Y + Height, edges included.
 */
using System.Numerics;

namespace Mortar.Game.Entities;

public sealed class Target
{
    public Vector2 Position;
    public float Width = 9.5f;
    public float Height = 6.5f;
    public bool Destroyed;
    public bool Contains(Vector2 p) => p.X >= Position.X - Width * 0.5f && p.X <= Position.X + Width * 0.5f &&
                                         p.Y >= Position.Y && p.Y <= Position.Y + Height;
}
