namespace Mortar.Game.Util;

public static class RandomExtensions
{
    /// <summary>A uniform float from <paramref name="min"/> up to <paramref name="max"/>.</summary>
    public static float NextSingle(this Random rng, float min, float max) => min + rng.NextSingle() * (max - min);
}
