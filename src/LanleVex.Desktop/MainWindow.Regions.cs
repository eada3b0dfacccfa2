/*
 * Runs the remote-screen stream in both directions, plus the session controls and file-transfer
 * bookkeeping. On the host, a capture loop encodes frames into tile updates. A per-session
 * `DesktopFrameWindow` limits how much is in flight, and `HandleRegionAcknowledgment` feeds
 * acknowledgments back into it. On the viewer, incoming frames go through a bounded per-session
 * channel to one reader task. That task decodes off the UI thread, paints a persistent bitmap on
 * the dispatcher and sends back a "screen.start" message carrying `ackSequence`. File messages go
 * through one inbox worker, and cancellation consults the outgoing and incoming transfer maps, the
 * cancelled-offer set and the history list.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using LanleVex.Desktop.Services;
using LanleVex.Desktop.Models;
using LanleVex.Shared;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Threading.Channels;

namespace LanleVex.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Draws every monitor scaled into a 470×250 box, keeping their relative layout. `Monitors`
    /// must be non-empty because LINQ `Min` and `Max` throw on an empty sequence. Example: two
    /// 1920×1080 monitors side by side span 3840×1080, so scale = min(470/3840, 250/1080) ≈ 0.122,
    /// giving a canvas of about 470×132.
    /// </summary>
    private static FrameworkElement BuildMonitorMap(DesktopDisplayState state, Action<string> select)
    {
        var left = state.Monitors.Min(m => m.Left);
        var top = state.Monitors.Min(m => m.Top);
        var right = state.Monitors.Max(m => m.Left + m.Width);
        var bottom = state.Monitors.Max(m => m.Top + m.Height);
        // `Math.Max(1, ...)` keeps a zero-width or zero-height span from dividing by zero.
        var scale = Math.Min(470d / Math.Max(1, right - left), 250d / Math.Max(1, bottom - top));
        var map = new Canvas { Width = (right - left) * scale, Height = (bottom - top) * scale, Margin = new Thickness(16) };
        foreach (var monitor in state.Monitors)
        {
            // Subtracting 4 leaves a visible gap between adjacent monitors, and `Math.Max(1, ...)`
            // keeps tiny monitors at a positive size.
            var block = new Button {
                Width = Math.Max(1, monitor.Width * scale - 4),
                Height = Math.Max(1, monitor.Height * scale - 4),
                MinHeight = 0,
                Padding = new Thickness(2),
                Background = new SolidColorBrush(monitor.Id == state.SelectedId ? Color.FromRgb(38, 115, 245) : Color.FromRgb(39, 56, 81)),
                Content = monitor.Number + (monitor.Primary ? " ★" : ""),
                Foreground = Brushes.White, FontSize = 22, ToolTip = monitor.Label, Tag = monitor.Id
            };
            block.Click += (_, _) => select(monitor.Id);
            // Offsets are taken from the bounding box's top-left, so monitors at negative desktop
            // coordinates still land at non-negative canvas positions.
            Canvas.SetLeft(block, (monitor.Left - left) * scale);
            Canvas.SetTop(block, (monitor.Top - top) * scale);
            map.Children.Add(block);
        }
        var panel = new StackPanel { Margin = new Thickness(12), Background = Brushes.White };
        panel.Children.Add(new TextBlock { Text = "Disposição das telas do cliente", FontSize = 19, FontWeight = FontWeights.SemiBold, Margin = new Thickness(8) });
        panel.Children.Add(map);
        panel.Children.Add(new TextBlock { Text = "Clique em uma tela para alternar. Azul: selecionada · ★ Principal", FontSize = 12, Margin = new Thickness(8) });
        return panel;
    }
    /// <summary>
    /// Returns true for every "screen.start" message whose payload has `ackSequence`, which marks
    /// it as an acknowledgment the caller should not treat as a new start. The acknowledgment only
    /// reaches the sender window when the session has "view" permission, the sequence parses as
    /// Int64 and a capture window is registered.
    /// </summary>
    private bool HandleRegionAcknowledgment(RemoteSignalMessage message)
    {
        if (message.Type != "screen.start" || message.Payload is not { } payload
            || !payload.TryGetProperty("ackSequence", out var acknowledgedSequence)) return false;
        if (message.SessionId is not null && (_hostSessionPermissions.GetValueOrDefault(message.SessionId)?.Contains("view") ?? false)
            && acknowledgedSequence.TryGetInt64(out var sequence)
            && _regionWindows.TryGetValue(message.SessionId, out var window))
            window.Acknowledge(PayloadString(payload, "streamId"), sequence);
        return true;
    }
    /// <summary>
    /// Host side of the stream, with one encoder and flow-control window per session. Registering
    /// the window in `_regionWindows` is what lets acknowledgments from
    /// `HandleRegionAcknowledgment` reach it.
    /// </summary>
    private async Task RunRegionCaptureAsync(string sessionId, SignalConnection connection, CaptureProfile profile,
        HostDisplayContext displayContext, CancellationToken token)
    {
        var encoder = new DesktopTileEncoder();
        var window = new DesktopFrameWindow(encoder.StreamId);
        _regionWindows[sessionId] = window;
        try
        {
            try { await Task.Run(() => _remoteDesktop.CaptureRegionFramesAsync(profile, displayContext,
                    (frame, capture) =>
                    {
                        // The encoder receives the window's delivery time and byte budget. A null
                        // result means there is nothing to send for this frame.
                        var update = encoder.Encode(frame, capture.CaptureMs, window.DeliveryMs, byteBudget: window.ByteBudget);
                        if (update is null) return Task.CompletedTask;
                        update = update with { Display = displayContext.State, CaptureMethod = capture.Method };
                        // The update is serialized once so its byte length can be recorded in the
                        // window before it is embedded as a JsonElement in the outgoing message.
                        var updateJson = JsonSerializer.SerializeToUtf8Bytes(update, RegionJson);
                        window.Sent(update.Sequence, updateJson.Length);
                        return token.IsCancellationRequested ? Task.CompletedTask
                            : connection.SendAsync(new { type = "screen.frame", sessionId, payload = JsonSerializer.Deserialize<JsonElement>(updateJson) }, token);
                    }, window, token), token); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception ex) when (ex is WebSocketException or IOException or Win32Exception or InvalidOperationException or TimeoutException)
            {
                // Errors are logged only as a canonical code, on the UI thread, and not when they
                // happen during cancellation.
                if (!token.IsCancellationRequested) await Dispatcher.InvokeAsync(() => LogEvent(Localizer.Format("LogErrorCode", CanonicalErrorCode(ex))));
            }
        }
        finally { _regionWindows.TryRemove(new KeyValuePair<string, DesktopFrameWindow>(sessionId, window)); }
    }
    /// <summary>
    /// Viewer side: lazily creates one bounded channel per session and starts its reader inside the
    /// factory.
    /// </summary>
    private void QueueRegionFrame(string sessionId, JsonElement payload, SignalConnection connection)
    {
        var channel = _regionReceivers.GetOrAdd(sessionId, key =>
        {
            var created = Channel.CreateBounded<JsonElement>(new BoundedChannelOptions(4)
            { SingleReader = true, SingleWriter = true, FullMode = BoundedChannelFullMode.Wait });
            _ = Task.Run(() => ReceiveRegionsAsync(sessionId, created, connection));
            return created;
        });
        // `Clone` detaches the element from its original JsonDocument so the reader task can use
        // it later.
        if (!channel.Writer.TryWrite(payload.Clone())) channel.Writer.TryComplete(new InvalidDataException("Fila de vídeo excedida."));
    }
    /// <summary>
    /// Processes one frame at a time and acknowledges each drawn frame. Each acknowledgment carries
    /// `streamId` and `ackSequence` back to the host so the host's window can release capacity.
    /// </summary>
    private async Task ReceiveRegionsAsync(string sessionId, Channel<JsonElement> channel, SignalConnection connection)
    {
        try
        {
            try
            {
                await foreach (var payload in channel.Reader.ReadAllAsync(_windowLifetime.Token))
                {
                    // Stops when `StopRegionReceiver` has removed this channel or a newer channel
                    // has replaced it.
                    if (!_regionReceivers.TryGetValue(sessionId, out var current) || current != channel) break;
                    var header = payload.Deserialize<DesktopUpdate>(RegionJson) ?? throw new InvalidDataException("Quadro vazio.");
                    var timestamp = Stopwatch.GetTimestamp();
                    // Decoding runs on the background task and is timed so `PresentRegions` can
                    // show the decode cost.
                    var decoded = DesktopTileDecoder.Decode(header);
                    var decodeMs = Stopwatch.GetElapsedTime(timestamp).TotalMilliseconds;
                    // The currency check is repeated on the UI thread because the channel may have
                    // been replaced while decoding. Exceptions from `PresentRegions`, such as a
                    // sequence mismatch, surface here and end the loop.
                    var drawn = await Dispatcher.InvokeAsync(() => _regionReceivers.TryGetValue(sessionId, out var live)
                        && live == channel && PresentRegions(sessionId, payload, decoded, decodeMs), System.Windows.Threading.DispatcherPriority.Background);
                    // `PresentRegions` returns true for frames it deliberately skips as well, so
                    // those are acknowledged too and the sender does not stall.
                    if (drawn)
                        await connection.SendAsync(new { type = "screen.start", sessionId, payload = new { streamId = header.StreamId, ackSequence = header.Sequence } }, _windowLifetime.Token);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or FormatException or NotSupportedException or ArgumentException or InvalidOperationException or WebSocketException)
            {
                // The status message is skipped while the window is closing.
                if (!_closing) await Dispatcher.InvokeAsync(() => SetViewerStatus(sessionId, "A imagem foi interrompida. Reconecte para sincronizar a tela.", false));
            }
        }
        finally { _regionReceivers.TryRemove(new KeyValuePair<string, Channel<JsonElement>>(sessionId, channel)); }
    }
    /// <summary>
    /// Applies a decoded update to the session's persistent bitmap. Returns false only when closing
    /// or when the viewer is gone. Duplicate or older sequences and frames for a display not
    /// accepted return true without drawing.
    /// </summary>
    private bool PresentRegions(string sessionId, JsonElement payload, DecodedDesktopUpdate decoded, double decodeMs)
    {
        if (_closing || !_viewerSessions.TryGetValue(sessionId, out var viewer)) return false;
        var header = decoded.Header;
        if (!AcceptDisplayFrame(viewer, header.Display)) return true;

        _regionSurfaces.TryGetValue(sessionId, out var surface);
        if (surface?.StreamId == header.StreamId && header.Sequence <= surface.Sequence) return true;

        // A reset builds a fresh Bgr32 bitmap and sets the stored sequence one below the header.
        // Example: a reset at sequence 10 stores 9, the check below passes with 10 == 9 + 1, and
        // the next frame must be 11.
        if (header.Reset)
        {
            surface = new RegionSurface(header.StreamId, header.Sequence - 1L,
                new WriteableBitmap(header.Width, header.Height, 96, 96, PixelFormats.Bgr32, null));
        }
        // Anything other than the exact next sequence on the same stream and size is rejected.
        // This includes a gap, a new stream without reset, or changed dimensions. The exception
        // ends the receiver loop.
        if (surface is null || surface.StreamId != header.StreamId || header.Sequence != surface.Sequence + 1L
            || surface.Bitmap.PixelWidth != header.Width || surface.Bitmap.PixelHeight != header.Height)
            throw new InvalidDataException("Sequência de vídeo divergente.");

        foreach (var patch in decoded.Patches)
            surface.Bitmap.WritePixels(patch.Rect, patch.Pixels, patch.Rect.Width * 4, 0);
        // The stored sequence advances before presenting, so a repeat of this frame is treated as
        // stale.
        _regionSurfaces[sessionId] = surface with { Sequence = header.Sequence };
        PresentRemoteFrame(sessionId, payload, surface.Bitmap);
        viewer.PerformanceStatus.Text = $"{header.Width} × {header.Height} · {header.Format}";
        viewer.PerformanceStatus.ToolTip = $"{header.CaptureMethod} · Captura: {header.CaptureMs:0} ms · Codificação: {header.EncodeMs:0} ms\n"
            + $"Decodificação: {decodeMs:0} ms · Entrega e confirmação anterior: {header.DeliveryMs:0} ms\nAté 2 atualizações em trânsito. A resolução não cai automaticamente.";
        return true;
    }
    /// <summary>
    /// Removing the channel first makes the reader's currency checks fail. Completing the writer
    /// lets `ReadAllAsync` finish. Dropping the surface means the next stream must begin with a
    /// reset frame.
    /// </summary>
    private void StopRegionReceiver(string sessionId)
    {
        if (_regionReceivers.TryRemove(sessionId, out var pipeline)) pipeline.Writer.TryComplete();
        _regionSurfaces.Remove(sessionId);
    }

    /// <summary>
    /// Enter submits the visible login or registration form, except when modifiers are held, a
    /// button has focus, a dropdown is open or a multiline box takes Enter itself.
    /// </summary>
    private void Authentication_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None || e.OriginalSource is Button) return;
        if (e.OriginalSource is ComboBox { IsDropDownOpen: true } || e.OriginalSource is TextBox { AcceptsReturn: true }) return;
        // The key is marked handled before the repeat check, so a held Enter is swallowed but does
        // not submit again.
        e.Handled = true;
        if (e.IsRepeat) return;
        var button = ReferenceEquals(sender, RegistrationView) ? RegisterButton : LoginButton;
        if (button.IsEnabled && button.IsVisible) button.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
    }
    /// <summary>
    /// The first call starts the single inbox worker, guarded by `Interlocked.Exchange`. If the
    /// inbox refuses the write, the transfer is cancelled and the peer is notified.
    /// </summary>
    private void QueueFileMessage(string sessionId, string type, JsonElement payload)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return;
        if (Interlocked.Exchange(ref _fileWorkerStarted, 1) == 0) _ = Task.Run(ProcessFileInboxAsync);
        if (!_fileInbox.Writer.TryWrite((sessionId, type, payload.Clone())))
            _ = CancelTransferForSessionAsync(sessionId, PayloadString(payload, "transferId"), true);
    }
    /// <summary>
    /// Messages run one at a time in arrival order, so chunks are written in order. Any type other
    /// than "file.chunk" is treated as completion, and a failure cancels only that transfer.
    /// </summary>
    private async Task ProcessFileInboxAsync()
    {
        await foreach (var (sessionId, type, payload) in _fileInbox.Reader.ReadAllAsync())
        {
            try
            {
                if (type == "file.chunk") await ReceiveFileChunkAsync(sessionId, payload);
                else await CompleteIncomingFileAsync(sessionId, payload);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or WebSocketException or FormatException)
            { await CancelTransferForSessionAsync(sessionId, PayloadString(payload, "transferId"), true); }
        }
    }
    /// <summary>
    /// Ignores ids that belong to another session, so one session cannot cancel another's transfer.
    /// The "sessionId:id" key matches the prefix cleanup in `CancelSessionTransfersAsync`.
    /// </summary>
    private async Task CancelTransferForSessionAsync(string sessionId, string id, bool notify)
    {
        if (string.IsNullOrEmpty(sessionId) || string.IsNullOrEmpty(id)) return;
        if (_outgoingTransfers.TryGetValue(id, out var outgoing) && outgoing.SessionId != sessionId) return;
        if (_incomingTransfers.TryGetValue(id, out var incoming) && incoming.SessionId != sessionId) return;
        _cancelledFileOffers.TryAdd(sessionId + ":" + id, 0);
        await CancelTransferAsync(id, notify);
    }

    /// <summary>
    /// Shows one badge while any host session exists and tears it down, resetting the control
    /// block, when none remain or the window is closing.
    /// </summary>
    private void RefreshSessionBadge()
    {
        if (_hostSessionPermissions.IsEmpty || _closing)
        {
            _sessionBadge?.Dismiss();
            _sessionBadge = null;
            _hostControlBlocked = false;
            return;
        }
        if (_sessionBadge is null)
        {
            _sessionBadge = new SessionBadgeWindow();
            _sessionBadge.EndRequested += (_, _) => HostDisconnect_Click(this, new RoutedEventArgs());
            _sessionBadge.ControlRequested += (_, _) =>
            {
                // Blocking control releases keys and buttons already pressed on the host so none
                // stay held. Then the badge is redrawn with the new state.
                _hostControlBlocked = !_hostControlBlocked;
                if (_hostControlBlocked) _remoteDesktop.ReleasePressedInputs();
                RefreshSessionBadge();
            };
            _sessionBadge.FilesRequested += (_, _) => OpenTransferCenter();
            _sessionBadge.ChatRequested += (_, _) =>
            {
                RestoreMainWindow();
                OpenHostChat_Click(this, new RoutedEventArgs());
            };
            _sessionBadge.Show();
        }
        // Chaves distintas podem ser técnicos diferentes; não exibir o responsável errado.
        var names = _hostSessionPermissions.Keys.Select(id => _hostTechnicians.GetValueOrDefault(id)?.DisplayName ?? "Técnico autenticado").Distinct().ToArray();
        // The company shown comes from the first session key's technician and is empty when that
        // technician is unknown.
        var company = _hostTechnicians.GetValueOrDefault(_hostSessionPermissions.Keys.First())?.CompanyName ?? "";
        // Permissions are merged across all sessions, so control and chat buttons appear if any
        // session has them.
        var allPermissions = _hostSessionPermissions.Values.SelectMany(x => x).Distinct().ToArray();
        _sessionBadge.SetSession(string.Join(", ", names), company,
            _hostControlBlocked ? "Controle bloqueado por você · a tela continua compartilhada" : FormatSignalPermissions(allPermissions),
            _hostControlBlocked, allPermissions.Contains("control"), allPermissions.Contains("chat"));
    }
    private void RestoreMainWindow()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Sends a key-up for every key the viewer still holds. `PressedKeys` is copied with `ToArray`
    /// first because it is cleared right after.
    /// </summary>
    private void ReleaseViewerKeys(string sessionId)
    {
        if (!_viewerSessions.TryGetValue(sessionId, out var viewer)) return;
        foreach (var key in viewer.PressedKeys.ToArray()) _ = SendViewerInputAsync(sessionId, "input.key", new { key, pressed = false }, false);
        viewer.PressedKeys.Clear();
    }
    /// <summary>
    /// Only sessions with "control" permission send mouse-ups, one per button that `ReleaseAll`
    /// reports, at the last pointer position.
    /// </summary>
    private void ReleaseViewerMouse(string sessionId)
    {
        if (!_viewerSessions.TryGetValue(sessionId, out var viewer) || !viewer.Permissions.Contains("control")) return;
        foreach (var button in viewer.MouseButtons.ReleaseAll())
            _ = SendViewerInputAsync(sessionId, "input.mouse",
                new { action = "up", x = viewer.LastPointerX, y = viewer.LastPointerY, button, delta = 0 }, false);
    }
    /// <summary>
    /// In native mode the image shows frame pixels one-to-one times zoom. Dividing by the DPI scale
    /// turns device pixels into layout units: at 150% DPI a 1920-pixel frame at zoom 1 becomes 1280
    /// units. NaN lets layout fit the image instead, with scrollbars disabled.
    /// </summary>
    private static void ApplyViewerScale(ViewerSession viewer)
    {
        if (viewer.ScreenScroll is null) return;
        var dpi = VisualTreeHelper.GetDpi(viewer.Image);
        viewer.Image.Width = viewer.NativeScale && viewer.LastFrameWidth > 0
            ? viewer.LastFrameWidth * viewer.ZoomFactor / dpi.DpiScaleX : double.NaN;
        viewer.Image.Height = viewer.NativeScale && viewer.LastFrameHeight > 0
            ? viewer.LastFrameHeight * viewer.ZoomFactor / dpi.DpiScaleY : double.NaN;
        viewer.Image.Stretch = Stretch.Uniform;
        viewer.ScreenScroll.HorizontalScrollBarVisibility = viewer.NativeScale
            ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
        viewer.ScreenScroll.VerticalScrollBarVisibility = viewer.NativeScale
            ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
    }

    private void OpenTransferCenter_Click(object sender, RoutedEventArgs e) => OpenTransferCenter();
    /// <summary>
    /// Keeps a single transfer window. `Closed` clears the field so the next call creates a new
    /// one, and cancels from it notify the peer.
    /// </summary>
    private void OpenTransferCenter()
    {
        if (_transferCenter is null)
        {
            _transferCenter = new TransferCenterWindow(_transferHistory);
            _transferCenter.CancelRequested += async id => await CancelTransferAsync(id, true);
            _transferCenter.Closed += (_, _) => _transferCenter = null;
        }
        if (!_transferCenter.IsVisible) _transferCenter.Show();
        if (_transferCenter.WindowState == WindowState.Minimized) _transferCenter.WindowState = WindowState.Normal;
        _transferCenter.Activate();
    }
    /// <summary>
    /// Calls from other threads are re-posted to the UI thread. Duplicate ids are ignored, and new
    /// entries go first.
    /// </summary>
    private void TrackTransfer(string id, string sessionId, string name, long size, bool incoming, string destination = "")
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => TrackTransfer(id, sessionId, name, size, incoming, destination)); return; }
        if (_transferHistory.Any(x => x.Id == id)) return;
        _transferHistory.Insert(0, new TransferItem(id, sessionId, name, incoming ? "↓ Recebendo" : "↑ Enviando", size) { Destination = destination });
        while (_transferHistory.Count > 100 && _transferHistory.LastOrDefault(x => !x.CanCancel) is { } old) _transferHistory.Remove(old);
    }
    private void TrackProgress(string id, string text, double percent, bool finished = false, bool success = false)
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => TrackProgress(id, text, percent, finished, success)); return; }
        // Unknown ids are ignored.
        _transferHistory.FirstOrDefault(x => x.Id == id)?.Update(text, percent, finished, success);
    }
    /// <summary>
    /// An outgoing transfer is removed and its token cancelled. Its source file is deleted only
    /// when marked delete-after-send and no send is in progress.
    /// </summary>
    private async Task CancelTransferAsync(string id, bool notify = true)
    {
        string? sessionId = null;
        SignalConnection? connection = null;
        if (_outgoingTransfers.TryRemove(id, out var outgoing))
        {
            sessionId = outgoing.SessionId; connection = outgoing.Connection; outgoing.Cancellation.Cancel();
            if (outgoing.DeleteAfterSend && outgoing.Sending == 0) TryDeleteTransferFile(outgoing.Path);
        }
        if (_incomingTransfers.TryGetValue(id, out var incoming))
        {
            // Waiting on the write lock keeps the stream from being closed mid-chunk. Re-checking
            // removal under the lock makes only one canceller dispose the stream and delete the
            // temporary file.
            await incoming.WriteLock.WaitAsync();
            try
            {
                if (_incomingTransfers.TryRemove(id, out _))
                {
                    sessionId = incoming.SessionId; connection = incoming.Connection;
                    await incoming.Stream.DisposeAsync(); TryDeleteTransferFile(incoming.TemporaryPath);
                }
            }
            finally { incoming.WriteLock.Release(); }
        }
        TrackProgress(id, "Transferência cancelada", 0, true, false);
        // The peer is told only when the transfer was found here. A failed send on a broken socket
        // is ignored.
        if (notify && connection is not null && sessionId is not null)
            try { await connection .SendAsync(new { type = "file.reject", sessionId, payload = new { transferId = id, reason = "Transferência cancelada pelo outro computador." } }); } catch (WebSocketException) { }
    }
    private async Task CancelSessionTransfersAsync(string sessionId)
    {
        // Ids are collected into an array before cancelling, since cancellation removes entries
        // from these maps.
        var ids = _outgoingTransfers.Values.Where(x => x.SessionId == sessionId).Select(x => x.TransferId)
            .Concat(_incomingTransfers.Values.Where(x => x.SessionId == sessionId).Select(x => x.TransferId)).Distinct().ToArray();
        foreach (var id in ids) await CancelTransferAsync(id, false);
        // Clears this session's cancelled-offer markers once its transfers are gone.
        foreach (var key in _cancelledFileOffers.Keys.Where(x => x.StartsWith(sessionId + ":", StringComparison.Ordinal))) _cancelledFileOffers.TryRemove(key, out _);
    }
    private static void TryDeleteTransferFile(string path)
    {
        // Delete failures are ignored, so cancellation proceeds even if the file stays.
        try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
