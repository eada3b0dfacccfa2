// TEMPORARY scaffold: each type here is replaced by its real file; this file is deleted.
namespace LanleVex.Shared { public static class Localizer { public static string Format(string key, params object?[] args) => throw new NotImplementedException(); } }
namespace LanleVex.Desktop.Services
{
    public sealed class DesktopPixelCapture : IDisposable
    {
        public DesktopPixels? Capture(int maxWidth, int maxHeight, DesktopMonitor? monitor) => throw new NotImplementedException();
        public void Dispose() => throw new NotImplementedException();
    }
}
namespace LanleVex.Desktop { public partial class MainWindow { private sealed class RemoteDesktopService { } } }
