using System.Numerics;
using Mortar.Game.Entities;
using Mortar.Game.Terrain;

namespace Mortar.Game.Physics;

/// <summary>Offline assist used only at scenario setup to guarantee a fair, hittable shot.
/// Matches the real <see cref="ProjectilePhysics.Integrate"/> (drag + wind).</summary>
public static class ShotSimulator
{
    public const float MinAngle = 25f;
    public const float MaxAngle = 75f;
    public const float MinPower = 30f;
    public const float MaxPower = 100f;

    /// <summary>Power 0–100 → muzzle speed.</summary>
    public static float MuzzleSpeedFromPower(float power) => 28f + power * 1.15f;

    /// <summary>Coarse search for a reliable hit. Returns false (with default angle/power) when none is found.</summary>
    public static bool TryFindSolution(HeightMap terrain, Vector2 mortarBase, Vector2 targetBase,
        float windAccelX, float dragCoefficient, out float angleDeg, out float power)
    {
        // These defaults are what callers get back when no solution is found.
        angleDeg = 45f;
        power = 55f;
        var muzzleWorldY = mortarBase.Y + MortarUnit.BreechHeight;
        // A fixed 9 by 6.5 box is used, not the placed target's own size.
        var target = new Target { Position = targetBase, Width = 9f, Height = 6.5f };

        // Pass 1 — high power first
        for (float p = MaxPower; p >= MinPower; p -= 5f)
        {
            for (float a = MinAngle; a <= MaxAngle; a += 2.5f)
            {
                if (SimulatesHit(terrain, mortarBase, muzzleWorldY, target, a, p, windAccelX, dragCoefficient))
                {
                    angleDeg = a;
                    power = p;
                    return true;
                }
            }
        }
        // Second pass refines with 2-power and 1-degree steps, stopping at power 40.
        for (float p = MaxPower; p >= 40f; p -= 2f)
        {
            for (float a = MinAngle; a <= MaxAngle; a += 1f)
            {
                if (SimulatesHit(terrain, mortarBase, muzzleWorldY, target, a, p, windAccelX, dragCoefficient))
                {
                    angleDeg = a;
                    power = p;
                    return true;
                }
            }
        }
        return false;
    }

    public static bool SimulatesHit(HeightMap terrain, Vector2 mortarBase, float muzzleWorldY,
        Target target, float angleDeg, float power, float windAccelX, float dragCoefficient)
    {
        var rad = angleDeg * MathF.PI / 180f;
        // Spawn at the muzzle tip, one tube length from the pivot.
        var origin = new Vector2(
            mortarBase.X + MathF.Cos(rad) * MortarUnit.TubeLength,
            muzzleWorldY + MathF.Sin(rad) * MortarUnit.TubeLength);
        // For example power 100 gives 28 + 115 = 143 units per second.
        var speed = MuzzleSpeedFromPower(power);
        var pos = origin;
        var vel = new Vector2(MathF.Cos(rad) * speed, MathF.Sin(rad) * speed);
        const float dt = 0.02f;
        const float maxTime = 30f;
        var t = 0f;

        while (t < maxTime)
        {
            ProjectilePhysics.Integrate(ref pos, ref vel, dt, windAccelX, dragCoefficient);
            t += dt;

            // Leaving the sides or rising above 260 counts as a miss, as in GameSession.
            if (pos.X < -20f || pos.X > terrain.WorldWidth + 40f || pos.Y > 260f)
                return false;

            if (target.Contains(pos))
                return true;

            var ground = terrain.Sample(pos.X);
            // A ground touch counts as a hit only when it lands within 0.65 of the target width
            // horizontally and no higher than half the target height above its base.
            if (pos.Y <= ground + WorldUnits.ShellRadius)
            {
                // Ground before target → miss (unless close to the target)
                var dx = MathF.Abs(pos.X - target.Position.X);
                return dx <= target.Width * 0.65f && pos.Y <= target.Position.Y + target.Height * 0.5f;
            }
        }
        return false;
    }
}
