/*
 * Shared world constants. Y points up, so Integrate applies gravity as a negative Y acceleration.
 */
namespace Mortar.Game.Physics;

/// <summary>Game-space constants. Y-up.</summary>
public static class WorldUnits
{
    public const float DefaultWidth = 420f;
    public const float DefaultHeight = 220f;
    public const float Gravity = 9.81f;
    public const float ShellMass = 4.2f;
    public const float ShellRadius = 0.55f;
}
