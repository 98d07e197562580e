using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Mortar.Game.State;
using Plugin.Maui.Audio;

namespace Mortar.Game.Audio;

/// <summary>
/// Game sound bridge. Events may arrive on any thread; nothing here ever blocks the game or UI thread.
/// Each cue is an owned <see cref="IAudioPlayer"/> built from a procedurally synthesized WAV (see
/// <see cref="ProceduralSfx"/>) — all sounds are generated at runtime, no asset files.
/// </summary>
public sealed class GameAudio : IDisposable
{
    /// <summary>
    /// Only two older one-shots remain when a new one starts.
    /// </summary>
    private const int MaxOneShots = 3;   // cap overlapping one-shots so a rapid stream never clips
    private const int MaxWhistles = 8;   // cap concurrent whistle voices
    private readonly IAudioManager _audio;
    private byte[]? _launch, _incoming, _ground, _hit;

    // Players are touched from ThreadPool threads. All access is serialized on a lock; every
    // dispose happens OFF the lock and off the calling thread, so the lock is held only for
    // quick list/map operations.
    private readonly object _gate = new();
    private readonly List<IAudioPlayer> _oneShots = new(MaxOneShots);
    private readonly Dictionary<int, WhistleVoice> _whistles = new();

    public GameAudio(IAudioManager audio)
    {
        _audio = audio;
        try
        {
            _launch = ProceduralSfx.LaunchWav();
            _incoming = ProceduralSfx.IncomingWhistleWav();
            _ground = ProceduralSfx.GroundExplosionWav();
            _hit = ProceduralSfx.HitExplosionWav();
        }
        catch
        {
            // Enabled is off, so every Play and StartWhistle returns early.
            _enabled = false;  // no audio is better than a crashed app
        }
    }

    private bool _enabled = true;
    private float _volume = 1f;
    public bool Enabled
    {
        get => _enabled;
        set  // the toggle is a hard mute: disabling also silences sounding whistles
        {
            _enabled = value;
            if (!value) StopAllWhistles();
        }
    }
    public float Volume
    {
        get => _volume;
        set => _volume = System.Math.Clamp(value, 0f, 1f);
    }

    public void Bind(GameSession session)
    {
        session.Fired += () => Play(_launch);
        session.IncomingStarted += shell => StartWhistle(shell.Id);
        // Impact cue, then the shell's whistle stops shortly after.
        session.ShotResolved += (r, shell) =>
        {
            Play(r == FireResult.Hit ? _hit : _ground);
            var id = shell.Id;
            // The delay lets the impact cue begin before the whistle stops; it runs on the thread
            // pool.
            Task.Run(async () => { await Task.Delay(200); StopWhistle(id); });
        };
        // A new scenario silences all whistles.
        session.ScenarioChanged += StopAllWhistles;
    }

    /// <summary>Starts one whistle for a shell; capped, and a repeat start for the same shell is ignored.</summary>
    private void StartWhistle(int shellId)
    {
        if (!_enabled || _incoming is null) return;
        Task.Run(() =>
        {
            try
            {
                WhistleVoice? capped = null;
                var voice = new WhistleVoice();
                lock (_gate)
                {
                    if (_whistles.ContainsKey(shellId)) return;  // this shell's whistle is already sounding
                    if (_whistles.Count >= MaxWhistles)
                    {
                        // Removes the first key the dictionary yields to make room; that is not
                        // guaranteed to be the oldest whistle.
                        foreach (var key in _whistles.Keys) { _whistles.Remove(key, out capped); break; }
                    }
                    // The voice is registered before its player is made, so a repeat start finds it
                    // and a stop arriving meanwhile removes it.
                    _whistles[shellId] = voice;
                }
                // Teardown of the voice we capped happens off the lock, on this same ThreadPool thread.
                if (capped is not null) KillVoice(capped);
                // One player per shell; the shell's resolve handler stops it.
                var stream = new MemoryStream(_incoming!, writable: false);
                var player = _audio.CreatePlayer(stream);
                // Whistles play at 72% of the master volume.
                player.Volume = _volume * 0.72f;
                player.Loop = false;
                lock (_gate) { voice.Player = player; voice.Stream = stream; }
                player.Play();
                // A stop that removed the voice before or during Play is carried out here.
                lock (_gate) { if (_whistles.ContainsValue(voice)) return; }
                KillVoice(voice);
            }
            catch { /* silence is an acceptable failure mode */ }
        });
    }

    private void StopWhistle(int shellId)
    {
        WhistleVoice? voice;
        lock (_gate) { if (!_whistles.Remove(shellId, out voice)) return; }
        Task.Run(() => KillVoice(voice));  // teardown off the lock and off the UI thread
    }

    private void StopAllWhistles()
    {
        List<WhistleVoice> all;
        lock (_gate) { all = _whistles.Values.ToList(); _whistles.Clear(); }
        Task.Run(() => { foreach (var v in all) KillVoice(v); });  // teardown off the lock and off the UI thread
    }

    // The player stops BEFORE disposal; the stream is disposed last, once nothing can read it.
    private static void KillVoice(WhistleVoice voice)
    {
        try { voice.Player?.Stop(); } catch { }
        try { (voice.Player as IDisposable)?.Dispose(); } catch { }
        try { voice.Stream?.Dispose(); } catch { }
    }

    /// <summary>One-shot, concurrent, capped, off-thread. Two or three overlapping shots or impacts are
    /// normal in quick succession and deliberately mix with whatever's already playing.</summary>
    private void Play(byte[]? wav)
    {
        if (!_enabled || wav is null || wav.Length == 0) return;
        Task.Run(() =>
        {
            try
            {
                // Trims the list before the new player is added, keeping the total at three.
                ReapOneShots(MaxOneShots - 1);  // make room for the incoming one (the rest keep playing and mix)
                var stream = new MemoryStream(wav, writable: false);
                var player = _audio.CreatePlayer(stream);
                player.Volume = _volume;
                player.PlaybackEnded += (_, _) =>
                {
                    // The player is removed from the list so reaping never stops an already
                    // finished player.
                    lock (_gate) _oneShots.Remove(player);
                    Task.Run(() =>  // dispose on a separate thread, never inside the PlaybackEnded handler
                    {
                        try { (player as IDisposable)?.Dispose(); } catch { }
                        try { stream.Dispose(); } catch { }
                    });
                };
                lock (_gate) _oneShots.Add(player);
                player.Play();
            }
            catch { }
        });
    }

    /// <summary>Drops oldest one-shots down to <paramref name="maxKeep"/>, disposing off-thread so
    /// the lock is never held during teardown.</summary>
    private void ReapOneShots(int maxKeep)
    {
        List<IAudioPlayer>? retired = null;
        lock (_gate)
        {
            while (_oneShots.Count > maxKeep)
            {
                retired ??= new();
                // Index zero is the oldest one-shot, since new ones are appended.
                retired.Add(_oneShots[0]);
                _oneShots.RemoveAt(0);
            }
        }
        if (retired is null) return;
        foreach (var p in retired)
            Task.Run(() =>
            {
                try { p.Stop(); } catch { }
                try { (p as IDisposable)?.Dispose(); } catch { }
            });
    }

    public void Dispose()
    {
        StopAllWhistles();
        ReapOneShots(0);  // everything sounding right now stops
        // Nulled buffers make later Play calls do nothing; StartWhistle also returns when the
        // whistle buffer is null.
        _launch = _incoming = _ground = _hit = null;
    }

    /// <summary>One whistle voice: its player and its backing stream.</summary>
    private sealed class WhistleVoice
    {
        public IAudioPlayer? Player;
        public MemoryStream? Stream;
    }
}
