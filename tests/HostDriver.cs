using Mortar.Host;
using SkiaSharp;

namespace Mortar.Tests;

/// <summary>The host sets static platform services, so its tests run one at a time.</summary>
[CollectionDefinition("Host", DisableParallelization = true)]
public sealed class HostCollection;

/// <summary>Drives the real page the way a user reaches it here: typed commands through stubs/Host.</summary>
public sealed class HostDriver : IDisposable
{
    readonly StringWriter _log = new();
    readonly TextWriter _output;
    readonly CommandInterpreter _commands;

    /// <summary>Starts the app on its own preferences file, or on <paramref name="preferences"/> to restart with it.</summary>
    public HostDriver(string? preferences = null)
    {
        Preferences = preferences ?? Path.Combine(Path.GetTempPath(), $"mortar-{Guid.NewGuid():N}.json");
        _output = TextWriter.Synchronized(_log);
        Host = new AppHost(Preferences, _output);
        _commands = new CommandInterpreter(Host);
    }

    public string Preferences { get; }
    public AppHost Host { get; }

    public string Log
    {
        get { lock (_output) return _log.ToString(); }
    }

    public void Run(params string[] lines)
    {
        foreach (var line in lines) _commands.Execute(line);
    }

    /// <summary>The readouts that `show` prints, by name.</summary>
    public Dictionary<string, string> Show()
    {
        int start = Log.Length;
        Run("show");
        var shown = new Dictionary<string, string>();
        foreach (var line in Log[start..].Split(Environment.NewLine))
            if (line.Split(": ", 2) is [var name, var value]) shown[name] = value;
        return shown;
    }

    public SKBitmap Shot()
    {
        var path = Path.Combine(Path.GetTempPath(), $"mortar-{Guid.NewGuid():N}.png");
        Run($"shot {path}");
        return SKBitmap.Decode(path);
    }

    /// <summary>Lets the UI thread run until the status line passes <paramref name="done"/>, for at most 15 s.</summary>
    public string WaitForStatus(Func<string, bool> done)
    {
        for (int i = 0; i < 150; i++)
        {
            var status = Show()["StatusLabel"];
            if (done(status)) return status;
            Run("wait 0.1");
        }
        return Show()["StatusLabel"];
    }

    public void Dispose()
    {
        Host.Dispose();
        Assert.DoesNotContain("error on the UI thread", Log);
    }
}
