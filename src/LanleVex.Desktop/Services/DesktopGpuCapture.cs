/*
 * Captures a monitor's image through DXGI desktop duplication. DesktopGpuCapture finds the adapter
 * output whose bounds match the requested monitor, creates a D3D11 device on that adapter and
 * duplicates the output. Each Capture copies the newest frame into a CPU-readable staging texture,
 * packs the rows into a tight BGRA array and scales it down with WPF when it exceeds the limits.
 * AdaptiveDesktopCapture tries this GPU path, falls back to DesktopPixelCapture, pauses GPU
 * attempts for 30 seconds after a failure and starts over when the monitor changes.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using static Vortice.Direct3D11.D3D11;

namespace LanleVex.Desktop.Services;

public sealed class DesktopGpuCapture : IDisposable
{
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private IDXGIOutputDuplication? _duplication;
    private ID3D11Texture2D? _staging;
    private DesktopPixels? _last;
    /// <summary>
    /// These are the pixel sizes of the current staging texture, used to decide when it must be
    /// rebuilt.
    /// </summary>
    private int _sourceWidth, _sourceHeight;

    public DesktopGpuCapture(DesktopMonitor? monitor = null)
    {
        // If setup fails partway, the COM objects already created are released before the
        // exception propagates.
        try { Initialize(monitor); }
        catch { Dispose(); throw; }
    }

    private void Initialize(DesktopMonitor? monitor)
    {
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        for (uint a = 0; factory.EnumAdapters1(a, out var adapter).Success; a++)
            using (adapter)
                for (uint o = 0; adapter.EnumOutputs(o, out var output).Success; o++)
                    using (output)
                    {
                        var bounds = output.Description.DesktopCoordinates;
                        // With no monitor, the output whose desktop origin is (0,0), the primary
                        // display, is chosen. With a monitor, its bounds must match exactly.
                        if (monitor is null ? bounds.Left != 0 || bounds.Top != 0
                            : bounds != new Vortice.RawRect(monitor.Left, monitor.Top, monitor.Left + monitor.Width, monitor.Top + monitor.Height)) continue;
                        D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport,
                            [FeatureLevel.Level_11_0, FeatureLevel.Level_10_1, FeatureLevel.Level_10_0], out _device, out _context).CheckError();
                        using var output1 = output.QueryInterface<IDXGIOutput1>();
                        _duplication = output1.DuplicateOutput(_device);
                        return;
                    }
        throw new NotSupportedException("Tela não encontrada na saída de vídeo da GPU.");
    }

    public DesktopPixels? Capture(int maxWidth = 1920, int maxHeight = 1080)
    {
        // A zero timeout never blocks. A WaitTimeout result means no new frame arrived, so the
        // previous result is returned, which is null before the first capture.
        var acquire = _duplication!.AcquireNextFrame(0, out var info, out var resource);
        if (acquire == Vortice.DXGI.ResultCode.WaitTimeout) return _last;
        acquire.CheckError();
        // The acquired frame must be released before the next AcquireNextFrame, so the release
        // sits in a finally block that runs even when a check below throws.
        try
        {
            using var frameResource = resource;
            // A LastPresentTime of zero means no new desktop image was presented, so the cached
            // pixels are reused. The first capture still copies.
            if (info.LastPresentTime == 0 && _last is not null) return _last;
            using var frame = resource!.QueryInterface<ID3D11Texture2D>();
            var source = frame.Description;
            // For example, 7680x4320 gives 33,177,600 pixels and passes; any side above 16384 is
            // rejected.
            if (source.Width > 16384 || source.Height > 16384 || (ulong)source.Width * source.Height > 40_000_000)
                throw new NotSupportedException("Resolução fora do limite de captura.");
            // The staging texture copies the frame's description but is made CPU-readable. It is
            // rebuilt only when the source size changes.
            if (_staging is null || _sourceWidth != source.Width || _sourceHeight != source.Height)
            {
                _staging?.Dispose();
                _sourceWidth = (int)source.Width;
                _sourceHeight = (int)source.Height;
                source.Usage = ResourceUsage.Staging;
                source.BindFlags = BindFlags.None;
                source.CPUAccessFlags = CpuAccessFlags.Read;
                source.MiscFlags = ResourceOptionFlags.None;
                _staging = _device!.CreateTexture2D(source);
            }

            _context!.CopyResource(_staging, frame);
            var map = _context.Map(_staging, 0, MapMode.Read);
            // RowPitch can exceed width*4 because of padding, so rows are copied one by one into a
            // tightly packed array.
            var nativePixels = new byte[_sourceWidth * _sourceHeight * 4];
            try
            {
                for (var y = 0; y < _sourceHeight; y++)
                    Marshal.Copy(map.DataPointer + y * (int)map.RowPitch, nativePixels, y * _sourceWidth * 4, _sourceWidth * 4);
            }
            finally { _context.Unmap(_staging, 0); }
            // For example, 3840x2160 with the 1920x1080 limits gives 0.5, so the output is
            // 1920x1080. A 2560x1080 source gives 0.75, so the output is 1920x810. The outer Min
            // stops upscaling.
            var scale = Math.Min(1.0, Math.Min(maxWidth / (double)_sourceWidth, maxHeight / (double)_sourceHeight));
            if (scale >= 1.0) return _last = new DesktopPixels(nativePixels, _sourceWidth, _sourceHeight, _sourceWidth, _sourceHeight);
            // Freezing lets the bitmaps be read from threads other than the one that created them.
            var nativeSource = BitmapSource.Create(_sourceWidth, _sourceHeight, 96, 96, PixelFormats.Bgr32, null, nativePixels, _sourceWidth * 4);
            nativeSource.Freeze();
            var scaled = new TransformedBitmap(nativeSource, new ScaleTransform(scale, scale));
            scaled.Freeze();
            var pixels = new byte[scaled.PixelWidth * scaled.PixelHeight * 4];
            scaled.CopyPixels(pixels, scaled.PixelWidth * 4, 0);
            return _last = new DesktopPixels(pixels, scaled.PixelWidth, scaled.PixelHeight, _sourceWidth, _sourceHeight);
        }
        finally { _duplication.ReleaseFrame(); }
    }

    public void Dispose()
    {
        _staging?.Dispose(); _duplication?.Dispose(); _context?.Dispose(); _device?.Dispose();
        // Clearing the fields makes a second Dispose call, from the constructor's failure path or
        // from a later caller, do nothing.
        _staging = null; _duplication = null; _context = null; _device = null; _last = null;
    }
}

public sealed class AdaptiveDesktopCapture : IDisposable
{
    private readonly DesktopPixelCapture _fallback = new();
    private DesktopGpuCapture? _gpu;
    private long _retryAt;
    private DesktopMonitor? _monitor;
    public string Method { get; private set; } = "GDI compatível";
    public string? LastGpuError { get; private set; }

    public DesktopPixels? Capture(int maxWidth = 1920, int maxHeight = 1080, DesktopMonitor? monitor = null)
    {
        // Switching monitors discards the GPU capturer and clears the retry delay, so the new
        // output is tried at once.
        if (_monitor != monitor)
        {
            _gpu?.Dispose(); _gpu = null; _retryAt = 0; _monitor = monitor;
        }
        // After a GPU failure this stays false for 30,000 ms of TickCount64, and those calls go
        // straight to the fallback.
        if (Environment.TickCount64 >= _retryAt)
        {
            try
            {
                _gpu ??= new DesktopGpuCapture(monitor);
                // A null GPU result, meaning no frame yet, falls through to the fallback for this
                // call without counting as a failure.
                if (_gpu.Capture(maxWidth, maxHeight) is { } gpu) { Method = "DirectX GPU"; return gpu; }
            }
            catch (Exception ex) when (ex is SharpGenException or COMException or NotSupportedException or InvalidOperationException or ArgumentException)
            {
                // LastGpuError is not cleared when a later GPU capture succeeds.
                LastGpuError = $"{ex.GetType().Name}: {ex.Message}";
                _gpu?.Dispose(); _gpu = null; _retryAt = Environment.TickCount64 + 30_000;
            }
        }
        Method = "GDI compatível";
        return _fallback.Capture(maxWidth, maxHeight, monitor);
    }

    public void Dispose() { _gpu?.Dispose(); _fallback.Dispose(); }
}
