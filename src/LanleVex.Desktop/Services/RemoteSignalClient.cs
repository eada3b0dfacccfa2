/*
 * Obtains short-lived session tickets from the signalling server and opens the WebSocket
 * connection that a ticket authorizes. A host device requests a ticket with its own identity and
 * an access code. A technician requests one with an account token and the target device. Both
 * replies go through ReadTicketAsync, which accepts only a payload that has both a ticket and a
 * WebSocket URL, and ConnectAsync then appends that ticket to the URL as a query parameter.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using LanleVex.Desktop.Models;

namespace LanleVex.Desktop.Services;

public sealed class RemoteSignalClient(HttpClient httpClient)
{
    private readonly HttpClient _httpClient = httpClient;
    /// <summary>
    /// Web defaults write payload members in camelCase, and the extra flag keeps reading
    /// case-insensitive.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };

    public async Task<SignalTicketResponse> RequestHostTicketAsync(DeviceIdentity identity, string accessCode, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync("tickets/host", new { deviceId = identity.DeviceId, deviceKey = identity.DeviceKey, accessCode }, JsonOptions, cancellationToken);
        return await ReadTicketAsync(response, cancellationToken);
    }

    public async Task<SignalTicketResponse> RequestTechnicianTicketAsync(
        string accountToken,
        string targetDeviceId,
        string accessCode,
        IReadOnlyCollection<string> permissions,
        bool consentOnly = false,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "tickets/technician");
        // The token is set on this one request only, leaving the shared client's default headers
        // untouched.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accountToken);
        request.Content = JsonContent.Create(new { targetDeviceId, accessCode, permissions, consentOnly }, null, JsonOptions);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        return await ReadTicketAsync(response, cancellationToken);
    }

    public static async Task<SignalConnection> ConnectAsync(SignalTicketResponse issued, CancellationToken cancellationToken = default)
    {
        var separator = issued.WebSocketUrl.Contains('?', StringComparison.Ordinal) ? '&' : '?';
        // Escaping stops characters such as +, / or = in the ticket from being read as URL syntax.
        var uri = new Uri($"{issued.WebSocketUrl}{separator}ticket={Uri.EscapeDataString(issued.Ticket)}");
        var connection = new SignalConnection();
        try
        {
            await connection.ConnectAsync(uri, cancellationToken);
            return connection;
        }
        catch
        {
            // If connecting fails, the partly built connection is disposed before the exception is
            // rethrown, so the caller owns a connection only when one is returned.
            await connection.DisposeAsync();
            throw;
        }
    }

    private static async Task<SignalTicketResponse> ReadTicketAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            var payload = await response.Content.ReadFromJsonAsync<SignalTicketResponse>(JsonOptions, cancellationToken);
            // A success status with a missing ticket or URL is not accepted; it falls through to
            // the error mapping below.
            if (payload is not null && !string.IsNullOrWhiteSpace(payload.Ticket) && !string.IsNullOrWhiteSpace(payload.WebSocketUrl)) return payload;
        }
        // Statuses 401 and 422 get specific messages; every other status gets the generic one,
        // including a success whose body was incomplete.
        var message = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "Sua conta não está autorizada a iniciar conexões.",
            HttpStatusCode.UnprocessableEntity => "Número do computador ou chave temporária inválida.",
            _ => "O servidor de sessões não aceitou a solicitação."
        };
        throw new ApiRequestException(message, response.StatusCode);
    }
}
