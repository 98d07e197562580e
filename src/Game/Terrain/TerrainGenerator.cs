using Mortar.Game.Util;

namespace Mortar.Game.Terrain;

/// <summary>Builds a battlefield: gently rolling ground with one mountain between the two bases.</summary>
public static class TerrainGenerator
{
    /// <summary>
    /// Everything is drawn from <paramref name="rng"/>, so one seed gives one terrain;
    /// <paramref name="bigMountain"/> scales the mountain's height.
    /// </summary>
    public static HeightMap Generate(Random rng, float worldWidth, float worldHeight, float bigMountain)
    {
        // One sample every 2 m.
        int count = (int)(worldWidth / 2f) + 1;
        float baseline = rng.NextSingle(18f, 34f);
        float roll1 = rng.NextSingle(3f, 7f), roll2 = rng.NextSingle(1f, 3f);
        float phase1 = rng.NextSingle(0f, MathF.Tau), phase2 = rng.NextSingle(0f, MathF.Tau);
        // The peak stays in the middle of the field and the slopes fade out well before the
        // mortar (x 18–32) and the target (x 365–398), so both ends stay low.
        float peakX = worldWidth * rng.NextSingle(0.42f, 0.58f);
        float peakHeight = rng.NextSingle(80f, 130f) * bigMountain;
        float spread = worldWidth * rng.NextSingle(0.08f, 0.11f);

        var heights = new float[count];
        for (int i = 0; i < count; i++)
        {
            float x = i * worldWidth / (count - 1);
            float ground = baseline + roll1 * MathF.Sin(x * 0.021f + phase1) + roll2 * MathF.Sin(x * 0.057f + phase2);
            float d = (x - peakX) / spread;
            heights[i] = Math.Clamp(ground + peakHeight * MathF.Exp(-0.5f * d * d), 1f, worldHeight - 1f);
        }
        return new HeightMap(worldWidth, heights);
    }
}
