using Microsoft.Win32;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Timers;
using LanleVex.Desktop.Models;
using LanleVex.Desktop.Services;
using Timer = System.Timers.Timer;

namespace LanleVex.Desktop;

public partial class MainWindow : Window
{
    private enum HostConnectionState { Connecting, Online, Pending, Active, Offline }

    private void HandleHostInput(RemoteSignalMessage message)
    {
        if (string.IsNullOrWhiteSpace(message.SessionId) ||
            _hostSessionPermissions.GetValueOrDefault(message.SessionId)?.Contains("control") != true ||
            message.Payload is not { } payload)
        {
            return;
        }

        if (_hostControlBlocked) return;

        var display = _hostDisplays.GetValueOrDefault(message.SessionId)?.State;
        if (!MatchesDisplayInput(display, PayloadString(payload, "displayKey")))
            return;
        var monitor = display is null ? null : DesktopMonitors.Select(display.Monitors, display.SelectedId);
        var blocked = message.Type == "input.mouse"
            ? !_remoteDesktop.ApplyMouse(PayloadString(payload, "action"), PayloadDouble(payload, "x"), PayloadDouble(payload, "y"), PayloadString(payload, "button"), PayloadInt(payload, "delta"), monitor, display?.Monitors)
            : !_remoteDesktop.ApplyKey(PayloadInt(payload, "key"), PayloadBool(payload, "pressed"));
        if (blocked && _hostSignal is not null && DateTime.UtcNow - _lastControlBusyNoticeAt > TimeSpan.FromMilliseconds(350))
        {
            _lastControlBusyNoticeAt = DateTime.UtcNow;
            _ = SendControlBusyNoticeAsync(_hostSignal, message.SessionId);
        }
    }

    private static async Task SendControlBusyNoticeAsync(SignalConnection connection, string sessionId)
    {
        try { await connection.SendAsync(new { type = "control.busy", sessionId, payload = new { blocked = true, cooldownMs = 400 } }); }
        catch (WebSocketException) { }
    }

    private void HostSignal_Disconnected(object? sender, EventArgs e)
    {
        _ = Dispatcher.BeginInvoke(() =>
        {
            if (_closing) return;
            if (sender == _hostSignal)
            {
                foreach (var sessionId in _hostSessionPermissions.Keys.ToArray())
                {
                    StopHostCapture(sessionId);
                    RemoveSession(sessionId);
                }
                _hostSessionPermissions.Clear();
                _pendingHostSessionId = null;
                _pendingHostPermissions = Array.Empty<string>();
                _hostChatSessionId = null;
                PermissionOverlay.Visibility = Visibility.Collapsed;
                HostChatPanel.Visibility = Visibility.Collapsed;
                HostChatOpenButton.Visibility = Visibility.Collapsed;
                HostDisconnectButton.Visibility = Visibility.Collapsed;
                QuickStatusText.Text = "  Conexão interrompida — reconectando automaticamente";
                QuickStatusText.Foreground = (Brush)FindResource("Warning");
                SetHostOnlineState(HostConnectionState.Offline);
            }
        });
    }

    private async void HostDisconnect_Click(object sender, RoutedEventArgs e)
    {
        if (_hostSignal is null || _hostSessionPermissions.Count == 0) return;
        var sessionIds = _hostSessionPermissions.Keys.ToArray();
        foreach (var sessionId in sessionIds)
        {
            try { await _hostSignal.SendAsync(new { type = "session.end", sessionId }); }
            catch (WebSocketException) { }
            StopHostCapture(sessionId);
            _hostSessionPermissions.TryRemove(sessionId, out _);
            RemoveSession(sessionId);
        }
        _hostChatSessionId = null;
        HostChatOpenButton.Visibility = Visibility.Collapsed;
        HostChatPanel.Visibility = Visibility.Collapsed;
        HostDisconnectButton.Visibility = Visibility.Collapsed;
        QuickStatusText.Text = "  Você encerrou o acesso — aguardando nova solicitação";
        QuickStatusText.Foreground = (Brush)FindResource("Success");
        SetHostOnlineState(HostConnectionState.Online);
    }

    private void SetHostOnlineState(HostConnectionState state)
    {
        RefreshSessionBadge();

        (string Title, string Top, string Sidebar, string BrushKey) = state switch
        {
            HostConnectionState.Online => ("●  Estação online", "  Este computador está online", "Online e pronto para receber suporte", "Success"),
            HostConnectionState.Pending => ("●  Aguardando autorização", "  Solicitação aguardando sua decisão", "Técnico aguardando sua autorização", "Warning"),
            HostConnectionState.Active => ("●  Suporte em andamento", "  Técnico conectado com sua autorização", "Sessão de suporte ativa", "Teal500"),
            HostConnectionState.Offline => ("●  Estação desconectada", "  Serviço temporariamente offline", "Sem conexão com o servidor", "Danger"),
            _ => ("●  Conectando...", "  Conectando este computador", "Conectando esta estação...", "Blue500")
        };

        var brush = (Brush)FindResource(BrushKey);
        TitleConnectionStatusText.Text = Title;
        TitleConnectionStatusText.Foreground = brush;
        HostOnlineTopText.Text = Top;
        HostOnlineTopText.Foreground = brush;
        HostOnlineSidebarText.Text = Sidebar;
        TechPresenceText.Text = state switch
        {
            HostConnectionState.Active => "● EM ATENDIMENTO",
            HostConnectionState.Offline => "● OFFLINE",
            HostConnectionState.Connecting => "● CONECTANDO",
            _ => "● ONLINE"
        };
        TechPresenceText.Foreground = brush;
    }

    private async Task<bool> AcceptPendingHostSessionAsync(bool includeAdmin)
    {
        if (_hostSignal is null || string.IsNullOrWhiteSpace(_pendingHostSessionId))
        {
            PermissionOverlay.Visibility = Visibility.Collapsed;
            return false;
        }

        var granted = new HashSet<string>(StringComparer.Ordinal) { "view" };
        var requested = _pendingHostPermissions.ToHashSet(StringComparer.Ordinal);
        if (ControlCheck.IsChecked == true && requested.Contains("control")) granted.Add("control");
        if (ClipboardCheck.IsChecked == true && requested.Contains("clipboard")) granted.Add("clipboard");
        if (FileTransferCheck.IsChecked == true && requested.Contains("files")) granted.Add("files");
        if (requested.Contains("chat")) granted.Add("chat");
        if (includeAdmin && requested.Contains("admin")) granted.Add("admin");
        var sessionId = _pendingHostSessionId;
        await _hostSignal.SendAsync(new
        {
            type = "session.accept",
            sessionId,
            permissions = granted.OrderBy(value => value).ToArray()
        });
        _pendingHostSessionId = null;
        _pendingHostPermissions = Array.Empty<string>();
        return true;
    }

    private void TechnicianSignal_MessageReceived(object? sender, RemoteSignalMessage message)
    {
        if (sender is not SignalConnection connection) return;
        if (message.Type == "screen.frame" &&
            !string.IsNullOrWhiteSpace(message.SessionId) &&
            message.Payload is { } payload)
        {
            var encoding = PayloadString(payload, "encoding");
            if (encoding == DesktopTileEncoder.Protocol)
            {
                QueueRegionFrame(message.SessionId, payload, connection);
                return;
            }
            _pendingRemoteFrames[message.SessionId] = payload.Clone();
            ScheduleRemoteFrameRender(message.SessionId);
            return;
        }

        if (message.Type == "file.chunk" && message.Payload is { } chunkPayload)
        {
            QueueFileMessage(message.SessionId, "file.chunk", chunkPayload);
            return;
        }

        if (message.Type == "file.complete" &&
            !string.IsNullOrWhiteSpace(message.SessionId) &&
            message.Payload is { } completePayload)
        {
            QueueFileMessage(message.SessionId, "file.complete", completePayload);
            return;
        }

        _ = Dispatcher.BeginInvoke(() => HandleTechnicianSignalAsync(connection, message));
    }

    private void ScheduleRemoteFrameRender(string sessionId)
    {
        if (!_scheduledRemoteFrames.TryAdd(sessionId, 0)) return;
        _ = Task.Run(async () =>
        {
            try
            {
                while (_pendingRemoteFrames.TryRemove(sessionId, out var latest))
                {
                    BitmapImage bitmap;
                    try { bitmap = DecodeRemoteFrame(latest); }
                    catch (Exception error) when (error is FormatException or IOException or NotSupportedException or ArgumentException)
                    {
                        continue;
                    }

                    await Dispatcher.InvokeAsync(() => PresentRemoteFrame(sessionId, latest, bitmap), DispatcherPriority.Background);
                }
            }
            finally
            {
                _scheduledRemoteFrames.TryRemove(sessionId, out _);
                // Um frame pode chegar entre a última remoção e o fim da tarefa.
                if (_pendingRemoteFrames.ContainsKey(sessionId) && !_closing)
                    ScheduleRemoteFrameRender(sessionId);
            }
        });
    }

    private void TechnicianSignal_Disconnected(object? sender, EventArgs e)
    {
        if (sender is not SignalConnection connection) return;
        _ = Dispatcher.BeginInvoke(() =>
        {
            _technicianSignals.Remove(connection);
            UpdateConnectionPopup(connection, ConnectionStage.Failed,
                "A conexão foi interrompida. Confira a rede e tente novamente.");
            _technicianTargets.Remove(connection);
            foreach (var sessionId in _sessionConnections.Where(pair => pair.Value == connection).Select(pair => pair.Key).ToArray())
            {
                _sessionConnections.Remove(sessionId);
                SetViewerStatus(sessionId, "Canal seguro desconectado.", false);
                RemoveSession(sessionId);
                CancelSessionTransfersAsync(sessionId);
            }
            _ = connection.DisposeAsync();
        });
    }

    private void Help_Click(object sender, RoutedEventArgs e) =>
        MessageBox.Show(this, "Receber suporte: compartilhe o ID e a chave com seu técnico e aceite a solicitação.\n\nConectar: entre na conta técnica, informe os dados do cliente e aguarde o consentimento.\n\nMinimizar mantém a estação disponível. Fechar encerra o aplicativo. Se a rede cair, a reconexão é automática; um novo atendimento exige um novo aceite.\n\nF11 alterna a tela cheia durante o atendimento. Use Configurações e perfil para atualizar seus dados.", "Ajuda · LanleVex", MessageBoxButton.OK, MessageBoxImage.Information);

    private void UpsertSession(SessionRow row)
    {
        var previous = _sessions.FirstOrDefault(item => item.Id == row.Id);
        if (previous is not null) _sessions.Remove(previous);
        _sessions.Insert(0, row);
        UpsertRecentConnection(row);
        CollectionViewSource.GetDefaultView(_sessions).Refresh();
        CollectionViewSource.GetDefaultView(_team).Refresh();
        SessionCountText.Text = $"{_sessions.Count} {(_sessions.Count == 1 ? "sessão" : "sessões")}";
        RefreshDashboard();
        UpdatePresenceAsync();
    }

    private void RemoveSession(string sessionId)
    {
        CancelSessionTransfersAsync(sessionId);
        _hostTechnicians.Remove(sessionId);
        var previous = _sessions.FirstOrDefault(item => item.Id == sessionId);
        if (previous is not null)
        {
            UpsertRecentConnection(previous with { Status = "Encerrada" });
            _sessions.Remove(previous);
        }
        CollectionViewSource.GetDefaultView(_sessions).Refresh();
        SessionCountText.Text = $"{_sessions.Count} {(_sessions.Count == 1 ? "sessão" : "sessões")}";
        RefreshDashboard();
        UpdatePresenceAsync();
    }

    private void UpsertRecentConnection(SessionRow session)
    {
        var digits = new string(session.Device.Where(char.IsDigit).ToArray());
        if (digits.Length != 9) return;
        var previous = _recentConnections.FirstOrDefault(item => item.DeviceDigits == digits);
        _recentConnections.RemoveAll(item => item.DeviceDigits == digits);
        _recentConnections.Insert(0, new RecentConnectionRow(
            session.Id,
            session.Client,
            session.Device,
            digits,
            session.Status,
            DateTime.Now)
        {
            Alias = previous?.Alias ?? "",
            Favorite = previous?.Favorite ?? false,
            Thumbnail = previous?.Thumbnail,
            LastThumbnailUpdateUtc = previous?.LastThumbnailUpdateUtc ?? DateTime.MinValue
        });
        TrimRecentConnections();
        SaveRecentConnections();
        RenderRecentConnections();
    }

    private void LoadRecentConnections()
    {
        foreach (var stored in _recentConnectionStore.Load())
            _recentConnections.Add(new RecentConnectionRow(
                "",
                stored.Client,
                FormatDeviceCode(stored.DeviceDigits),
                stored.DeviceDigits,
                "Encerrada",
                stored.LastSeenUtc.ToLocalTime())
            { Alias = stored.Alias, Favorite = stored.Favorite });
        TrimRecentConnections();
    }

    private void SaveRecentConnections()
    {
        try
        {
            _recentConnectionStore.Save(_recentConnections.Select(item =>
                new StoredRecentConnection(
                    item.DeviceDigits,
                    item.Client,
                    item.Alias,
                    item.LastSeen.ToUniversalTime(),
                    item.Favorite)));
        }
        catch (IOException)
        {
            CloudStatusText.Text = "●  Histórico local temporariamente indisponível";
            CloudStatusText.Foreground = (Brush)FindResource("Warning");
        }
    }

    private void TrimRecentConnections()
    {
        var retained = _recentConnections
            .OrderByDescending(item => item.Favorite)
            .ThenByDescending(item => item.LastSeen)
            .Take(40)
            .ToArray();
        _recentConnections.Clear();
        _recentConnections.AddRange(retained);
    }

    private static string FormatDeviceCode(string digits) => digits.Length == 9
        ? $"{digits[..3]} {digits[3..6]} {digits[6..]}"
        : digits;
}
