/*
 * Advances shells under gravity, wind and quadratic drag, and samples arcs for previews.
 * SamplePredictedArc steps Integrate repeatedly, so it follows the same motion; SampleVacuumArc
 * uses the drag-free closed form.
 */
using System.Numerics;

namespace Mortar.Game.Physics;

/// <summary>Symplectic Euler, drag ∝ v², up to 8 substeps. Shared by flight + predictive UI.</summary>
public static class ProjectilePhysics
{
    public static void Integrate(ref Vector2 position, ref Vector2 velocity, float dt, float windAccelX, float dragCoefficient, float gravity = WorldUnits.Gravity)
    {
        if (dt <= 0f) return;
        const float targetSubstep = 0.008f;
        // Substeps aim at 8 ms each, clamped to between 1 and 8. A dt of 0.04 gives 5 steps of
        // 0.008; a dt of 0.1 gives ceil(12.5) = 13, capped to 8 steps of 0.0125.
        var subs = Math.Clamp((int)MathF.Ceiling(dt / targetSubstep), 1, 8);
        var sub = dt / subs;
        for (var s = 0; s < subs; s++)
        {
            var acc = new Vector2(windAccelX, -gravity);
            if (dragCoefficient > 1e-6f)
            {
                var speed = velocity.Length();
                if (speed > 1e-4f)
                {
                    var drag = dragCoefficient / WorldUnits.ShellMass;
                    // Drag deceleration is (k / ShellMass) × |v| × v, opposing motion and growing
                    // with the square of the speed.
                    acc -= velocity * (drag * speed);
                }
            }
            velocity += acc * sub;
            // Position moves with the already-updated velocity, which makes this the symplectic
            // form of Euler.
            position += velocity * sub;
        }
    }

    /// <summary>Closed-form (vacuum parabola) — used for the clean launch preview arc only.</summary>
    public static List<Vector2> SampleVacuumArc(Vector2 origin, float angleDeg, float muzzleSpeed, float duration, int samples, float gravity = WorldUnits.Gravity)
    {
        var result = new List<Vector2>(samples + 1);
        var rad = angleDeg * MathF.PI / 180f;
        var vx = muzzleSpeed * MathF.Cos(rad);
        var vy = muzzleSpeed * MathF.Sin(rad);
        for (var i = 0; i <= samples; i++)
        {
            // Sample times run from 0 to duration inclusive, giving samples + 1 points.
            var t = duration * (i / (float)samples);
            var x = origin.X + vx * t;
            var y = origin.Y + vy * t - 0.5f * gravity * t * t;
            result.Add(new Vector2(x, y));
        }
        return result;
    }

    /// <summary>Matches <seealso cref="Entities.ShellProjectile"/> integration — wind + true drag (predictive marker).</summary>
    public static List<Vector2> SamplePredictedArc(Vector2 origin, float angleDeg, float muzzleSpeed, float windAccelX, float dragCoefficient, float maxTime, float minY, float dt = 0.04f)
    {
        var result = new List<Vector2>(128) { origin };
        var pos = origin;
        var rad = angleDeg * MathF.PI / 180f;
        var vel = new Vector2(muzzleSpeed * MathF.Cos(rad), muzzleSpeed * MathF.Sin(rad));
        var t = 0f;
        // The cap of 400 points includes the origin.
        while (t < maxTime && result.Count < 400)
        {
            Integrate(ref pos, ref vel, dt, windAccelX, dragCoefficient, WorldUnits.Gravity);
            t += dt;
            result.Add(pos);
            // Below minY counts only after 0.15 s, so an arc that starts low is not cut off at
            // once.
            if (pos.Y < minY && t > 0.15f) break;
            // The arc stops past the horizontal bounds of −20 to DefaultWidth + 40, which is 460.
            if (pos.X < -20f || pos.X > WorldUnits.DefaultWidth + 40f) break;
        }
        return result;
    }
}
