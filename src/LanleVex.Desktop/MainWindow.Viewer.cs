/*
 * Handles the technician's side of a remote support session: each session ID maps to one viewer (a
 * tab holding the remote screen, a toolbar, status lines and a chat panel), stored in
 * _viewerSessions, plus an optional socket in _sessionConnections. Incoming frames are decoded,
 * shown, and used to update the frame-rate readout and the recent-connection thumbnail. Mouse and
 * keyboard events on the image are mapped to normalized coordinates or virtual keys and sent over
 * the session socket, tagged with the key of the display being shown. Display switches follow a
 * request/answer handshake. Chat, snapshots, fullscreen and session teardown work through the same
 * session ID.
 */
using System.Windows;
using Microsoft.Win32;
using MediaColor = System.Windows.Media.Color;
using MediaPoint = System.Windows.Point;
using LanleVex.Desktop.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LanleVex.Desktop.Services;

namespace LanleVex.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Reads the base64 "data" field and decodes it into a frozen bitmap. OnLoad makes EndInit read
    /// the whole stream at once, so disposing the MemoryStream when the method returns does not
    /// break the image. Freeze makes the bitmap read-only.
    /// </summary>
    private static BitmapImage DecodeRemoteFrame(JsonElement payload)
    {
        var bytes = Convert.FromBase64String(PayloadString(payload, "data"));
        using var stream = new MemoryStream(bytes);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Bad input only drops this one frame. Invalid base64 raises FormatException, and an
    /// undecodable image raises NotSupportedException or IOException, so the next frame is still
    /// processed.
    /// </summary>
    private void ShowRemoteFrame(string sessionId, JsonElement payload)
    {
        try
        {
            PresentRemoteFrame(sessionId, payload, DecodeRemoteFrame(payload));
        }
        catch (Exception exception) when (
            exception is FormatException or IOException or NotSupportedException or ArgumentException)
        {
            // Continua a ler os próximos quadros. Um quadro corrompido não
            // deve encerrar a conexão nem interromper a sessão de suporte.
        }
    }

    /// <summary>
    /// Shows a decoded frame in the session's tab. It does nothing once the viewer is gone or the
    /// window is closing. Each frame hides the status overlay that SetViewerStatus made visible,
    /// and it records the pixel size used for native scaling.
    /// </summary>
    private void PresentRemoteFrame(string sessionId, JsonElement payload, BitmapSource bitmap)
    {
        if (!_viewerSessions.TryGetValue(sessionId, out var viewer) || _closing)
        {
            return;
        }

        FinishConnectionPopup(sessionId);

        viewer.Image.Source = bitmap;
        viewer.Overlay.Visibility = Visibility.Collapsed;
        viewer.LastFrameWidth = bitmap.PixelWidth;
        viewer.LastFrameHeight = bitmap.PixelHeight;

        // In native-scale mode, the layout is recomputed from the new frame size so a resolution
        // change on the remote side is followed at once.
        if (viewer.NativeScale)
        {
            ApplyViewerScale(viewer);
        }

        // Frames are counted in windows of at least one second. A default start time marks the
        // first frame after a reset. Example: 45 frames arriving over 1.5 s round to 30 updates
        // per second, and the counter and window then restart from this frame.
        viewer.FrameCount++;
        var now = DateTime.UtcNow;
        if (viewer.FrameWindowStarted == default)
        {
            viewer.FrameWindowStarted = now;
        }
        var elapsed = now - viewer.FrameWindowStarted;
        if (elapsed >= TimeSpan.FromSeconds(1))
        {
            // Math.Max keeps the readout at 1 or higher even when only a few frames arrive over a
            // long gap.
            var framesPerSecond = Math.Max(1, (int)Math.Round(viewer.FrameCount / elapsed.TotalSeconds));

            // The delay is shown only when the payload has a parseable "capturedAt" string. Clock
            // skew that gives a negative difference is clamped to 0, which then leaves the delay
            // out of the text.
            long captureDelayMs = 0;
            if (payload.TryGetProperty("capturedAt", out var captured) &&
                captured.ValueKind == JsonValueKind.String &&
                DateTimeOffset.TryParse(captured.GetString(), out var capturedAt))
            {
                captureDelayMs = Math.Max(0, (long)(DateTimeOffset.UtcNow - capturedAt).TotalMilliseconds);
            }

            viewer.PerformanceStatus.Text = captureDelayMs > 0
                ? $"{bitmap.PixelWidth} × {bitmap.PixelHeight} · {PayloadString(payload, "format")} · {framesPerSecond} atualizações/s · atraso {captureDelayMs} ms"
                : $"{bitmap.PixelWidth} × {bitmap.PixelHeight} · {PayloadString(payload, "format")} · {framesPerSecond} atualizações/s";
            viewer.PerformanceStatus.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromRgb(0x70, 0xe2, 0xc2));
            viewer.FrameCount = 0;
            viewer.FrameWindowStarted = now;
        }

        // A miniatura das conexões recentes é atualizada no máximo a cada 2 segundos.
        var recent = _recentConnections.FirstOrDefault(item => item.SessionId == sessionId);
        // A missing recent entry is skipped. Otherwise the 2-second check compares against the
        // last thumbnail time, so at most one re-render of the recent list happens per 2 s per
        // session.
        if (recent is not null && now - recent.LastThumbnailUpdateUtc >= TimeSpan.FromSeconds(2))
        {
            recent.Thumbnail = bitmap;
            recent.LastThumbnailUpdateUtc = now;
            RenderRecentConnections();
        }

        CloudStatusText.Text = "●  Tela remota ao vivo";
        CloudStatusText.Foreground = (System.Windows.Media.Brush)FindResource("Success");
    }

    /// <summary>
    /// Applies a session state to the viewer and shows the overlay with the status text. The next
    /// frame hides the overlay again. Blank or unknown session IDs are ignored.
    /// </summary>
    private void SetViewerStatus(string sessionId, string status, bool active)
    {
        if (string.IsNullOrWhiteSpace(sessionId) ||
            !_viewerSessions.TryGetValue(sessionId, out var viewer))
        {
            return;
        }

        viewer.Active = active;
        if (viewer.ObserveButton is not null)
        {
            // Observe, send/request file and clipboard each need the session to be active and the
            // matching permission string ("control", "files", "clipboard") from the set
            // OpenOrUpdateViewer stored.
            viewer.ObserveButton.IsEnabled = active && viewer.Permissions.Contains("control");
        }
        if (!active)
        {
            // An inactive session stops its region receiver right away, so no more partial updates
            // are applied to a closed session.
            StopRegionReceiver(sessionId);
        }
        viewer.StatusText.Text = status;
        viewer.StatusDetail.Text = active
            ? "A sessão continua protegida."
            : "Você pode fechar esta aba ou iniciar outra conexão.";
        viewer.Overlay.Visibility = Visibility.Visible;
        viewer.SendFileButton.IsEnabled = active && viewer.Permissions.Contains("files");
        // The request-file button copies the send-file state, so both follow the "files"
        // permission together.
        viewer.RequestFileButton.IsEnabled = viewer.SendFileButton.IsEnabled;
        viewer.ClipboardButton.IsEnabled = active && viewer.Permissions.Contains("clipboard");
    }

    /// <summary>
    /// Shows the paused-control notice for 1200 ms. After the delay the viewer is looked up again,
    /// because the tab may have been closed in the meantime, and only a viewer still present is
    /// cleared.
    /// </summary>
    private async Task ShowControlBusyAsync(string sessionId)
    {
        if (!_viewerSessions.TryGetValue(sessionId, out var viewer))
        {
            return;
        }

        viewer.ControlStatus.Text = "● Cliente usando o mouse — controle pausado";
        await Task.Delay(TimeSpan.FromMilliseconds(1200));

        if (_viewerSessions.TryGetValue(sessionId, out viewer))
        {
            viewer.ControlStatus.Text = "";
        }
    }

    /// <summary>
    /// Quality mode comes from the selected item's Tag, with "balanced" as the fallback. The
    /// ComboBox Tag carries the session ID.
    /// </summary>
    private async void ViewerQuality_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox { Tag: string sessionId, SelectedItem: ComboBoxItem item })
        {
            return;
        }

        var mode = item.Tag?.ToString() ?? "balanced";
        if (_viewerSessions.TryGetValue(sessionId, out var viewer))
        {
            viewer.SelectedQuality = mode;
            viewer.PerformanceStatus.Text = mode switch
            {
                "performance" => "●  Modo rápido — priorizando resposta",
                "quality" => "●  Modo nítido — priorizando imagem",
                "fullhd" => "●  Modo Full HD — 1080p",
                _ => "●  Modo equilibrado"
            };
        }

        // A new screen request is sent only when the viewer exists and its socket is open.
        // Otherwise only the stored mode and label change, and that mode is picked up by the next
        // RequestViewerDisplayAsync.
        if (viewer is not null &&
            _sessionConnections.TryGetValue(sessionId, out var connection) &&
            connection.State == WebSocketState.Open)
        {
            try
            {
                await RequestViewerDisplayAsync(viewer);
            }
            catch (WebSocketException)
            {
                // The session stays active (true): only the quality change failed, not the
                // session.
                SetViewerStatus(sessionId, "Não foi possível alterar a qualidade agora.", true);
            }
        }
    }

    private async void SaveViewerSnapshot_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string sessionId } &&
            _viewerSessions.TryGetValue(sessionId, out var viewer))
        {
            await CaptureViewerSnapshotAsync(viewer, false);
        }
    }

    /// <summary>
    /// Saves the frame currently on screen as PNG. Without an image yet it returns silently, and
    /// cancelling the dialog writes nothing and makes no audit entry.
    /// </summary>
    private async Task CaptureViewerSnapshotAsync(ViewerSession viewer, bool quick)
    {
        var sessionId = viewer.SessionId;
        if (viewer.Image.Source is not BitmapSource image)
        {
            return;
        }

        // Characters not allowed in file names become '_', so a target "PC:01" gives a default
        // name like LanleVex-PC_01-<local timestamp>.png.
        var safeTarget = string.Concat(viewer.Target.Select(character =>
            Path.GetInvalidFileNameChars().Contains(character) ? '_' : character));
        var dialog = new SaveFileDialog
        {
            Title = "Salvar captura do atendimento",
            FileName = $"LanleVex-{safeTarget}-{DateTime.Now:yyyyMMdd-HHmmss}.png",
            Filter = "Imagem PNG (*.png)|*.png",
            AddExtension = true,
            DefaultExt = ".png"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            await using var stream = new FileStream(
                dialog.FileName, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
            encoder.Save(stream);
            UpdateFileStatus(sessionId, $"Captura salva: {Path.GetFileName(dialog.FileName)}");
            // The audit entry is written only after the file was saved. If no one is logged in,
            // "Técnico" is used as the actor.
            await WriteAuditAsync(_login?.User.Name ?? "Técnico", "Salvou captura da sessão", viewer.Target, "PNG local");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            UpdateFileStatus(sessionId, "Não foi possível salvar a captura no local escolhido.");
        }
    }

    /// <summary>
    /// Makes the tab strip visible (it is collapsed when empty) and brings the session's tab
    /// forward. Unknown IDs are ignored.
    /// </summary>
    private void SelectViewer(string sessionId)
    {
        if (!_viewerSessions.TryGetValue(sessionId, out var viewer))
        {
            return;
        }

        ViewerTabs.Visibility = Visibility.Visible;
        ViewerTabs.SelectedItem = viewer.Tab;
    }

    private void SessionsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SessionsList.SelectedItem is SessionRow session)
        {
            SelectViewer(session.Id);
        }
    }

    /// <summary>
    /// Focusing the image on tab change makes key presses go to that session's PreviewKeyDown
    /// handler.
    /// </summary>
    private void ViewerTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ViewerTabs.SelectedItem is TabItem { Tag: string sessionId } &&
            _viewerSessions.TryGetValue(sessionId, out var activeViewer))
        {
            activeViewer.Image.Focus();
        }
    }

    private async void EndViewerSession_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string sessionId })
        {
            await EndSessionAsync(sessionId);
        }
    }

    /// <summary>
    /// Ends the session first if a connection is still registered, then removes the tab. The viewer
    /// is removed even when the session had already ended.
    /// </summary>
    private async void CloseViewerTab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string sessionId })
        {
            return;
        }

        if (_sessionConnections.ContainsKey(sessionId))
        {
            await EndSessionAsync(sessionId);
        }

        RemoveViewer(sessionId);
    }

    /// <summary>
    /// Removing the connection from the map first means later input and chat calls for this ID find
    /// no socket. "session.end" is sent only on an open socket, and send failures are ignored so
    /// local cleanup still runs.
    /// </summary>
    private async Task EndSessionAsync(string sessionId)
    {
        if (_sessionConnections.Remove(sessionId, out var connection) &&
            connection.State == WebSocketState.Open)
        {
            try
            {
                await connection.SendAsync(new { type = "session.end", sessionId });
            }
            catch (WebSocketException) { }
        }

        StopHostCapture(sessionId);
        RemoveSession(sessionId);
        SetViewerStatus(sessionId, "Sessão encerrada com segurança.", false);
        // The audit records only the first 8 characters of the ID. Math.Min keeps shorter IDs from
        // throwing, for example a 5-character ID is logged whole.
        await WriteAuditAsync(_login?.User.Name ?? "Usuário", "Encerrou sessão remota", sessionId[..Math.Min(8, sessionId.Length)], "Finalizada");
    }

    /// <summary>
    /// The region receiver is stopped even when no viewer exists. Closing the fullscreen window
    /// first runs its Closed handler, which puts ContentRoot back in the tab before the tab is
    /// removed.
    /// </summary>
    private void RemoveViewer(string sessionId)
    {
        StopRegionReceiver(sessionId);
        if (!_viewerSessions.Remove(sessionId, out var viewer))
        {
            return;
        }

        viewer.FullscreenWindow?.Close();
        ViewerTabs.Items.Remove(viewer.Tab);
        // The tab strip collapses when its last tab is removed.
        ViewerTabs.Visibility = ViewerTabs.Items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Sends pointer moves at most every 16 ms, about 60 per second. Moves inside the image that
    /// fall on the letterbox bars, or come before any frame, are not sent.
    /// </summary>
    private void ViewerImage_MouseMove(object sender, MouseEventArgs e)
    {
        if (sender is not Image { Tag: ViewerSession viewer } image ||
            !CanControlViewer(viewer))
        {
            return;
        }

        var point = e.GetPosition(image);
        Canvas.SetLeft(viewer.RemoteCursor, point.X);
        Canvas.SetTop(viewer.RemoteCursor, point.Y);
        viewer.RemoteCursor.Visibility = Visibility.Collapsed;

        if (DateTime.UtcNow - viewer.LastMouseSentAt < TimeSpan.FromMilliseconds(16))
        {
            return;
        }

        if (!TryNormalizePointer(image, point, out var x, out var y))
        {
            return;
        }
        // The last normalized point is kept so MouseUp can reuse it when the release happens
        // outside the picture.
        viewer.LastMouseSentAt = DateTime.UtcNow;
        viewer.LastPointerX = x;
        viewer.LastPointerY = y;
        // Moves are sent with coalesce set, under a per-session key, and the returned task is not
        // awaited.
        _ = SendViewerInputAsync(
            viewer.SessionId,
            "input.mouse",
            new { action = "move", x, y, button = "", delta = 0 },
            coalesce: true);
    }

    private static void ViewerImage_MouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is Image { Tag: ViewerSession viewer })
        {
            viewer.RemoteCursor.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// When Press returns false, the event is consumed and no "down" is sent. Otherwise the image
    /// takes keyboard focus and captures the mouse, so the matching MouseUp reaches this handler
    /// even if the pointer leaves the image.
    /// </summary>
    private void ViewerImage_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Image { Tag: ViewerSession viewer } image ||
            !CanControlViewer(viewer))
        {
            return;
        }

        if (!TryNormalizePointer(image, e.GetPosition(image), out var x, out var y))
        {
            return;
        }

        if (!viewer.MouseButtons.Press(MouseButtonName(e.ChangedButton)))
        {
            e.Handled = true;
            return;
        }

        Keyboard.Focus(image);
        image.CaptureMouse();
        viewer.LastPointerX = x;
        viewer.LastPointerY = y;
        _ = SendViewerInputAsync(viewer.SessionId, "input.mouse", new
        {
            action = "down",
            x,
            y,
            button = MouseButtonName(e.ChangedButton),
            delta = 0
        });
        e.Handled = true;
    }

    /// <summary>
    /// Release must succeed on the button-state tracker, so an up without a tracked down is
    /// consumed and not sent. An up outside the picture still goes out, using the last pointer
    /// position.
    /// </summary>
    private void ViewerImage_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Image { Tag: ViewerSession viewer } image ||
            !CanControlViewer(viewer))
        {
            return;
        }

        if (!viewer.MouseButtons.Release(MouseButtonName(e.ChangedButton)))
        {
            e.Handled = true;
            return;
        }

        if (!TryNormalizePointer(image, e.GetPosition(image), out var x, out var y))
        {
            x = viewer.LastPointerX;
            y = viewer.LastPointerY;
        }
        _ = SendViewerInputAsync(viewer.SessionId, "input.mouse", new
        {
            action = "up",
            x,
            y,
            button = MouseButtonName(e.ChangedButton),
            delta = 0
        });

        // Capture is held until all three buttons are up, so releasing one button while another is
        // still held keeps the drag going.
        if (e.LeftButton == MouseButtonState.Released &&
            e.RightButton == MouseButtonState.Released &&
            e.MiddleButton == MouseButtonState.Released)
        {
            image.ReleaseMouseCapture();
        }
        e.Handled = true;
    }

    /// <summary>
    /// Toggles fullscreen. A second click closes the window, and its Closed handler does all of the
    /// restore work.
    /// </summary>
    private void ToggleViewerFullscreen_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string sessionId } ||
            !_viewerSessions.TryGetValue(sessionId, out var viewer))
        {
            return;
        }

        if (viewer.FullscreenWindow is not null)
        {
            viewer.FullscreenWindow.Close();
            return;
        }

        // ContentRoot can have only one visual parent. The tab shows a placeholder message while
        // the same ContentRoot is moved into the borderless, maximized window.
        viewer.Tab.Content = new Border
        {
            Height = 180,
            Background = (System.Windows.Media.Brush)FindResource("Slate100"),
            CornerRadius = new CornerRadius(14),
            Child = new TextBlock
            {
                Text = "A visualização está aberta em tela cheia.\nUse Esc ou ‘Sair da tela cheia’ para voltar.",
                Foreground = (System.Windows.Media.Brush)FindResource("Slate500"),
                FontSize = 14,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            }
        };

        var fullscreen = new Window
        {
            Title = $"LanleVex — {viewer.Target}",
            Icon = Icon,
            Background = System.Windows.Media.Brushes.Black,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            WindowState = WindowState.Maximized,
            Content = viewer.ContentRoot
        };
        viewer.FullscreenWindow = fullscreen;
        viewer.FullscreenButton.Content = "↙  Sair da tela cheia";

        // Esc and F11 are caught in the preview phase, before the image's own key handler, so they
        // close fullscreen instead of being sent to the remote machine.
        fullscreen.PreviewKeyDown += (_, args) =>
        {
            if (args.Key is Key.Escape or Key.F11)
            {
                args.Handled = true;
                fullscreen.Close();
            }
        };
        // Content is set to null before ContentRoot goes back into the tab, which frees it from
        // its fullscreen parent. The main window is then activated and the session's tab selected.
        fullscreen.Closed += (_, _) =>
        {
            fullscreen.Content = null;
            viewer.Tab.Content = viewer.ContentRoot;
            viewer.FullscreenWindow = null;
            viewer.FullscreenButton.Content = "⛶  Tela cheia";
            SetViewerFocus(viewer, false);
            Activate();
            SelectViewer(viewer.SessionId);
        };
        fullscreen.Show();
        SetViewerFocus(viewer, true);
        Keyboard.Focus(viewer.Image);
    }

    /// <summary>
    /// The raw WPF wheel delta (for example 120 per notch) is passed as is. Scrolls over the
    /// letterbox bars are ignored.
    /// </summary>
    private void ViewerImage_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not Image { Tag: ViewerSession viewer } image ||
            !CanControlViewer(viewer) ||
            !TryNormalizePointer(image, e.GetPosition(image), out var x, out var y))
        {
            return;
        }

        _ = SendViewerInputAsync(viewer.SessionId, "input.mouse", new
        {
            action = "wheel",
            x,
            y,
            button = "",
            delta = e.Delta
        });
        e.Handled = true;
    }

    /// <summary>
    /// When Alt is held, WPF reports Key.System and puts the real key in SystemKey, so that key is
    /// used to get the Win32 virtual-key code. Handling the event keeps Tab, arrows and similar
    /// keys from moving focus inside the viewer.
    /// </summary>
    private void ViewerImage_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not Image { Tag: ViewerSession viewer } ||
            !CanControlViewer(viewer))
        {
            return;
        }

        var key = KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
        viewer.PressedKeys.Add(key);
        _ = SendViewerInputAsync(viewer.SessionId, "input.key", new { key, pressed = true });
        e.Handled = true;
    }

    private void ViewerImage_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        if (sender is not Image { Tag: ViewerSession viewer } ||
            !CanControlViewer(viewer))
        {
            return;
        }

        var key = KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
        // The key is removed from PressedKeys, which keeps that set limited to keys currently held
        // on the remote side.
        viewer.PressedKeys.Remove(key);
        _ = SendViewerInputAsync(viewer.SessionId, "input.key", new { key, pressed = false });
        e.Handled = true;
    }

    /// <summary>
    /// Wraps an input event as {type, sessionId, payload} and sends it only on an open socket. The
    /// payload first gets the current displayKey. WebSocket failures are dropped, so a broken
    /// connection loses input silently instead of raising errors from the fire-and-forget callers.
    /// </summary>
    private async Task SendViewerInputAsync(
        string sessionId,
        string type,
        object payload,
        bool coalesce = false)
    {
        if (!_sessionConnections.TryGetValue(sessionId, out var connection) ||
            connection.State != WebSocketState.Open)
        {
            return;
        }

        try
        {
            payload = AddDisplayToInput(sessionId, payload);
            if (coalesce)
            {
                await connection.SendLatestControlAsync($"mouse:{sessionId}", new
                {
                    type,
                    sessionId,
                    payload
                });
                return;
            }

            // Before a non-coalesced mouse event is sent, ClearLatestControl is called on the key
            // that moves use.
            if (type == "input.mouse")
            {
                connection.ClearLatestControl($"mouse:{sessionId}");
            }

            await connection.SendAsync(new { type, sessionId, payload });
        }
        catch (WebSocketException) { }
    }

    /// <summary>
    /// Converts a point in the image control into 0–1 coordinates over the bitmap. Example: a
    /// 1000×500 control showing 1920×1080 gives scale min(0.521, 0.463) = 0.463, a rendered size of
    /// 888.9×500 and a left offset of 55.6, so the point (500, 250) maps to (0.5, 0.5). It returns
    /// false with no frame or zero size.
    /// </summary>
    private static bool TryNormalizePointer(
        Image image,
        MediaPoint point,
        out double x,
        out double y)
    {
        x = y = 0;
        if (image.Source is not BitmapSource source ||
            image.ActualWidth <= 0 ||
            image.ActualHeight <= 0)
        {
            return false;
        }

        // A imagem usa Uniform; portanto precisamos descontar as bordas
        // pretas introduzidas pelo letterboxing antes de calcular o ponto.
        var scale = Math.Min(image.ActualWidth / source.PixelWidth,
            image.ActualHeight / source.PixelHeight);
        var renderedWidth = source.PixelWidth * scale;
        var renderedHeight = source.PixelHeight * scale;
        var offsetX = (image.ActualWidth - renderedWidth) / 2;
        var offsetY = (image.ActualHeight - renderedHeight) / 2;
        if (point.X < offsetX || point.X > offsetX + renderedWidth ||
            point.Y < offsetY || point.Y > offsetY + renderedHeight)
        {
            return false;
        }

        // Clamp guards against rounding pushing the value just outside 0–1 on the exact edge.
        x = Math.Clamp((point.X - offsetX) / renderedWidth, 0.0, 1.0);
        y = Math.Clamp((point.Y - offsetY) / renderedHeight, 0.0, 1.0);
        return true;
    }

    /// <summary>
    /// Any button other than right or middle, including X buttons, is reported as "left".
    /// </summary>
    private static string MouseButtonName(MouseButton button) => button switch
    {
        MouseButton.Right => "right",
        MouseButton.Middle => "middle",
        _ => "left"
    };

    /// <summary>
    /// Toggles the session chat panel. Opening it resets the unread counter and button caption,
    /// focuses input and hides the pop-up notice only if that notice belongs to this session.
    /// </summary>
    private void ToggleViewerChat_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string sessionId } ||
            !_viewerSessions.TryGetValue(sessionId, out var viewer))
        {
            return;
        }

        viewer.ChatPanel.Visibility = viewer.ChatPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;

        if (viewer.ChatPanel.Visibility == Visibility.Visible)
        {
            viewer.UnreadChatMessages = 0;
            viewer.ChatButton.Content = "Chat";
            viewer.ChatInput.Focus();
            HideChatNotification(sessionId);
        }
    }

    private async void SendViewerChat_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string sessionId })
        {
            await SendViewerChatAsync(sessionId);
        }
    }

    /// <summary>
    /// The TextBox DataContext carries the session ID. Enter is marked handled so it sends the
    /// message instead of being typed into the box.
    /// </summary>
    private async void ViewerChatInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox { DataContext: string sessionId })
        {
            return;
        }

        e.Handled = true;
        await SendViewerChatAsync(sessionId);
    }

    /// <summary>
    /// Needs both a viewer and a registered connection. Input is cleared before the send, and on a
    /// WebSocket failure the text is put back so nothing is lost. The bubble is added only after a
    /// successful send.
    /// </summary>
    private async Task SendViewerChatAsync(string sessionId)
    {
        if (!_viewerSessions.TryGetValue(sessionId, out var viewer) ||
            !_sessionConnections.TryGetValue(sessionId, out var connection))
        {
            return;
        }

        var text = viewer.ChatInput.Text.Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        viewer.ChatInput.Clear();
        try
        {
            await connection.SendAsync(new
            {
                type = "chat.message",
                sessionId,
                payload = new
                {
                    text,
                    sentAt = DateTimeOffset.UtcNow
                }
            });
        }
        catch (WebSocketException)
        {
            viewer.ChatInput.Text = text;
            return;
        }
        AddViewerChatMessage(sessionId, "Você", text, mine: true);
    }

    private void AddViewerChatMessage(
        string sessionId,
        string author,
        string text,
        bool mine)
    {
        // Blank text and unknown sessions are ignored. Own messages force the panel open, while
        // incoming ones leave it as is and are counted by NotifyIncomingChat.
        if (string.IsNullOrWhiteSpace(text) ||
            !_viewerSessions.TryGetValue(sessionId, out var viewer))
        {
            return;
        }

        viewer.ChatMessages.Children.Add(CreateChatBubble(author, text, mine));
        if (mine)
        {
            viewer.ChatPanel.Visibility = Visibility.Visible;
        }
        viewer.ChatScroll.ScrollToEnd();
    }

    private async void SendHostChat_Click(object sender, RoutedEventArgs e)
    {
        await SendHostChatAsync();
    }

    private async void HostChatInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await SendHostChatAsync();
        }
    }

    /// <summary>
    /// One mute flag is shared by the host chat and every viewer chat.
    /// </summary>
    private bool _chatSoundMuted;

    private string ChatSoundCaption => _chatSoundMuted ? "🔕  Som desligado" : "🔔  Som ligado";

    /// <summary>
    /// Win32 call used by NotifyIncomingChat to flash the window's taskbar button.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FlashInfo info);

    /// <summary>
    /// Builds the viewer UI only the first time a session ID is seen. Later calls, and the first,
    /// then refresh permissions, status and the chat and quality state. Each button and menu item
    /// gets the session ID as Tag, which their shared click handlers read.
    /// </summary>
    private void OpenOrUpdateViewer(
        string sessionId,
        string target,
        IEnumerable<string> permissions,
        string status,
        bool active)
    {
        if (!_viewerSessions.TryGetValue(sessionId, out var viewer))
        {
            Button NewViewerButton(string text, RoutedEventHandler? click = null)
            {
                var button = new Button { Content = text, Tag = sessionId, Margin = new Thickness(0, 0, 8, 0) };
                if (click is not null)
                {
                    button.Click += click;
                }
                return button;
            }

            MenuItem NewViewerItem(string text, RoutedEventHandler click, Button? enabledBy = null)
            {
                var item = new MenuItem { Header = text, Tag = sessionId };
                item.Click += click;
                if (enabledBy is not null)
                {
                    // The menu item's IsEnabled is bound to the related button, so when
                    // SetViewerStatus enables or disables the button for permissions the menu
                    // entry follows.
                    item.SetBinding(IsEnabledProperty, new System.Windows.Data.Binding("IsEnabled") { Source = enabledBy });
                }
                return item;
            }

            TextBlock NewStatusText() => new()
            {
                FontSize = 11,
                Margin = new Thickness(0, 0, 14, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var closeTab = NewViewerButton("✕", CloseViewerTab_Click);
            closeTab.Margin = new Thickness(8, 0, 0, 0);
            closeTab.Padding = new Thickness(5, 0, 5, 0);
            closeTab.ToolTip = "Fechar aba";
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(new TextBlock { Text = target, VerticalAlignment = VerticalAlignment.Center });
            header.Children.Add(closeTab);
            var tab = new TabItem { Tag = sessionId, Header = header };

            // A tela remota: imagem com foco de teclado, cursor por cima e o aviso de estado.
            var image = new Image { Focusable = true, FocusVisualStyle = null, Stretch = Stretch.Uniform };
            image.MouseMove += ViewerImage_MouseMove;
            image.MouseLeave += ViewerImage_MouseLeave;
            image.MouseDown += ViewerImage_MouseDown;
            image.MouseUp += ViewerImage_MouseUp;
            image.MouseWheel += ViewerImage_MouseWheel;
            image.PreviewKeyDown += ViewerImage_PreviewKeyDown;
            image.PreviewKeyUp += ViewerImage_PreviewKeyUp;
            var remoteCursor = new Border
            {
                Width = 12,
                Height = 12,
                CornerRadius = new CornerRadius(6),
                Background = (Brush)FindResource("Teal500"),
                BorderBrush = Brushes.White,
                BorderThickness = new Thickness(2),
                Visibility = Visibility.Collapsed
            };
            // The cursor layer does not take hit tests, so mouse events pass through to the image
            // beneath it.
            var cursorLayer = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
            cursorLayer.Children.Add(remoteCursor);
            var screen = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            screen.Children.Add(image);
            screen.Children.Add(cursorLayer);
            var screenScroll = new ScrollViewer
            {
                Content = screen,
                Focusable = false,
                Background = Brushes.Black,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            var statusText = new TextBlock
            {
                Foreground = Brushes.White,
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            var statusDetail = new TextBlock
            {
                Foreground = new SolidColorBrush(MediaColor.FromRgb(165, 185, 212)),
                Margin = new Thickness(0, 6, 0, 0),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            var statusPanel = new StackPanel
            {
                MaxWidth = 420,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            statusPanel.Children.Add(statusText);
            statusPanel.Children.Add(statusDetail);
            // The overlay is added after the scroll viewer, so it paints on top of the screen
            // until a frame hides it.
            var overlay = new Border { Background = new SolidColorBrush(MediaColor.FromArgb(0xe0, 10, 18, 32)), Child = statusPanel };
            var stage = new Grid { ClipToBounds = true };
            stage.Children.Add(screenScroll);
            stage.Children.Add(overlay);

            var fileStatus = NewStatusText();
            var controlStatus = NewStatusText();
            var performanceStatus = NewStatusText();
            var onlineStatus = NewStatusText();
            var screenPresenceText = NewStatusText();
            var fileProgress = new ProgressBar
            {
                Width = 140,
                Height = 6,
                Maximum = 100,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed
            };
            var telemetry = new WrapPanel();
            foreach (var item in new FrameworkElement[] { onlineStatus, screenPresenceText, performanceStatus, controlStatus, fileStatus, fileProgress })
            {
                telemetry.Children.Add(item);
            }

            var sendFile = NewViewerButton("Enviar arquivo", SendViewerFile_Click);
            var requestFile = NewViewerButton("Solicitar arquivo", RequestViewerFile_Click);
            var chat = NewViewerButton("Chat", ToggleViewerChat_Click);
            var fullscreen = NewViewerButton("⛶  Tela cheia", ToggleViewerFullscreen_Click);
            var snapshot = NewViewerButton("Capturar tela", SaveViewerSnapshot_Click);
            var end = NewViewerButton("Encerrar sessão", EndViewerSession_Click);
            end.Background = (Brush)FindResource("Danger");
            end.Foreground = Brushes.White;
            var scale = NewViewerButton("Ajustar ▾");
            scale.Click += (_, _) => OpenViewerScaleMenu(sessionId, scale);
            var clipboard = NewViewerButton("Texto copiado");
            clipboard.ContextMenu = new ContextMenu();
            clipboard.ContextMenu.Items.Add(NewViewerItem("Enviar meu texto copiado", SendViewerClipboard_Click));
            clipboard.ContextMenu.Items.Add(NewViewerItem("Receber texto copiado do cliente", RequestViewerClipboard_Click));
            var files = NewViewerButton("Arquivos ▾");
            files.ContextMenu = new ContextMenu();
            files.ContextMenu.Items.Add(NewViewerItem("Enviar arquivo…", SendViewerFile_Click, sendFile));
            files.ContextMenu.Items.Add(NewViewerItem("Solicitar arquivo do cliente…", RequestViewerFile_Click, requestFile));
            files.Click += (_, _) =>
            {
                files.ContextMenu.PlacementTarget = files;
                files.ContextMenu.IsOpen = true;
            };
            var actions = new WrapPanel();
            actions.Children.Add(files);

            var quality = new ComboBox { Tag = sessionId, Margin = new Thickness(0, 0, 8, 0), ToolTip = "Qualidade da imagem" };
            foreach (var (mode, label) in new[]
                     {
                         ("performance", "Rápido · 720p"),
                         ("balanced", "Equilibrado · 900p"),
                         ("fullhd", "Full HD · 1080p"),
                         ("quality", "Nítido · 1080p")
                     })
            {
                quality.Items.Add(new ComboBoxItem { Tag = mode, Content = label });
            }
            // Index 2 is "fullhd". It is set before SelectionChanged is attached, so the starting
            // value sends no screen request.
            quality.SelectedIndex = 2;
            quality.SelectionChanged += ViewerQuality_SelectionChanged;

            // O chat da sessão fica à direita da tela remota.
            var chatMessages = new StackPanel { Margin = new Thickness(10) };
            var chatScroll = new ScrollViewer { Content = chatMessages, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var chatInput = new TextBox { DataContext = sessionId, Padding = new Thickness(8, 6, 8, 6) };
            chatInput.KeyDown += ViewerChatInput_KeyDown;
            var chatSound = NewViewerButton(ChatSoundCaption, ToggleChatSound_Click);
            var sendChat = NewViewerButton("Enviar", SendViewerChat_Click);
            sendChat.Margin = new Thickness(8, 0, 0, 0);
            var chatTop = new DockPanel { Margin = new Thickness(12, 10, 4, 4) };
            DockPanel.SetDock(chatSound, Dock.Right);
            chatTop.Children.Add(chatSound);
            chatTop.Children.Add(new TextBlock { Text = "Chat com o cliente", FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            var chatBottom = new DockPanel { Margin = new Thickness(10) };
            DockPanel.SetDock(sendChat, Dock.Right);
            chatBottom.Children.Add(sendChat);
            chatBottom.Children.Add(chatInput);
            DockPanel.SetDock(chatTop, Dock.Top);
            DockPanel.SetDock(chatBottom, Dock.Bottom);
            var chatLayout = new DockPanel();
            chatLayout.Children.Add(chatTop);
            chatLayout.Children.Add(chatBottom);
            chatLayout.Children.Add(chatScroll);
            var chatPanel = new Border { Width = 300, Background = Brushes.White, Visibility = Visibility.Collapsed, Child = chatLayout };
            Grid.SetColumn(chatPanel, 1);

            var body = new Grid();
            body.ColumnDefinitions.Add(new ColumnDefinition());
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            body.Children.Add(stage);
            body.Children.Add(chatPanel);
            Grid.SetRow(body, 1);
            var toolbar = new StackPanel();
            var contentRoot = new Grid();
            contentRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            contentRoot.RowDefinitions.Add(new RowDefinition());
            contentRoot.Children.Add(toolbar);
            contentRoot.Children.Add(body);
            // Na aba a página rola; em tela cheia a sessão ocupa a janela inteira.
            contentRoot.Loaded += (_, _) => contentRoot.Height = Window.GetWindow(contentRoot) == this ? 680 : double.NaN;
            tab.Content = contentRoot;

            viewer = new ViewerSession(
                sessionId, target, tab, contentRoot, image, cursorLayer, remoteCursor, overlay, statusText, statusDetail,
                fileStatus, fileProgress, controlStatus, performanceStatus, onlineStatus, screenPresenceText,
                sendFile, requestFile, chat, clipboard, fullscreen, quality, chatPanel, chatMessages, chatInput, chatScroll, chatSound)
            {
                ScreenScroll = screenScroll
            };
            // The image's Tag holds the viewer, so the mouse and key handlers get the session
            // without a lookup.
            image.Tag = viewer;
            EnhanceViewer(viewer, toolbar, actions, telemetry, stage, scale, snapshot, clipboard, end);
            _viewerSessions[sessionId] = viewer;
            ViewerTabs.Items.Add(tab);
            SelectViewer(sessionId);
        }

        // Ordinal comparison makes permission checks exact and case-sensitive.
        viewer.Permissions = permissions.ToHashSet(StringComparer.Ordinal);
        SetViewerStatus(sessionId, status, active);
        viewer.ChatButton.IsEnabled = active && viewer.Permissions.Contains("chat");
        // Antes do aceite o cliente ainda não transmite: trocar a qualidade agora deixaria um pedido sem resposta.
        viewer.QualitySelector.IsEnabled = active;
        viewer.OnlineStatus.Text = active ? "●  Conectado" : "●  Aguardando o cliente";
        viewer.ScreenPresenceText.Text = active ? "O cliente vê o aviso de sessão ativa" : "";
    }

    /// <summary>
    /// The button starts disabled. AcceptDisplayFrame enables it once a display with more than one
    /// monitor is known. Each click builds a new popup from the current display map, and picking a
    /// monitor stores its ID and sends a new screen request.
    /// </summary>
    private Button CreateMonitorButton(ViewerSession viewer)
    {
        var button = new Button
        {
            Content = "Telas ▾",
            IsEnabled = false,
            ToolTip = "Escolher qual tela do cliente exibir",
            Margin = new Thickness(0, 0, 8, 0)
        };
        button.Click += (_, _) =>
        {
            if (viewer.Display is not { } display)
            {
                return;
            }

            var popup = new System.Windows.Controls.Primitives.Popup
            {
                PlacementTarget = button,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true
            };
            popup.Child = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(12),
                Child = BuildMonitorMap(display, monitorId =>
                {
                    popup.IsOpen = false;
                    viewer.SelectedMonitorId = monitorId;
                    AsyncAction(() => RequestViewerDisplayAsync(viewer), "trocar a tela exibida", viewer.SessionId);
                })
            };
            popup.IsOpen = true;
        };
        viewer.MonitorButton = button;
        return button;
    }

    /// <summary>
    /// Nothing is sent when the session has no connection. The new request ID ("N" format, 32 hex
    /// digits) is stored before sending, so AcceptDisplayFrame can match the answering frame, and
    /// each new request replaces any earlier pending one.
    /// </summary>
    private async Task RequestViewerDisplayAsync(ViewerSession viewer)
    {
        if (!_sessionConnections.TryGetValue(viewer.SessionId, out var connection))
        {
            return;
        }

        // Até chegar o quadro que responde a este pedido, o mouse e o teclado ficam retidos.
        var displayRequest = Guid.NewGuid().ToString("N");
        viewer.PendingDisplayRequest = displayRequest;
        await connection.SendAsync(new
        {
            type = "screen.start",
            sessionId = viewer.SessionId,
            payload = new
            {
                quality = viewer.SelectedQuality,
                encoding = DesktopTileEncoder.Protocol,
                monitorId = viewer.SelectedMonitorId,
                displayRequest
            }
        });
    }

    /// <summary>
    /// Decides whether a frame belongs to the display the viewer wants. Without display info, a
    /// frame passes only when no request is pending.
    /// </summary>
    private static bool AcceptDisplayFrame(ViewerSession viewer, DesktopDisplayState? display)
    {
        if (display is null)
        {
            return viewer.PendingDisplayRequest.Length == 0;
        }

        // Só vale a tela pedida: o quadro que responde ao pedido pendente ou, sem pedido,
        // a mesma tela já exibida; quadros de pedidos antigos ou de telas aposentadas caem.
        var request = display.Request ?? "";
        // Example: with "a1" pending, only a frame with request "a1" passes. With nothing pending
        // and a shown display from request "a1", a frame from "b2", or from any retired display
        // key, is dropped.
        var answersRequest = viewer.PendingDisplayRequest.Length > 0 && request == viewer.PendingDisplayRequest;
        if (!answersRequest &&
            (viewer.PendingDisplayRequest.Length > 0 ||
             viewer.RetiredDisplays.Contains(display.Key) ||
             viewer.Display is { } shown && request != (shown.Request ?? "")))
        {
            return false;
        }

        // Accepting clears the pending request. It also un-retires this key and retires the
        // previously shown key when it changed, so late frames from the old display are refused
        // later.
        viewer.PendingDisplayRequest = "";
        viewer.RetiredDisplays.Remove(display.Key);
        if (viewer.Display is { } previous && previous.Key != display.Key)
        {
            viewer.RetiredDisplays.Add(previous.Key);
        }
        viewer.Display = display;
        if (viewer.MonitorButton is { } button)
        {
            var monitor = DesktopMonitors.Select(display.Monitors, display.SelectedId);
            // The button is enabled only when more than one monitor exists, and it shows the
            // chosen monitor's number when that monitor is found.
            button.IsEnabled = display.Monitors.Length > 1;
            button.Content = button.IsEnabled && monitor is not null ? $"Tela {monitor.Number} ▾" : "Telas ▾";
        }
        return true;
    }

    /// <summary>
    /// Adds the shown display's key to an input payload by serializing it to a JsonObject with the
    /// RegionJson options. With no viewer or no known display, the payload is returned unchanged.
    /// </summary>
    private object AddDisplayToInput(string sessionId, object payload)
    {
        if (!_viewerSessions.TryGetValue(sessionId, out var viewer) || viewer.Display is not { } display)
        {
            return payload;
        }

        var input = JsonSerializer.SerializeToNode(payload, RegionJson)!.AsObject();
        input["displayKey"] = display.Key;
        return input;
    }

    /// <summary>
    /// Lets fire-and-forget callers, such as the monitor picker, run an async action. The listed
    /// socket, IO, state and permission errors are reported in the session's file status line as
    /// "Não foi possível &lt;description&gt;." Other exceptions are not caught here.
    /// </summary>
    private async void AsyncAction(Func<Task> action, string description, string sessionId)
    {
        try
        {
            await action();
        }
        catch (Exception exception) when (
            exception is WebSocketException or IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            UpdateFileStatus(sessionId, $"Não foi possível {description}.");
        }
    }

    /// <summary>
    /// Builds one chat bubble with author and local time. Own messages align right on Blue500 with
    /// white text, others left on Slate100.
    /// </summary>
    private Border CreateChatBubble(string author, string text, bool mine)
    {
        var foreground = mine ? Brushes.White : new SolidColorBrush(MediaColor.FromRgb(15, 23, 42));
        var content = new StackPanel();
        content.Children.Add(new TextBlock
        {
            Text = $"{author} · {DateTime.Now:HH:mm}",
            Foreground = foreground,
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Opacity = .75,
            Margin = new Thickness(0, 0, 0, 3)
        });
        content.Children.Add(new TextBlock { Text = text, Foreground = foreground, FontSize = 13, TextWrapping = TextWrapping.Wrap });
        return new Border
        {
            Child = content,
            MaxWidth = 250,
            Margin = new Thickness(0, 4, 0, 4),
            Padding = new Thickness(12, 8, 12, 9),
            CornerRadius = new CornerRadius(12),
            HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Background = (Brush)FindResource(mine ? "Blue500" : "Slate100")
        };
    }

    private void AddHostChatMessage(string author, string text, bool mine)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        HostChatMessages.Children.Add(CreateChatBubble(author, text, mine));
        HostChatScroll.ScrollToEnd();
    }

    /// <summary>
    /// Sends in the session this machine is hosting, which needs both the host socket and a host
    /// chat session ID. Like the viewer chat, the text is restored on a WebSocket failure and
    /// echoed locally only after success.
    /// </summary>
    private async Task SendHostChatAsync()
    {
        var text = HostChatInput.Text.Trim();
        if (string.IsNullOrWhiteSpace(text) || _hostSignal is null || _hostChatSessionId is null)
        {
            return;
        }

        HostChatInput.Clear();
        try
        {
            await _hostSignal.SendAsync(new
            {
                type = "chat.message",
                sessionId = _hostChatSessionId,
                payload = new { text, sentAt = DateTimeOffset.UtcNow }
            });
        }
        catch (WebSocketException)
        {
            HostChatInput.Text = text;
            return;
        }
        AddHostChatMessage("Você", text, true);
    }

    private void OpenHostChat_Click(object sender, RoutedEventArgs e)
    {
        HostChatPanel.Visibility = Visibility.Visible;
        HostChatInput.Focus();
        // Hides the pop-up only when it was raised for the current host chat session.
        HideChatNotification(_hostChatSessionId);
    }

    private void MinimizeHostChat_Click(object sender, RoutedEventArgs e)
    {
        HostChatPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Flips the shared mute flag and refreshes the caption on the host button and on every open
    /// viewer.
    /// </summary>
    private void ToggleChatSound_Click(object sender, RoutedEventArgs e)
    {
        _chatSoundMuted = !_chatSoundMuted;
        HostChatSoundButton.Content = ChatSoundCaption;
        foreach (var viewer in _viewerSessions.Values)
        {
            viewer.ChatSoundButton.Content = ChatSoundCaption;
        }
    }

    /// <summary>
    /// Raises the notice for an incoming message. With host true, the host chat panel is used and
    /// the viewer lookup is skipped. Otherwise unknown sessions are ignored.
    /// </summary>
    private void NotifyIncomingChat(string sessionId, string author, string text, bool host)
    {
        ViewerSession? viewer = null;
        if (!host && !_viewerSessions.TryGetValue(sessionId, out viewer))
        {
            return;
        }

        // The notice and unread count appear only when the matching chat panel is not visible. The
        // sound and taskbar flash run whether or not the panel is visible.
        if (!(viewer?.ChatPanel ?? HostChatPanel).IsVisible)
        {
            if (viewer is not null)
            {
                viewer.UnreadChatMessages++;
                viewer.ChatButton.Content = $"Chat ({viewer.UnreadChatMessages})";
            }
            // The tuple (sessionId, host) in the notice Tag tells HideChatNotification and
            // OpenChatNotification_Click which chat raised it. A later message replaces it.
            ChatNotification.Tag = (sessionId, host);
            ChatNotificationTitle.Text = $"Nova mensagem · {viewer?.Target ?? author}";
            ChatNotificationText.Text = text;
            ChatNotification.Visibility = Visibility.Visible;
        }

        if (!_chatSoundMuted)
        {
            System.Media.SystemSounds.Asterisk.Play();
        }

        // A session in fullscreen flashes its fullscreen window, otherwise the main window, and
        // only when that window is not active.
        var window = viewer?.FullscreenWindow ?? this;
        if (!window.IsActive)
        {
            // Pisca na barra de tarefas até a janela voltar ao primeiro plano.
            var flash = new FlashInfo
            {
                Size = (uint)Marshal.SizeOf<FlashInfo>(),
                Window = new System.Windows.Interop.WindowInteropHelper(window).Handle,
                Flags = 0x3 | 0xC
            };
            FlashWindowEx(ref flash);
        }
    }

    private void HideChatNotification(string? sessionId)
    {
        // Hides the notice only if it belongs to the given session, so opening one chat does not
        // dismiss a notice from another.
        if (ChatNotification.Tag is (string notified, bool) && notified == sessionId)
        {
            ChatNotification.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Restores the main window and opens the chat that raised the notice. For a viewer it
    /// collapses the panel first, so ToggleViewerChat_Click always opens it and resets the unread
    /// count and focus.
    /// </summary>
    private void OpenChatNotification_Click(object sender, MouseButtonEventArgs e)
    {
        if (ChatNotification.Tag is not (string sessionId, bool host))
        {
            return;
        }

        e.Handled = true;
        RestoreMainWindow();
        if (host)
        {
            OpenHostChat_Click(sender, e);
            return;
        }

        ChatNotification.Visibility = Visibility.Collapsed;
        if (_viewerSessions.TryGetValue(sessionId, out var viewer))
        {
            NavigateTo("Sessions");
            SelectViewer(sessionId);
            viewer.ChatPanel.Visibility = Visibility.Collapsed;
            ToggleViewerChat_Click(viewer.ChatButton, e);
        }
    }

    private void CloseChatNotification_Click(object sender, RoutedEventArgs e)
    {
        ChatNotification.Visibility = Visibility.Collapsed;
    }
}
