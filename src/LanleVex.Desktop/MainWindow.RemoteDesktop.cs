using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LanleVex.Desktop.Services;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using WinFormsScreen = System.Windows.Forms.Screen;

namespace LanleVex.Desktop;

public partial class MainWindow
{
    private static bool MatchesDisplayInput(DesktopDisplayState? display, string displayKey) =>
        display is null || display.Key == displayKey;

    private void LogEvent(string text)
    {
        QuickStatusText.Text = "  " + text;
        QuickStatusText.Foreground = (Brush)FindResource("Warning");
    }

    private static string CanonicalErrorCode(Exception exception) =>
        $"{exception.GetType().Name.Replace("Exception", "", StringComparison.Ordinal)}-{exception.HResult:X8}";

    /// <summary>The customer's screen and input: capture for the technician and the technician's mouse and keyboard.</summary>
    private sealed class RemoteDesktopService
    {
        private const uint MouseMove = 0x0001, MouseWheel = 0x0800, MouseVirtualDesk = 0x4000, MouseAbsolute = 0x8000;
        private const uint KeyExtended = 0x0001, KeyUp = 0x0002;
        private static readonly TimeSpan LocalInputCooldown = TimeSpan.FromMilliseconds(400);
        private readonly object _gate = new();
        private readonly DesktopPixelCapture _primary = new();
        private readonly PressedMouseButtons _buttons = new();
        private readonly HashSet<int> _keys = [];
        private uint _lastInjectedAt;

        public sealed record CapturedScreen(string Data, int Width, int Height, int SourceWidth, int SourceHeight, string Format);

        /// <summary>The local user moved the mouse or typed within the cool-down, apart from our own injected input.</summary>
        public bool IsInteracting
        {
            get
            {
                var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
                if (!GetLastInputInfo(ref info)) return false;
                return (uint)Environment.TickCount - info.Time < LocalInputCooldown.TotalMilliseconds
                    && (int)(info.Time - Volatile.Read(ref _lastInjectedAt)) > 40;
            }
        }

        public CapturedScreen CapturePrimaryScreen(int maxWidth, int maxHeight, long jpegQuality, bool lossless)
        {
            DesktopPixels pixels;
            lock (_primary) pixels = _primary.Capture(maxWidth, maxHeight, null) ?? throw new InvalidOperationException("Tela principal indisponível.");
            var image = BitmapSource.Create(pixels.Width, pixels.Height, 96, 96, PixelFormats.Bgr32, null, pixels.Data, pixels.Width * 4);
            image.Freeze();
            BitmapEncoder encoder = lossless ? new PngBitmapEncoder() : new JpegBitmapEncoder { QualityLevel = (int)Math.Clamp(jpegQuality, 1, 100) };
            encoder.Frames.Add(BitmapFrame.Create(image));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            return new(Convert.ToBase64String(stream.ToArray()), pixels.Width, pixels.Height, pixels.SourceWidth, pixels.SourceHeight,
                lossless ? "PNG · sem perda" : $"JPEG {jpegQuality}");
        }

        public async Task CaptureRegionFramesAsync(CaptureProfile profile, HostDisplayContext display,
            Func<DesktopPixels, (double CaptureMs, string Method), Task> onFrame, DesktopFrameWindow window, CancellationToken token)
        {
            using var capture = new AdaptiveDesktopCapture();
            while (true)
            {
                await window.WaitForCapacityAsync(token);
                var started = Stopwatch.GetTimestamp();
                var monitors = WinFormsScreen.AllScreens.OrderBy(screen => screen.Bounds.Left).ThenBy(screen => screen.Bounds.Top)
                    .Select((screen, index) => new DesktopMonitor(screen.DeviceName, index + 1, screen.Primary,
                        $"Tela {index + 1}{(screen.Primary ? " (principal)" : "")} · {screen.Bounds.Width} × {screen.Bounds.Height}",
                        screen.Bounds.Left, screen.Bounds.Top, screen.Bounds.Width, screen.Bounds.Height)).ToArray();
                var selected = DesktopMonitors.Select(monitors, display.MonitorId);
                var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{selected?.Id}|{string.Join(";", monitors)}")), 0, 8);
                if (display.State?.Key != key) display.State = new DesktopDisplayState(key, display.Request, selected?.Id ?? "", monitors);
                var frame = capture.Capture(profile.MaxWidth, profile.MaxHeight, selected);
                var elapsed = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
                if (frame is not null) await onFrame(frame, (elapsed, capture.Method));
                await Task.Delay(Math.Max(8, profile.FrameDelayMs - (int)Stopwatch.GetElapsedTime(started).TotalMilliseconds), token);
            }
        }

        /// <summary>Applies a pointer event at the 0..1 point of the monitor; false while the local user has the mouse or keyboard.</summary>
        public bool ApplyMouse(string action, double x, double y, string button, int delta, DesktopMonitor? monitor, IReadOnlyList<DesktopMonitor>? monitors)
        {
            lock (_gate)
            {
                var release = action == "up" && _buttons.Release(button);
                if (!release && IsInteracting) return false;
                if (action == "up" && !release || action == "down" && !_buttons.Press(button)) return true;
                var screen = monitor is null ? WinFormsScreen.PrimaryScreen?.Bounds ?? default
                    : new Drawing.Rectangle(monitor.Left, monitor.Top, monitor.Width, monitor.Height);
                var desktop = monitors is { Count: > 0 }
                    ? Drawing.Rectangle.FromLTRB(monitors.Min(m => m.Left), monitors.Min(m => m.Top), monitors.Max(m => m.Left + m.Width), monitors.Max(m => m.Top + m.Height))
                    : Forms.SystemInformation.VirtualScreen;
                var pointX = screen.Left + Math.Clamp(x, 0, 1) * Math.Max(0, screen.Width - 1);
                var pointY = screen.Top + Math.Clamp(y, 0, 1) * Math.Max(0, screen.Height - 1);
                SendMouse(
                    (int)Math.Round((pointX - desktop.Left) * 65535 / Math.Max(1, desktop.Width - 1)),
                    (int)Math.Round((pointY - desktop.Top) * 65535 / Math.Max(1, desktop.Height - 1)),
                    MouseMove | MouseAbsolute | MouseVirtualDesk | action switch
                    {
                        "down" => ButtonFlag(button, false),
                        "up" => ButtonFlag(button, true),
                        "wheel" => MouseWheel,
                        _ => 0u
                    },
                    action == "wheel" ? delta : 0);
                return true;
            }
        }

        /// <summary>Presses or lifts a virtual key; false while the local user has the mouse or keyboard.</summary>
        public bool ApplyKey(int virtualKey, bool isDown)
        {
            lock (_gate)
            {
                var release = !isDown && _keys.Remove(virtualKey);
                if (!release && IsInteracting) return false;
                if (virtualKey is < 1 or > 254) return true;
                if (isDown) _keys.Add(virtualKey);
                SendKey(virtualKey, isDown);
                return true;
            }
        }

        public void ReleasePressedInputs()
        {
            lock (_gate)
            {
                foreach (var key in _keys) SendKey(key, false);
                _keys.Clear();
                foreach (var button in _buttons.ReleaseAll()) SendMouse(0, 0, ButtonFlag(button, true), 0);
            }
        }

        private static uint ButtonFlag(string button, bool up) => button switch
        {
            "left" => up ? 0x0004u : 0x0002u,
            "right" => up ? 0x0010u : 0x0008u,
            _ => up ? 0x0040u : 0x0020u
        };

        private void SendMouse(int x, int y, uint flags, int data) =>
            Send(new Input { Type = 0, Data = new InputData { Mouse = new MouseInput { X = x, Y = y, Data = data, Flags = flags } } });

        private void SendKey(int virtualKey, bool isDown) =>
            Send(new Input
            {
                Type = 1,
                Data = new InputData
                {
                    Keyboard = new KeyboardInput
                    {
                        Key = (ushort)virtualKey,
                        Scan = (ushort)MapVirtualKey((uint)virtualKey, 0),
                        Flags = (isDown ? 0 : KeyUp) | (virtualKey is >= 0x21 and <= 0x28 or 0x2D or 0x2E or 0x5B or 0x5C or 0x5D or 0x6F or 0x90 or 0xA3 or 0xA5 ? KeyExtended : 0)
                    }
                }
            });

        private void Send(Input input)
        {
            SendInput(1, [input], Marshal.SizeOf<Input>());
            Volatile.Write(ref _lastInjectedAt, (uint)Environment.TickCount);
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint SendInput(uint count, Input[] inputs, int size);

        [DllImport("user32.dll")]
        private static extern uint MapVirtualKey(uint code, uint mapType);

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LastInputInfo info);

        private struct LastInputInfo
        {
            public uint Size;
            public uint Time;
        }

        private struct Input
        {
            public uint Type;
            public InputData Data;
        }

        [StructLayout(LayoutKind.Explicit)]
        private struct InputData
        {
            [FieldOffset(0)] public MouseInput Mouse;
            [FieldOffset(0)] public KeyboardInput Keyboard;
        }

#pragma warning disable CS0649 // Time and ExtraInfo stay zero: Windows stamps the injected event itself.
        private struct MouseInput
        {
            public int X;
            public int Y;
            public int Data;
            public uint Flags;
            public uint Time;
            public nint ExtraInfo;
        }

        private struct KeyboardInput
        {
            public ushort Key;
            public ushort Scan;
            public uint Flags;
            public uint Time;
            public nint ExtraInfo;
        }
#pragma warning restore CS0649
    }
}
