namespace Mortar.Game.Terrain;

/// <summary>Ground heights in metres at evenly spaced samples across the world, y-up.</summary>
public sealed class HeightMap
{
    private readonly float[] _heights;
    // The heights never change, so the highest sample is found once; the ridge check reads it on
    // every flight substep.
    private readonly int _peakIndex;

    public HeightMap(float worldWidth, float[] heights)
    {
        WorldWidth = worldWidth;
        _heights = heights;
        _peakIndex = Array.IndexOf(heights, heights.Max());
    }

    public float WorldWidth { get; }
    public int SampleCount => _heights.Length;

    /// <summary>Height in metres at sample <paramref name="index"/>.</summary>
    public float this[int index] => _heights[index];

    /// <summary>The first sample sits at x 0 and the last at <see cref="WorldWidth"/>.</summary>
    public float XAtIndex(int index) => index * WorldWidth / (SampleCount - 1);

    /// <summary>Height at <paramref name="x"/>, linear between samples; outside the world it holds the end height.</summary>
    public float Sample(float x)
    {
        float pos = Math.Clamp(x / WorldWidth, 0f, 1f) * (SampleCount - 1);
        int i = Math.Min((int)pos, SampleCount - 2);
        float frac = pos - i;
        return _heights[i] + (_heights[i + 1] - _heights[i]) * frac;
    }

    public float MaxHeight() => _heights[_peakIndex];

    /// <summary>X of the highest sample.</summary>
    public float PeakX() => XAtIndex(_peakIndex);
}
