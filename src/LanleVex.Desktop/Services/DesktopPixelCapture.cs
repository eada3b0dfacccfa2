using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Drawing = System.Drawing;
using WinFormsScreen = System.Windows.Forms.Screen;

namespace LanleVex.Desktop.Services;

/// <summary>GDI capture of one monitor (the primary one when none is given), scaled to fit the asked size.</summary>
public sealed class DesktopPixelCapture : IDisposable
{
    private Drawing.Bitmap? _source;

    public DesktopPixels? Capture(int maxWidth, int maxHeight, DesktopMonitor? monitor)
    {
        var bounds = monitor is null ? WinFormsScreen.PrimaryScreen?.Bounds ?? default
            : new Drawing.Rectangle(monitor.Left, monitor.Top, monitor.Width, monitor.Height);
        if (bounds.Width < 1 || bounds.Height < 1) return null;
        if (_source is null || _source.Width != bounds.Width || _source.Height != bounds.Height)
        {
            _source?.Dispose();
            _source = new Drawing.Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppRgb);
        }
        using (var graphics = Drawing.Graphics.FromImage(_source))
            graphics.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bounds.Size, Drawing.CopyPixelOperation.SourceCopy);

        var scale = Math.Min(1.0, Math.Min(maxWidth / (double)bounds.Width, maxHeight / (double)bounds.Height));
        var width = Math.Max(1, (int)Math.Round(bounds.Width * scale));
        var height = Math.Max(1, (int)Math.Round(bounds.Height * scale));
        using var scaled = scale < 1.0 ? new Drawing.Bitmap(width, height, PixelFormat.Format32bppRgb) : null;
        if (scaled is not null)
        {
            using var graphics = Drawing.Graphics.FromImage(scaled);
            graphics.InterpolationMode = Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            graphics.DrawImage(_source, 0, 0, width, height);
        }
        var image = scaled ?? _source;
        var locked = image.LockBits(new Drawing.Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
        try
        {
            var pixels = new byte[width * height * 4];
            for (var y = 0; y < height; y++)
                Marshal.Copy(locked.Scan0 + y * locked.Stride, pixels, y * width * 4, width * 4);
            return new DesktopPixels(pixels, width, height, bounds.Width, bounds.Height);
        }
        finally { image.UnlockBits(locked); }
    }

    public void Dispose()
    {
        _source?.Dispose();
        _source = null;
    }
}
