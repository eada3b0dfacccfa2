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
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LanleVex.Desktop.Services;

namespace LanleVex.Desktop;

public partial class MainWindow : Window
{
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

        if (viewer.NativeScale)
        {
            ApplyViewerScale(viewer);
        }

        viewer.FrameCount++;
        var now = DateTime.UtcNow;
        if (viewer.FrameWindowStarted == default)
        {
            viewer.FrameWindowStarted = now;
        }
        var elapsed = now - viewer.FrameWindowStarted;
        if (elapsed >= TimeSpan.FromSeconds(1))
        {
            var framesPerSecond = Math.Max(1, (int)Math.Round(viewer.FrameCount / elapsed.TotalSeconds));

            long captureDelayMs = 0;
            if (payload.TryGetProperty("capturedAt", out var captured) &&
                captured.ValueKind == JsonValueKind.String &&
                DateTimeOffset.TryParse(captured.GetString(), out var capturedAt))
            {
                captureDelayMs = Math.Max(0, (long)(DateTimeOffset.UtcNow - capturedAt).TotalMilliseconds);
            }

            viewer.PerformanceStatus.Text = captureDelayMs > 0
                ? $"{bitmap.PixelWidth} × {bitmap.PixelHeight} · {PayloadString(payload, "format")} · {framesPerSecond} atualizações/s"
                : $"{bitmap.PixelWidth} × {bitmap.PixelHeight} · {PayloadString(payload, "format")} · {framesPerSecond} atualizações/s";
            viewer.PerformanceStatus.Foreground = new System.Windows.Media.SolidColorBrush(MediaColor.FromRgb(0x70, 0xe2, 0xc2));
            viewer.FrameCount = 0;
            viewer.FrameWindowStarted = now;
        }

        // A miniatura das conexões recentes é atualizada no máximo a cada 2 segundos.
        var recent = _recentConnections.FirstOrDefault(item => item.SessionId == sessionId);
        if (recent is not null && now - recent.LastThumbnailUpdateUtc >= TimeSpan.FromSeconds(2))
        {
            recent.Thumbnail = bitmap;
            recent.LastThumbnailUpdateUtc = now;
            RenderRecentConnections();
        }

        CloudStatusText.Text = "●  Tela remota ao vivo";
        CloudStatusText.Foreground = (System.Windows.Media.Brush)FindResource("Success");
    }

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
            viewer.ObserveButton.IsEnabled = active && viewer.Permissions.Contains("control");
        }
        if (!active)
        {
            StopRegionReceiver(sessionId);
        }
        viewer.StatusText.Text = status;
        viewer.StatusDetail.Text = active
            ? "A sessão continua protegida."
            : "Você pode fechar esta aba ou iniciar outra conexão.";
        viewer.Overlay.Visibility = Visibility.Visible;
        viewer.SendFileButton.IsEnabled = false;
        viewer.RequestFileButton.IsEnabled = false;
        viewer.ClipboardButton.IsEnabled = false;
    }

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

    private async void ViewerQuality_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox { Tag: string sessionId } ||
            ((ComboBox)sender).SelectedItem is not ComboBoxItem item)
        {
            return;
        }

        var mode = item.Tag?.ToString() ?? "balanced";
        ViewerSession? viewer = null;
        if (_viewerSessions.TryGetValue(sessionId, out viewer))
        {
            viewer.SelectedQuality = mode;
            viewer.PerformanceStatus.Text = mode switch
            {
                "performance" => "●  Modo rápido — priorizando resposta",
                "quality" => "●  Modo nítido — priorizando imagem",
                _ => "●  Modo equilibrado"
            };
        }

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
                SetViewerStatus(sessionId, "Não foi possível alterar a qualidade agora.", true);
            }
        }
    }

    private async void SaveViewerSnapshot_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string sessionId } ||
            !_viewerSessions.TryGetValue(sessionId, out var viewer) ||
            viewer.Image.Source is not BitmapSource image)
        {
            return;
        }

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
            await WriteAuditAsync(_login?.User.Name ?? "Técnico", "Salvou captura da sessão", viewer.Target, "PNG local");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            UpdateFileStatus(sessionId, "Não foi possível salvar a captura no local escolhido.");
        }
    }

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
        await WriteAuditAsync(_login?.User.Name ?? "Usuário", "Encerrou sessão remota", sessionId[..Math.Min(8, sessionId.Length)], "Finalizada");
    }

    private void RemoveViewer(string sessionId)
    {
        StopRegionReceiver(sessionId);
        if (!_viewerSessions.Remove(sessionId, out var viewer))
        {
            return;
        }

        viewer.FullscreenWindow?.Close();
        ViewerTabs.Items.Remove(viewer.Tab);
        ViewerTabs.Visibility = ViewerTabs.Items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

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
        viewer.LastMouseSentAt = DateTime.UtcNow;
        viewer.LastPointerX = x;
        viewer.LastPointerY = y;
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

        if (e.LeftButton == MouseButtonState.Released &&
            e.RightButton == MouseButtonState.Released &&
            e.MiddleButton == MouseButtonState.Released)
        {
            image.ReleaseMouseCapture();
        }
        e.Handled = true;
    }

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

        var slot = viewer.Tab;
        slot.Content = new Border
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

        fullscreen.PreviewKeyDown += (_, args) =>
        {
            if (args.Key is Key.Escape or Key.F11)
            {
                args.Handled = true;
                fullscreen.Close();
            }
        };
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
        viewer.PressedKeys.Remove(key);
        _ = SendViewerInputAsync(viewer.SessionId, "input.key", new { key, pressed = false });
        e.Handled = true;
    }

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

            if (type == "input.mouse")
            {
                connection.ClearLatestControl($"mouse:{sessionId}");
            }

            await connection.SendAsync(new { type, sessionId, payload });
        }
        catch (WebSocketException) { }
    }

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

        x = Math.Clamp((point.X - offsetX) / renderedWidth, 0.0, 1.0);
        y = Math.Clamp((point.Y - offsetY) / renderedHeight, 0.0, 1.0);
        return true;
    }

    private static string MouseButtonName(MouseButton button) => button switch
    {
        MouseButton.Right => "right",
        MouseButton.Middle => "middle",
        _ => "left"
    };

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

    private async void ViewerChatInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox { DataContext: string sessionId })
        {
            return;
        }

        e.Handled = true;
        await SendViewerChatAsync(sessionId);
    }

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
        AddViewerChatMessage(sessionId, "Você", text, mine: true);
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

    private void AddViewerChatMessage(
        string sessionId,
        string author,
        string text,
        bool mine)
    {
        if (string.IsNullOrWhiteSpace(text) ||
            !_viewerSessions.TryGetValue(sessionId, out var viewer))
        {
            return;
        }

        var message = CreateChatBubble(author, text, mine);
        viewer.ChatMessages.Children.Add(message);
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
}
