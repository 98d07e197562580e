namespace Mortar.Game.Util;

/// <summary>Allowed flight speed multipliers.</summary>
public static class FlightSpeed
{
    /// <summary>Clamps into 1.0–3.0 and rounds to the nearest 0.5, the steps that the one-decimal label shows exactly.</summary>
    public static float Snap(float value) => MathF.Round(Math.Clamp(value, 1f, 3f) * 2f) / 2f;
}
