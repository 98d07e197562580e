using System;
using System.Numerics;

namespace Mortar.Game.Entities;

/// <summary>Launcher dimensions: authored unscaled, drawn at <see cref="DrawScale"/>.</summary>
public static class MortarDims
{
    public const float UnscaledTubeLength = 13.75f;
    public const float UnscaledBreechHeight = 1.85f;
    public const float DrawScale = 1.5f;
    /// <summary>
    /// For example 13.75 times 1.5 gives a tube of 20.625 units.
    /// </summary>
    public const float TubeLength = UnscaledTubeLength * DrawScale;
    public const float BreechHeight = UnscaledBreechHeight * DrawScale;
}

/// <summary>Mortar: fixed base, adjustable tube elevation, pivot at breech height.</summary>
public sealed class MortarUnit
{
    public const float TubeLength = MortarDims.TubeLength;
    public const float BreechHeight = MortarDims.BreechHeight;
    public Vector2 Base;
    /// <summary>Height of the tube pivot above the base.</summary>
    public float MuzzleWorldY => Base.Y + BreechHeight;
    /// <summary>
    /// The muzzle tip is the tube length from the pivot along the current angle; the shot simulator
    /// computes the same spawn point.
    /// </summary>
    public Vector2 MuzzlePosition
    {
        get
        {
            var rad = TubeAngleDeg * MathF.PI / 180f;
            return new Vector2(
                Base.X + MathF.Cos(rad) * TubeLength,
                MuzzleWorldY + MathF.Sin(rad) * TubeLength);
        }
    }
    public float TubeAngleDeg = 45f;
}
