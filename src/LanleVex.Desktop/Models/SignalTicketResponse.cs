using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanleVex.Desktop.Models;

public sealed class SignalTicketResponse
{
    public string Ticket { get; set; } = "";
    public string WebSocketUrl { get; set; } = "";
    /// <summary>
    /// Defaults to true, so a response that omits this field treats the target as online.
    /// </summary>
    public bool TargetOnline { get; set; } = true;
    public DateTimeOffset ExpiresAt { get; set; }
    public List<SignalIceServer> IceServers { get; set; } = new();
}

public sealed class SignalIceServer
{
    /// <summary>
    /// Starts as an empty array, so a response without this field deserializes to an empty list
    /// rather than null.
    /// </summary>
    public string[] Urls { get; set; } = Array.Empty<string>();
    public string? Username { get; set; }
    public string? Credential { get; set; }
}

public sealed class RemoteSignalMessage : EventArgs
{
    public string Type { get; set; } = "";
    public SignalTechnician? Technician { get; set; }
    public string? SessionId { get; set; }
    public string? Code { get; set; }
    public string[] RequestedPermissions { get; set; } = Array.Empty<string>();
    public string[] GrantedPermissions { get; set; } = Array.Empty<string>();
    public JsonElement? Payload { get; set; }
}

public sealed class SignalTechnician
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string CompanyName { get; set; } = "";
    /// <summary>
    /// Falls back to a fixed label when Name is empty or whitespace.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? "Técnico autenticado" : Name;
}
