namespace LanleVex.Desktop.Services;

/// <summary>One captured screen in Bgr32, scaled to Width × Height from the monitor's SourceWidth × SourceHeight.</summary>
public sealed record DesktopPixels(byte[] Data, int Width, int Height, int SourceWidth, int SourceHeight);

/// <summary>A changed region of the screen, encoded as base64 image data.</summary>
public sealed record DesktopPatch(int X, int Y, int Width, int Height, string Data);

/// <summary>A monitor of the customer's virtual screen, in virtual-screen pixels.</summary>
public sealed record DesktopMonitor(string Id, int Number, bool Primary, string Label, int Left, int Top, int Width, int Height);

public static class DesktopMonitors
{
    /// <summary>The monitor with the given id; else the primary one; else the first.</summary>
    public static DesktopMonitor? Select(IReadOnlyList<DesktopMonitor> monitors, string? selectedId) =>
        monitors.FirstOrDefault(monitor => monitor.Id == selectedId)
        ?? monitors.FirstOrDefault(monitor => monitor.Primary)
        ?? monitors.FirstOrDefault();
}
