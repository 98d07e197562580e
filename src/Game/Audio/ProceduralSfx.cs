/*
 * Synthesizes the four game cues as 16-bit mono 44.1 kHz PCM WAV byte arrays, with no randomness,
 * so each call returns the same bytes. The launch and explosion cues pass a sample function to
 * Synth, which soft-clips, fades the tail, normalizes to a peak and quantizes. The whistle runs
 * its own loop with phase accumulators. Both paths hand their samples to ToWav.
 */
using System;
using System.IO;
using System.Text;

namespace Mortar.Game.Audio;

/// <summary>
/// Launch / whistle / explosion cues synthesized in code as 16-bit mono PCM WAV.
/// No binary assets are committed; each cue is returned as a byte[] to be played through
/// <see cref="Plugin.Maui.Audio.IAudioPlayer"/> instances.
/// </summary>
public static class ProceduralSfx
{
    /// <summary>
    /// 1.32 s gives (int)(44100 × 1.32) = 58212 samples. The peak of 0.98 overrides Synth's default
    /// of 0.90.
    /// </summary>
    public static byte[] LaunchWav() => Synth(1.32f, (t, dur) =>
    {
        // Launch: low boom + crack transients + noise rumble.
        var boom = MathF.Sin(2 * MathF.PI * (88f - t * 26f) * t) * MathF.Exp(-t * 3.45f) * 1.45f;
        var boom2 = MathF.Sin(2 * MathF.PI * 28f * t) * MathF.Exp(-t * 2.93f) * 1.15f;
        var crack = MathF.Sin(2 * MathF.PI * 96f * t) * MathF.Exp(-t * 5f) * 0.95f;
        var crack2 = MathF.Sin(2 * MathF.PI * 54f * t) * MathF.Exp(-t * 4f) * 0.85f;
        var snap = MathF.Sin(2 * MathF.PI * 190f * t) * MathF.Exp(-t * 18.7f) * 0.38f;
        // The noise is mapped from [0, 1) to [-1, 1). Min(1, t × 40) ramps the rumble in over the
        // first 25 ms.
        var rumble = (Noise(t * 700) * 2 - 1) * MathF.Exp(-t * 5.33f) * MathF.Min(1, t * 40) * 0.28f;
        return boom + boom2 + crack + crack2 + snap + rumble;
    }, 0.98f);

    /// <summary>A 14-second glide (~2050 → ~720 Hz over the first 6.5 s) with two overtones,
    /// fade-in/out, a rising sustain, and a gentle amplitude waver.</summary>
    public static byte[] IncomingWhistleWav()
    {
        const int sr = 44100;
        // 14 s × 44100 = 617400 samples.
        var n = sr * 14;
        var raw = new float[n];
        // Starting above zero keeps 0.82 / peak finite even if every sample were silent.
        var peak = 1e-6f;
        double phaseFund = 0, phaseHi = 0, phaseOvert = 0;
        for (var i = 0; i < n; i++)
        {
            var t = i / (float)sr;
            var glide = Math.Min(1f, t / 6.5f);
            // The glide blends 62% linear and 38% quadratic, so f is 2050 at t = 0 and 720 from
            // 6.5 s on. At t = 3.25 the glide is 0.5 and f ≈ 2050 − 1330 × 0.405 ≈ 1511.
            var f = 2050f + (720f - 2050f) * (glide * 0.62f + (glide * glide) * 0.38f);
            // Phase is accumulated per sample, so a changing frequency never causes a jump in the
            // waveform.
            phaseFund += 2 * Math.PI * f / sr;
            phaseHi += 2 * Math.PI * (f * 2.03) / sr;
            phaseOvert += 2 * Math.PI * (f * 3.07) / sr;
            // One subtraction is enough: the largest step, about 6294 Hz × 2π / 44100 ≈ 0.9 rad,
            // is far below 2π.
            if (phaseFund > 2 * Math.PI) phaseFund -= 2 * Math.PI;
            if (phaseHi > 2 * Math.PI) phaseHi -= 2 * Math.PI;
            if (phaseOvert > 2 * Math.PI) phaseOvert -= 2 * Math.PI;
            // This is a ±3% waver at 6.5 Hz.
            var wander = 1f + 0.03f * MathF.Sin(13f * MathF.PI * t);
            var harmonicMix = MathF.Sin((float)phaseFund) * 0.8f + MathF.Sin((float)phaseHi) * 0.12f + MathF.Sin((float)phaseOvert) * 0.16f;
            var fadeIn = MathF.Min(1f, t / 0.1f);
            // The level fades linearly to zero over the last 50 ms; at t = 13.975 it is 0.5.
            var fadeOut = t > 13.95f ? (14f - t) / 0.05f : 1f;
            // Sustain rises from 0.45 at the start to 1.0 at 2 s.
            var sustain = 0.45f + 0.55f * MathF.Min(1f, t / 2f);
            var sample = harmonicMix * wander * fadeIn * fadeOut * sustain;
            raw[i] = sample;
            var a = MathF.Abs(sample);
            if (a > peak) peak = a;
        }
        var scale = 0.82f / peak;
        var pcm = new short[n];
        for (var i = 0; i < n; i++)
            pcm[i] = (short)(Math.Clamp(raw[i] * scale, -1f, 1f) * 32767f);
        return ToWav(pcm, sr);
    }

    public static byte[] GroundExplosionWav() => Synth(1.26f, (t, dur) =>
    {
        var boom = MathF.Sin(2 * MathF.PI * (58f - t * 18f) * t) * MathF.Exp(-t * 2.83f) * 1.15f;
        var room = MathF.Sin(2 * MathF.PI * 36f * t) * MathF.Exp(-t * 3.5f) * 0.75f;
        var crack = MathF.Sin(2 * MathF.PI * 130f * t) * MathF.Exp(-t * 15f) * 0.45f;
        var debrisLo = (Noise(t * 360) * 2 - 1) * MathF.Exp(-t * 3.83f) * 0.55f;
        var debrisHi = (Noise(t * 880) * 2 - 1) * MathF.Exp(-t * 6.67f) * 0.32f;
        var sod = MathF.Sin(2 * MathF.PI * 22f * t) * MathF.Exp(-t * 1.67f) * 0.95f;
        return boom + room + crack + debrisLo + debrisHi + sod;
    }, 0.98f);

    /// <summary>
    /// At 2.33 s this is the longest Synth cue, with the slowest decays.
    /// </summary>
    public static byte[] HitExplosionWav() => Synth(2.33f, (t, dur) =>
    {
        var boom = MathF.Sin(2 * MathF.PI * (72f - t * 19f) * t) * MathF.Exp(-t * 1.6f) * 1.55f;
        var snap = MathF.Sin(2 * MathF.PI * 44f * t) * MathF.Exp(-t * 2.07f) * 1.05f;
        var crack = MathF.Sin(2 * MathF.PI * 22f * t) * MathF.Exp(-t * 1.03f) * 1.25f;
        var crackHi = MathF.Sin(2 * MathF.PI * 88f * t) * MathF.Exp(-t * 2.67f) * 0.85f;
        var sparkle = MathF.Sin(2 * MathF.PI * 155f * t) * MathF.Exp(-t * 9.3f) * 0.42f;
        var debris = (Noise(t * 300) * 2 - 1) * MathF.Exp(-t * 2.13f) * 0.7f;
        var sod = MathF.Sin(2 * MathF.PI * 18f * t) * MathF.Exp(-t * 0.9f) * 1.1f;
        var fizz = (Noise(t * 640) * 2 - 1) * MathF.Exp(-t * 3.67f) * 0.28f;
        return boom + snap + crack + crackHi + sparkle + debris + sod + fizz;
    }, 0.98f);

    /// <summary>Hash-based pseudo-noise in [0, 1).</summary>
    private static float Noise(float x)
    {
        // The fractional part of a large scaled sine gives a value in [0, 1) that depends only on
        // x.
        var v = MathF.Sin(x * 12.9898f) * 43758.547f;
        return v - MathF.Floor(v);
    }

    private static byte[] Synth(float durationSec, Func<float, float, float> sample, float peak = 0.90f)
    {
        const int sr = 44100;
        // The cast truncates, so a fractional sample count rounds down.
        var n = (int)(sr * durationSec);
        var raw = new float[n];
        var max = 1e-6f;
        for (var i = 0; i < n; i++)
        {
            var t = i / (float)sr;
            var s = sample(t, durationSec);
            // Fast tail fade over the last 60 ms so a cue never ends in a click.
            var tailFade = t > durationSec - 0.06f ? (durationSec - t) / 0.06f : 1f;
            // The summed components can exceed 1; tanh bends them smoothly toward ±1 before
            // normalization.
            s = MathF.Tanh(s * 1.35f) * tailFade;
            raw[i] = s;
            var a = MathF.Abs(s);
            if (a > max) max = a;
        }
        // The loudest sample is mapped to the peak, for example 0.98.
        var scale = peak / max;
        var pcm = new short[n];
        for (var i = 0; i < n; i++)
            pcm[i] = (short)(Math.Clamp(raw[i] * scale, -1f, 1f) * 32767f);
        return ToWav(pcm, sr);
    }

    private static byte[] ToWav(short[] samples, int sampleRate)
    {
        // Each 16-bit sample takes two bytes.
        var dataLen = samples.Length * 2;
        using var ms = new MemoryStream(44 + dataLen);
        using var w = new BinaryWriter(ms, Encoding.ASCII, leaveOpen: true);
        // The RIFF size counts everything after its own 8-byte header: 36 header bytes plus the
        // data.
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + dataLen); w.Write(Encoding.ASCII.GetBytes("WAVE"));
        // The fmt chunk is 16 bytes long, format 1 (PCM), with 1 channel.
        w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)1);
        // For mono 16-bit audio, the byte rate is sampleRate × 2 and the block align is 2.
        w.Write(sampleRate); w.Write(sampleRate * 2); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(dataLen);
        // BinaryWriter writes little-endian, the byte order WAV uses.
        foreach (var s in samples) w.Write(s);
        w.Flush();
        return ms.ToArray();
    }
}
