using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace LanleVex.Server;

// One signal socket: a customer's computer (host) or a technician's console bound to that computer.
sealed class Peer(WebSocket socket, SignalTicket ticket)
{
    readonly SemaphoreSlim _sending = new(1, 1);
    public readonly WebSocket Socket = socket;
    public readonly SignalTicket Ticket = ticket;

    public async Task SendAsync(string text)
    {
        await _sending.WaitAsync();
        try { await Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default); }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException or InvalidOperationException) { }
        finally { _sending.Release(); }
    }
}

sealed record Message(string? Type = null, string? SessionId = null, string[]? Permissions = null);

sealed record Session(string Id, Peer Technician, Peer Host, string[] Requested, object Who)
{
    public bool Accepted;
    public Peer Other(Peer peer) => peer == Host ? Technician : Host;
}

// The signal relay: each session's messages flow only between its technician's socket and its computer's socket.
sealed class Relay(Store store)
{
    static readonly string[] Permissions = ["view", "control", "clipboard", "files", "chat", "admin"];
    readonly Dictionary<string, Session> _sessions = [];

    public async Task HandleAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest) throw new ApiError(400, "Use uma conexão WebSocket.");
        SignalTicket? ticket;
        lock (store) ticket = store.TakeTicket(context.Request.Query["ticket"]);
        if (ticket is null) throw new ApiError(401, "Credencial de conexão inválida ou expirada.");
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var peer = new Peer(socket, ticket);
        Peer? replaced = null;
        if (ticket.Technician is null)
            lock (store) (replaced, store.Devices[ticket.DeviceId].Host) = (store.Devices[ticket.DeviceId].Host, peer);
        replaced?.Socket.Abort(); // a computer that registers again replaces its old socket, which ends that socket's sessions
        try
        {
            var buffer = new byte[64 * 1024];
            using var message = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                foreach (var (to, outgoing) in Dispatch(peer, text)) await to.SendAsync(outgoing);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        finally { await CloseAsync(peer); }
    }

    List<(Peer, string)> Dispatch(Peer from, string text)
    {
        Message message;
        try { message = JsonSerializer.Deserialize<Message>(text, JsonSerializerOptions.Web) ?? new(); }
        catch (JsonException) { return []; }
        var (type, sessionId, permissions) = (message.Type ?? "", message.SessionId ?? "", message.Permissions ?? []);

        lock (store)
        {
            var device = store.Devices[from.Ticket.DeviceId];
            if (type == "session.request" && from.Ticket.Technician is { } technician)
            {
                if (device.Host is not { } host) return [(from, Json(new { type = "server.error", code = "device_offline" }))];
                if (!from.Ticket.ConsentOnly && !Store.Same(from.Ticket.AccessCode, device.AccessCode)) return [(from, Json(new { type = "server.error", code = "invalid_access_code" }))];
                var who = new { id = technician.Id, name = technician.Name, companyName = store.Find("companies", technician.CompanyId)?.Text("name") ?? "" };
                var created = new Session(Store.NewId(), from, host, Permissions.Intersect(permissions).ToArray(), who);
                _sessions[created.Id] = created;
                return [(from, Json(new { type = "session.pending", sessionId = created.Id })),
                    (host, Json(new { type = "session.request", sessionId = created.Id, technician = who, requestedPermissions = created.Requested }))];
            }
            if (!_sessions.TryGetValue(sessionId, out var session) || (session.Host != from && session.Technician != from)) return [];
            if (type is "session.accept" or "session.reject" && (session.Host != from || session.Accepted)) return [];
            if (type == "session.accept")
            {
                session.Accepted = true;
                device.Trusted.Add(session.Technician.Ticket.Technician!.Id);
                var accepted = Json(new { type, sessionId, grantedPermissions = session.Requested.Intersect(permissions).ToArray(), technician = session.Who });
                return [(session.Technician, accepted), (session.Host, accepted)];
            }
            if (type is "session.reject" or "session.end")
            {
                _sessions.Remove(sessionId);
                return [(session.Other(from), Json(new { type, sessionId }))];
            }
            return session.Accepted ? [(session.Other(from), text)] : [];
        }
    }

    // A closing socket ends its sessions: the other side of each gets session.end.
    async Task CloseAsync(Peer peer)
    {
        List<Session> ended;
        lock (store)
        {
            if (store.Devices[peer.Ticket.DeviceId].Host == peer) store.Devices[peer.Ticket.DeviceId].Host = null;
            ended = _sessions.Values.Where(s => s.Host == peer || s.Technician == peer).ToList();
            foreach (var session in ended) _sessions.Remove(session.Id);
        }
        foreach (var session in ended) await session.Other(peer).SendAsync(Json(new { type = "session.end", sessionId = session.Id }));
    }

    static string Json(object message) => JsonSerializer.Serialize(message, JsonSerializerOptions.Web);
}
