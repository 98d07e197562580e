/*
 * Pairs a color with a list of trail smoke points.
 */
using System.Collections.Generic;
using SkiaSharp;

namespace Mortar.Game.Entities;

public sealed class ShotTrail
{
    public SKColor Color;
    public List<TrailSmoke> Points { get; } = new();
}
