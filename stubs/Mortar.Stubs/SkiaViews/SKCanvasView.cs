// Stand-in for SkiaSharp.Views.Maui.Controls, which NuGet does not serve here. There is no window
// to paint on, so InvalidateSurface paints at once into an offscreen SkiaSharp raster surface of
// the host window's size and keeps that frame, so the host can save it as a PNG.
using Microsoft.Maui.Hosting;
using SkiaSharp.Views.Maui;

namespace SkiaSharp.Views.Maui
{
    public sealed class SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info) : EventArgs
    {
        public SKSurface Surface { get; } = surface;
        public SKImageInfo Info { get; } = info;
    }
}

namespace SkiaSharp.Views.Maui.Controls
{
    public class SKCanvasView : Microsoft.Maui.Controls.View
    {
        /// <summary>The host window's size: 1280 x 720.</summary>
        public static SKImageInfo SurfaceInfo { get; } = new(1280, 720, SKColorType.Rgba8888, SKAlphaType.Premul);

        public event EventHandler<SKPaintSurfaceEventArgs>? PaintSurface;

        /// <summary>The last painted frame, or null before the first paint.</summary>
        public SKImage? LastFrame { get; private set; }

        public void InvalidateSurface()
        {
            using var surface = SKSurface.Create(SurfaceInfo);
            OnPaintSurface(new SKPaintSurfaceEventArgs(surface, SurfaceInfo));
            var previous = LastFrame;
            LastFrame = surface.Snapshot();
            previous?.Dispose();
        }

        protected virtual void OnPaintSurface(SKPaintSurfaceEventArgs e) => PaintSurface?.Invoke(this, e);
    }
}

namespace SkiaSharp.Views.Maui.Controls.Hosting
{
    public static class AppHostBuilderExtensions
    {
        /// <summary>Nothing to register: the stand-in view paints without a platform handler.</summary>
        public static MauiAppBuilder UseSkiaSharp(this MauiAppBuilder builder) => builder;
    }
}
