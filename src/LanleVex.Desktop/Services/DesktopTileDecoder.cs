/*
 * Checks a received screen update against fixed limits and turns its image data into Bgr32 pixel
 * buffers, each tagged with its screen rectangle. Decode validates the header first. It then
 * decodes either FullData as one region covering the whole screen or, when FullData is null, each
 * patch in order. Any failed check throws, so the caller never gets a partial list. DecodeImage
 * base64-decodes the data, lets the WPF decoder detect the image format, checks the decoded size
 * against the declared rectangle and converts the result to 4 bytes per pixel.
 */
using System.Collections.Generic;
using static System.Convert;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LanleVex.Desktop.Services;

namespace LanleVex.Desktop.Services;

/// <summary>Quadro decodificado pronto para a UI, com o cabeçalho recebido e as regiões decodificadas.</summary>
public sealed record DecodedDesktopUpdate(DesktopUpdate Header,
    IReadOnlyList<DecodedDesktopPatch> Patches);

/// <summary>
/// Validates a screen update and decodes either the full frame or each changed
/// region into Bgr32 pixels.
/// </summary>
public static class DesktopTileDecoder
{
    /// <summary>Aceita um quadro completo ou um conjunto de recortes.</summary>
    public static DecodedDesktopUpdate Decode(DesktopUpdate update)
    {
        // Header limits are a size of up to 1920x1080, a StreamId of 1 to 64 characters, a
        // Sequence of at least 1 and at most 100 patches. Patches must be non-null even when
        // FullData is sent.
        if (update.Encoding != DesktopTileEncoder.Protocol || update.Width is < 1 or > 1920 ||
            update.Height is < 1 or > 1080 || string.IsNullOrEmpty(update.StreamId) ||
            update.StreamId.Length > 64 || update.Sequence < 1 || update.Patches is null ||
            update.Patches.Count > 100)
            throw new InvalidDataException("Quadro inválido.");
        var patches = new List<DecodedDesktopPatch>();
        // When FullData is present, Patches is not read, and the result holds exactly one region
        // at (0,0).
        if (update.FullData is not null)
            patches.Add(DecodeImage(0, 0, update.Width, update.Height, update.FullData));
        else foreach (var patch in update.Patches)
        {
            // Each side of a patch must be 1 to 256 pixels and the patch must lie fully inside the
            // screen. Both widths are already bounded, so Width - patch.Width cannot overflow. For
            // example, a 1920-wide screen and a 256-wide patch allow X up to 1664.
            if (patch.X < 0 || patch.Y < 0 || patch.Width is < 1 or > 256 || patch.Height is < 1 or > 256 ||
                patch.X > update.Width - patch.Width || patch.Y > update.Height - patch.Height)
                throw new InvalidDataException("Região fora da tela.");
            patches.Add(DecodeImage(patch.X, patch.Y, patch.Width, patch.Height, patch.Data));
        }
        return new DecodedDesktopUpdate(update, patches);
    }

    private static DecodedDesktopPatch DecodeImage(int x, int y, int w, int h, string data)
    {
        // Caps the base64 text length before the decoded byte array is allocated.
        if (data.Length > 810_000)
            throw new InvalidDataException("Imagem muito grande.");
        using var stream = new MemoryStream(FromBase64String(data));
        // OnLoad reads the whole image before the using stream is disposed. Only the first frame
        // is used.
        var frame = BitmapDecoder.Create(stream,
            BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        if (frame.PixelWidth != w || frame.PixelHeight != h)
            throw new InvalidDataException("Dimensões da região divergentes.");
        var converted = new FormatConvertedBitmap(frame, PixelFormats.Bgr32, null, 0);
        // The stride is w*4 because Bgr32 takes 4 bytes per pixel, so a 256x256 patch needs
        // 262,144 bytes.
        var pixels = new byte[w * h * 4];
        converted.CopyPixels(pixels, w * 4, 0);
        return new DecodedDesktopPatch(new Int32Rect(x, y, w, h), pixels);
    }
}
