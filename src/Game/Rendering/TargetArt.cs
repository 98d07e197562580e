using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Mortar.Game.State;
using SkiaSharp;

namespace Mortar.Game.Rendering;

/// <summary>Loads and caches per-kind target bitmaps.</summary>
public static class TargetArt
{
    private static readonly Dictionary<TargetKind, SKBitmap?> Cache = new();
    private static bool _started;
    private static Task _init = Task.CompletedTask;
    private static int _generation;  // raised by Dispose; a load still running then disposes what it loads and stops

    public static bool IsReady => _started && _init.IsCompleted;

    /// <summary>
    /// Kicks off background loading of all target art, off the main thread, exactly once.
    /// Does not block; safe to call repeatedly.
    /// </summary>
    public static Task InitializeAsync()
    {
        // Repeat calls return the same task, so loading runs once until Dispose resets the flags.
        if (_started) return _init;
        _started = true;
        _init = LoadAllAsync();
        return _init;
    }

    /// <summary>
    /// Building never uses a bitmap, so it returns null even if an entry exists; null means draw
    /// vector art.
    /// </summary>
    public static SKBitmap? Get(TargetKind kind) => kind == TargetKind.Building ? null : Cache.TryGetValue(kind, out var bmp) ? bmp : null;

    private static async Task LoadAllAsync()
    {
        var generation = _generation;
        foreach (var info in TargetKindInfo.All)
        {
            if (info.AssetFile is null) continue;
            var kind = info.Kind;
            // Loads one file at a time; a kind whose load fails is cached as null rather than left
            // missing.
            var bmp = await LoadAsync(info.AssetFile).ConfigureAwait(false);
            lock (Cache) if (generation == _generation) { Cache[kind] = bmp; continue; }
            bmp?.Dispose();
            return;
        }
    }

    private static async Task<SKBitmap?> LoadAsync(string logicalName)
    {
        try
        {
            // The whole asset is copied to memory first so Decode reads a seekable stream from
            // position zero.
            await using var stream = await OpenAsync(logicalName).ConfigureAwait(false);
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms).ConfigureAwait(false);
            ms.Position = 0;
            return SKBitmap.Decode(ms);
        }
        catch
        {
            return null;  // fall back to vector art on any error
        }
    }

    private static async Task<Stream> OpenAsync(string logicalName)
    {
        // Desktop app package files are addressed relative to AppContext.BaseDirectory
        var desktopPath = Path.Combine(AppContext.BaseDirectory, logicalName);
        // A file beside the executable wins; otherwise the MAUI package store is asked.
        if (File.Exists(desktopPath)) return File.OpenRead(desktopPath);
        return await Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync(logicalName).ConfigureAwait(false);
    }

    public static void Dispose()
    {
        // Bitmaps are disposed here, so callers must not keep ones returned by Get past this call.
        lock (Cache) _generation++;
        foreach (var bmp in Cache.Values)
            bmp?.Dispose();
        Cache.Clear();
        _started = false;
        _init = Task.CompletedTask;
    }
}
