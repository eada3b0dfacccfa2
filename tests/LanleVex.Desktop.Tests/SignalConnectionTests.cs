using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using LanleVex.Desktop.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace LanleVex.Desktop.Tests;

public sealed class SignalConnectionTests
{
    [Fact]
    public async Task ClosingFromTheOtherEndRaisesDisconnectedOnce()
    {
        await using var peer = await WebSocketPeer.StartAsync(async socket =>
        {
            await ReadTextAsync(socket);
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
        });
        await using var connection = new SignalConnection();
        var disconnected = 0;
        var gone = new TaskCompletionSource();
        connection.Disconnected += (_, _) => { Interlocked.Increment(ref disconnected); gone.TrySetResult(); };
        await connection.ConnectAsync(peer.Address, CancellationToken.None);
        connection.StartReceiving();
        await connection.SendAsync(new { Type = "chat.message" });

        await gone.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await Task.Delay(200);
        Assert.Equal(1, disconnected);
        await Assert.ThrowsAsync<WebSocketException>(() => connection.SendAsync(new { type = "late" }));
        await connection.DisposeAsync();
        Assert.Equal(1, disconnected);
    }

    [Fact]
    public async Task ClosingOurOwnEndRaisesDisconnectedOnce()
    {
        await using var peer = await WebSocketPeer.StartAsync(async socket => await ReadTextAsync(socket));
        var connection = new SignalConnection();
        var disconnected = 0;
        connection.Disconnected += (_, _) => Interlocked.Increment(ref disconnected);
        await connection.ConnectAsync(peer.Address, CancellationToken.None);
        connection.StartReceiving();

        await connection.DisposeAsync();
        await connection.DisposeAsync();
        Assert.Equal(1, disconnected);
    }

    [Fact]
    public async Task AMessageInFlightFailsWhenTheSocketDropsMidSend()
    {
        await using var peer = await WebSocketPeer.StartAsync(async socket =>
        {
            await Task.Delay(500);
            socket.Abort();
        });
        await using var connection = new SignalConnection();
        await connection.ConnectAsync(peer.Address, CancellationToken.None);

        var inFlight = connection.SendAsync(new { type = "file.chunk", data = new string('x', 32 * 1024 * 1024) });
        await Assert.ThrowsAsync<WebSocketException>(() => inFlight.WaitAsync(TimeSpan.FromSeconds(20)));
    }

    [Fact]
    public async Task OnlyTheNewestFrameOfAKeyWaits()
    {
        var readNow = new TaskCompletionSource();
        var frames = new List<int>();
        var lastSeen = new TaskCompletionSource();
        await using var peer = await WebSocketPeer.StartAsync(async socket =>
        {
            await readNow.Task;
            while (await ReadTextAsync(socket) is { } text)
            {
                using var message = JsonDocument.Parse(text);
                if (message.RootElement.GetProperty("type").GetString() != "screen.frame") continue;
                var number = message.RootElement.GetProperty("payload").GetProperty("n").GetInt32();
                frames.Add(number);
                if (number == 5) lastSeen.TrySetResult();
            }
        });
        await using var connection = new SignalConnection();
        await connection.ConnectAsync(peer.Address, CancellationToken.None);

        var blocking = connection.SendAsync(new { type = "file.chunk", data = new string('x', 32 * 1024 * 1024) });
        for (var n = 1; n <= 5; n++)
            await connection.SendLatestFrameAsync("screen:s", new { type = "screen.frame", payload = new { n } });
        Assert.True(connection.HasPendingFrame("screen:s"));
        Assert.False(connection.HasPendingFrame("screen:other"));

        readNow.SetResult();
        await blocking.WaitAsync(TimeSpan.FromSeconds(30));
        await lastSeen.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal([5], frames);
        Assert.False(connection.HasPendingFrame("screen:s"));
    }

    private static async Task<string?> ReadTextAsync(WebSocket socket)
    {
        var buffer = new byte[1024 * 1024];
        using var received = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            received.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return Encoding.UTF8.GetString(received.ToArray());
        }
    }

    /// <summary>A loopback WebSocket endpoint whose side of the conversation each test writes.</summary>
    private sealed class WebSocketPeer(WebApplication app) : IAsyncDisposable
    {
        public Uri Address { get; } = new(app.Urls.First().Replace("http://", "ws://") + "/ws");

        public static async Task<WebSocketPeer> StartAsync(Func<WebSocket, Task> conversation)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            var app = builder.Build();
            app.UseWebSockets();
            app.Map("/ws", async (HttpContext context) =>
            {
                using var socket = await context.WebSockets.AcceptWebSocketAsync();
                try { await conversation(socket); }
                catch (WebSocketException) { }
            });
            await app.StartAsync();
            return new WebSocketPeer(app);
        }

        public async ValueTask DisposeAsync() => await app.DisposeAsync();
    }
}
