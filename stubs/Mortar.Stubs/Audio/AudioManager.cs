// Stand-in for Plugin.Maui.Audio, which NuGet does not serve here and which needs a sound device.
// A player reads the WAV header of its stream to know how long the sound lasts, "plays" for that
// long (again while Loop is on), then raises PlaybackEnded; each play and stop is one console line.
namespace Plugin.Maui.Audio;

public interface IAudioManager
{
    IAudioPlayer CreatePlayer(Stream audioStream);
}

public interface IAudioPlayer : IDisposable
{
    double Volume { get; set; }
    bool Loop { get; set; }
    event EventHandler? PlaybackEnded;
    void Play();
    void Stop();
}

public sealed class AudioManager : IAudioManager
{
    public static IAudioManager Current { get; } = new AudioManager();

    public IAudioPlayer CreatePlayer(Stream audioStream) => new WavPlayer(audioStream);
}

/// <summary>Times a WAV stream as if it were sounding.</summary>
sealed class WavPlayer : IAudioPlayer
{
    readonly TimeSpan _duration;
    CancellationTokenSource? _playing;

    public WavPlayer(Stream wav)
    {
        _duration = ReadDuration(wav);
    }

    public double Volume { get; set; } = 1;
    public bool Loop { get; set; }
    public event EventHandler? PlaybackEnded;

    public void Play()
    {
        Stop(quiet: true);
        var playing = _playing = new CancellationTokenSource();
        Console.WriteLine($"audio: play {_duration.TotalSeconds:0.00} s at volume {Volume:0.00}");
        _ = RunAsync(playing.Token);
    }

    public void Stop() => Stop(quiet: false);

    void Stop(bool quiet)
    {
        var playing = Interlocked.Exchange(ref _playing, null);
        if (playing is null) return;
        playing.Cancel();
        if (!quiet) Console.WriteLine($"audio: stop {_duration.TotalSeconds:0.00} s at volume {Volume:0.00}");
    }

    async Task RunAsync(CancellationToken token)
    {
        try
        {
            do await Task.Delay(_duration, token);
            while (Loop);
        }
        catch (OperationCanceledException) { return; }
        PlaybackEnded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Length of the PCM data over the byte rate of the "fmt " chunk.</summary>
    static TimeSpan ReadDuration(Stream wav)
    {
        using var reader = new BinaryReader(wav, System.Text.Encoding.ASCII, leaveOpen: true);
        if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("not a RIFF file");
        reader.ReadInt32();
        if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("not a WAVE file");
        int byteRate = 0;
        while (true)
        {
            var id = new string(reader.ReadChars(4));
            int size = reader.ReadInt32();
            if (id == "fmt ")
            {
                reader.ReadBytes(8);
                byteRate = reader.ReadInt32();
                reader.ReadBytes(size - 12);
            }
            else if (id == "data")
                return TimeSpan.FromSeconds(size / (double)byteRate);
            else
                reader.ReadBytes(size);
        }
    }

    public void Dispose() => Stop(quiet: true);
}
