/*
 * Turns captured 32-bit screen frames into update messages for a viewer, keeping a baseline copy
 * of the pixels already sent. Each Encode call compares the frame with that baseline in 256-pixel
 * tiles. When many tiles changed, it tries one whole-frame JPEG; otherwise it sends changed tiles
 * as PNG patches within a byte budget. Tiles sent lossily are flagged and resent as PNG once the
 * screen stays still. Baseline, size and sequence persist between calls, so one instance should
 * receive a stream's frames in order.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace LanleVex.Desktop.Services;

/// <summary>
/// In messages built by DesktopTileEncoder, FullData holds a base64 JPEG with empty Patches, or is
/// null with PNG Patches.
/// </summary>
public sealed record DesktopUpdate(
    string Encoding,
    string StreamId,
    long Sequence,
    bool Reset,
    int Width,
    int Height,
    int SourceWidth,
    int SourceHeight,
    string Format,
    double CaptureMs,
    double EncodeMs,
    double DeliveryMs,
    string? FullData,
    IReadOnlyList<DesktopPatch>? Patches)
{
    public string CaptureMethod { get; init; } = "";
    public DesktopDisplayState? Display { get; init; }
}

public sealed record DesktopDisplayState(
    string Key,
    string? Request,
    string SelectedId,
    DesktopMonitor[] Monitors
)
{
    [System.Text.Json.Serialization.JsonIgnore]
    public int LayoutGeneration { get; init; }
}

public sealed class DesktopTileEncoder
{
    public const string Protocol = "regions-v1";
    private const int Tile = 256;

    public string StreamId { get; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Null until the first Encode, which forces a reset; otherwise it holds the pixels last sent
    /// for each tile.
    /// </summary>
    private byte[]? _baseline;
    private int _width;
    private int _height;
    private long _sequence;
    /// <summary>
    /// One flag per tile, true while the viewer may hold a lossy or unsent version of that tile.
    /// </summary>
    private bool[] _refine = [];
    /// <summary>
    /// Tick count of the last frame in which any tile differed from the baseline.
    /// </summary>
    private long _lastChange;

    public DesktopUpdate? Encode(DesktopPixels screen, double captureMs = 0, double deliveryMs = 0, bool losslessOnly = false, int byteBudget = 600_000)
    {
        var created = Stopwatch.GetTimestamp();
        // Accepts at most 1920x1080 with exactly 4 bytes per pixel.
        if (screen.Width is < 1 or > 1920 || screen.Height is < 1 or > 1080 || screen.Data.Length != screen.Width * screen.Height * 4)
            throw new InvalidDataException("Dimensão de captura inválida.");
        var budget = Math.Clamp(byteBudget, 210_000, 600_000);
        // A missing baseline or a size change marks every tile as changed and sets Reset on the
        // message.
        var clear = _baseline is null || _width != screen.Width || _height != screen.Height;
        // Ceiling division: 1920x1080 gives 8 columns and 5 rows, and the last row is only 56
        // pixels tall.
        var cols = (screen.Width + Tile - 1) / Tile;
        var rows = (screen.Height + Tile - 1) / Tile;
        if (clear)
        {
            _width = screen.Width;
            _height = screen.Height;
            _baseline = new byte[screen.Data.Length];
            _refine = Enumerable.Repeat(true, cols * rows).ToArray();
        }

        var changed = new List<int>();
        for (var i = 0; i < cols * rows; i++)
            if (clear || Changed(screen, i, cols)) changed.Add(i);
        if (changed.Count > 0) _lastChange = Environment.TickCount64;
        // With 40 tiles, 19 or more changed tiles take this path. If no quality fits the budget,
        // encoding falls through to PNG patches.
        if (!losslessOnly && changed.Count > cols * rows * .45)
        {
            var image = BitmapSource.Create(_width, _height, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null, screen.Data, _width * 4);
            image.Freeze();
            foreach (var quality in new[] { 92, 86, 80 })
            {
                var bytes = EncodeImage(image, new JpegBitmapEncoder { QualityLevel = quality });
                if (bytes.Length > budget)
                    continue;
                // The baseline takes the raw frame, but the JPEG is lossy, so every tile is
                // flagged for refinement.
                screen.Data.CopyTo(_baseline!, 0);
                Array.Fill(_refine, true);
                return Message(Convert.ToBase64String(bytes), [], $"JPEG {quality} · movimento");
            }
        }

        var tiles = changed.ToList();
        // Refinement waits for 180 ms without change. It appends after the changed tiles, so those
        // get the budget first.
        if (Environment.TickCount64 - _lastChange >= 180 || clear || losslessOnly)
            for (var i = 0; i < _refine.Length; i++)
                if (_refine[i] && !tiles.Contains(i)) tiles.Add(i);

        var patches = new List<DesktopPatch>();
        var total = 0;
        foreach (var index in tiles)
        {
            var x = index % cols * Tile;
            var y = index / cols * Tile;
            var w = Math.Min(Tile, _width - x);
            var h = Math.Min(Tile, _height - y);
            var pixels = new byte[w * h * 4];
            for (var row = 0; row < h; row++)
                Buffer.BlockCopy(screen.Data, ((y + row) * _width + x) * 4, pixels, row * w * 4, w * 4);
            var patch = BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null, pixels, w * 4);
            patch.Freeze();
            var bytes = EncodeImage(patch, new PngBitmapEncoder());
            // Tiles left unsent keep a stale baseline, so they count as changed again on the next
            // call.
            if (total + bytes.Length > budget)
                break;
            patches.Add(new DesktopPatch(x, y, w, h, Convert.ToBase64String(bytes)));
            total += bytes.Length;
            for (var row = 0; row < h; row++)
                Buffer.BlockCopy(pixels, row * w * 4, _baseline!, ((y + row) * _width + x) * 4, w * 4);
            _refine[index] = false;
        }

        // Null when no tile was sent, including when the first patch alone exceeds the budget.
        if (patches.Count == 0)
            return null;
        return Message(null, patches, "PNG · regiões sem perda");

        // The sequence only advances when a message is built; EncodeMs covers the whole Encode
        // call so far.
        DesktopUpdate Message(string? full, IReadOnlyList<DesktopPatch> regions, string format) => new(
            Protocol, StreamId, ++_sequence, clear, _width, _height, screen.SourceWidth, screen.SourceHeight,
            format, Math.Round(captureMs, 1), Math.Round(Stopwatch.GetElapsedTime(created).TotalMilliseconds, 1), Math.Round(deliveryMs, 1), full, regions);
    }

    private bool Changed(DesktopPixels screen, int i, int cols)
    {
        var x = i % cols * Tile;
        var y = i / cols * Tile;
        var w = Math.Min(Tile, _width - x);
        var h = Math.Min(Tile, _height - y);
        for (var row = 0; row < h; row++)
        {
            var o = ((y + row) * _width + x) * 4;
            // Comparison stops at the first differing row of the tile.
            if (!screen.Data.AsSpan(o, w * 4).SequenceEqual(_baseline.AsSpan(o, w * 4))) return true;
        }
        return false;
    }

    private static byte[] EncodeImage(BitmapSource source, BitmapEncoder encoder)
    {
        // Adds a frame to the encoder passed in, so each call needs a fresh encoder.
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}

public sealed record DecodedDesktopPatch(Int32Rect Rect, byte[] Pixels);
