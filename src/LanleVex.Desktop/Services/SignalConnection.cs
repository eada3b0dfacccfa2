using System.IO;
using System.Net.WebSockets;
using System.Text.Json;
using LanleVex.Desktop.Models;

namespace LanleVex.Desktop.Services;

/// <summary>
/// The signal channel to the LanleVex relay: one WebSocket of JSON text frames with web (camelCase) names.
/// A single sender writes every frame, so frames never interleave. Interactive messages go first; the newest
/// coalesced mouse move per key and the newest screen frame per key follow; file chunks (bulk) go only when
/// nothing else waits.
/// </summary>
public sealed class SignalConnection : IAsyncDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly ClientWebSocket _socket = new();
    private readonly CancellationTokenSource _stopSending = new();
    private readonly SemaphoreSlim _signal = new(0);
    private readonly object _gate = new();
    private readonly Queue<Outgoing> _interactive = new();
    private readonly Queue<Outgoing> _bulk = new();
    private readonly Dictionary<string, Outgoing> _latestControls = [];
    private readonly Dictionary<string, Outgoing> _latestFrames = [];
    private Task? _sender;
    private Task? _receiver;
    private Exception? _failure;
    private int _disconnected;
    private int _disposed;

    public event EventHandler<RemoteSignalMessage>? MessageReceived;
    public event EventHandler? Disconnected;

    public WebSocketState State => _socket.State;

    public async Task ConnectAsync(Uri uri, CancellationToken cancellationToken)
    {
        await _socket.ConnectAsync(uri, cancellationToken);
        _sender = Task.Run(SendLoopAsync);
    }

    public void StartReceiving() => _receiver ??= Task.Run(ReceiveLoopAsync);

    public Task SendAsync(object message, CancellationToken cancellationToken = default) =>
        Enqueue(_interactive, message, cancellationToken);

    public Task SendBulkAsync(object message, CancellationToken cancellationToken) =>
        Enqueue(_bulk, message, cancellationToken);

    public Task SendLatestFrameAsync(string key, object message) => Replace(_latestFrames, key, message);

    public bool HasPendingFrame(string key)
    {
        lock (_gate) return _latestFrames.ContainsKey(key);
    }

    public Task SendLatestControlAsync(string key, object message) => Replace(_latestControls, key, message);

    public void ClearLatestControl(string key)
    {
        lock (_gate)
            if (_latestControls.Remove(key, out var stale)) stale.Sent.TrySetCanceled();
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        await StopSendingAsync();
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            if (_socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closing", timeout.Token);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
        _socket.Abort();
        if (_receiver is not null) await _receiver.ConfigureAwait(false);
        Fail(new WebSocketException(WebSocketError.InvalidState, "O canal seguro foi encerrado."));
        _socket.Dispose();
        RaiseDisconnected();
    }

    private async Task StopSendingAsync()
    {
        _stopSending.Cancel();
        if (_sender is not null) await _sender.ConfigureAwait(false);
    }

    private Task Enqueue(Queue<Outgoing> queue, object message, CancellationToken cancellationToken)
    {
        var outgoing = Serialize(message);
        lock (_gate)
        {
            ThrowIfClosed();
            queue.Enqueue(outgoing);
        }
        _signal.Release();
        return outgoing.Sent.Task.WaitAsync(cancellationToken);
    }

    private Task Replace(Dictionary<string, Outgoing> latest, string key, object message)
    {
        var outgoing = Serialize(message);
        lock (_gate)
        {
            ThrowIfClosed();
            if (latest.Remove(key, out var stale)) stale.Sent.TrySetCanceled();
            latest[key] = outgoing;
        }
        _signal.Release();
        return Task.CompletedTask;
    }

    private static Outgoing Serialize(object message) =>
        new(JsonSerializer.SerializeToUtf8Bytes(message, message.GetType(), JsonOptions), new(TaskCreationOptions.RunContinuationsAsynchronously));

    private void ThrowIfClosed()
    {
        if (_failure is not null || _socket.State != WebSocketState.Open)
            throw new WebSocketException(WebSocketError.InvalidState, "O canal seguro não está aberto.");
    }

    private Outgoing? TakeNext()
    {
        lock (_gate)
        {
            if (_interactive.TryDequeue(out var next)) return next;
            foreach (var latest in new[] { _latestControls, _latestFrames })
            {
                if (latest.Count == 0) continue;
                var key = latest.Keys.First();
                latest.Remove(key, out next);
                return next;
            }
            return _bulk.TryDequeue(out next) ? next : null;
        }
    }

    private async Task SendLoopAsync()
    {
        Outgoing? inFlight = null;
        try
        {
            while (true)
            {
                await _signal.WaitAsync(_stopSending.Token);
                if ((inFlight = TakeNext()) is not { } outgoing) continue;
                await _socket.SendAsync(outgoing.Data, WebSocketMessageType.Text, true, CancellationToken.None);
                outgoing.Sent.TrySetResult();
            }
        }
        catch (OperationCanceledException) when (_stopSending.IsCancellationRequested) { }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or IOException)
        {
            Fail(ex as WebSocketException ?? new WebSocketException(WebSocketError.ConnectionClosedPrematurely, ex.Message, ex));
            inFlight?.Sent.TrySetException(_failure!);
            _socket.Abort();
            RaiseDisconnected();
        }
    }

    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                RemoteSignalMessage? received = null;
                try { received = JsonSerializer.Deserialize<RemoteSignalMessage>(message.GetBuffer().AsSpan(0, (int)message.Length), JsonOptions); }
                catch (JsonException) { }
                message.SetLength(0);
                if (received is not null) MessageReceived?.Invoke(this, received);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException or IOException) { }
        if (Volatile.Read(ref _disposed) != 0) return;
        await StopSendingAsync();
        Fail(new WebSocketException(WebSocketError.ConnectionClosedPrematurely, "O canal seguro foi fechado."));
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            if (_socket.State == WebSocketState.CloseReceived)
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closed", timeout.Token);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
        RaiseDisconnected();
    }

    private void Fail(Exception error)
    {
        List<Outgoing> pending;
        lock (_gate)
        {
            _failure ??= error;
            pending = [.. _interactive, .. _bulk, .. _latestControls.Values, .. _latestFrames.Values];
            _interactive.Clear(); _bulk.Clear(); _latestControls.Clear(); _latestFrames.Clear();
        }
        foreach (var outgoing in pending) outgoing.Sent.TrySetException(_failure);
    }

    private void RaiseDisconnected()
    {
        if (Interlocked.Exchange(ref _disconnected, 1) == 0) Disconnected?.Invoke(this, EventArgs.Empty);
    }

    private sealed record Outgoing(byte[] Data, TaskCompletionSource Sent);
}
