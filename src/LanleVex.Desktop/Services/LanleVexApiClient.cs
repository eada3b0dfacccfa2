/*
 * Wraps one HttpClient with typed calls to the backend's account, registration and record
 * endpoints. Every POST goes through PostAsync, which sends the payload as JSON and passes the
 * response to ReadAsync; the GET calls use ReadAsync directly. ReadAsync returns the deserialized
 * body when the status is a success. Otherwise it throws ApiRequestException, carrying the
 * server's message when it can read one. The bearer token set by SetToken lives on the shared
 * client's default headers, so it applies to every later request until it is replaced or cleared,
 * and all paths are relative to the client's BaseAddress.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using LanleVex.Desktop.Models;

namespace LanleVex.Desktop.Services;

public sealed class LanleVexApiClient(HttpClient httpClient)
{
    private readonly HttpClient _httpClient = httpClient;
    /// <summary>
    /// Case-insensitive matching lets response JSON in any casing bind to the model properties;
    /// with no naming policy, anonymous payload members are written with their names exactly as
    /// declared, such as deviceCode or passwordConfirmation.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public Uri? BaseAddress => _httpClient.BaseAddress;

    /// <summary>
    /// A null, empty or whitespace token removes the Authorization header, which clears the login;
    /// because the header is stored on DefaultRequestHeaders it is sent with every later call made
    /// through this HttpClient.
    /// </summary>
    public void SetToken(string token) => _httpClient.DefaultRequestHeaders.Authorization = string.IsNullOrWhiteSpace(token) ? null : new AuthenticationHeaderValue("Bearer", token);

    public async Task<bool> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        // Without a base address the relative path "health" could not be resolved, so the check
        // reports the server as unavailable instead of letting GetAsync throw.
        if (_httpClient.BaseAddress is null) return false;
        try
        {
            using var response = await _httpClient.GetAsync("health", cancellationToken);
            // Only the status code is checked; the response body is never read.
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (OperationCanceledException)
        {
            // Both caller cancellation and HttpClient timeouts surface as
            // OperationCanceledException, and both are reported as unhealthy rather than rethrown.
            return false;
        }
    }

    public Task<ApiLoginStepResponse> BeginLoginAsync(string username, string password, CancellationToken cancellationToken = default)
        => PostAsync<ApiLoginStepResponse>("auth/login", new { username, password }, cancellationToken);

    public Task<ApiLoginResponse> CompletePinAsync(string challenge, string pin, CancellationToken cancellationToken = default)
        => PostAsync<ApiLoginResponse>("auth/pin", new { challenge, pin }, cancellationToken);

    public Task<ApiMessageResponse> RequestPasswordResetAsync(string identity, CancellationToken cancellationToken = default)
        => PostAsync<ApiMessageResponse>("auth/password/request", new { identity }, cancellationToken);

    public Task<ApiGoogleDeviceStart> StartGoogleDeviceLoginAsync(CancellationToken cancellationToken = default)
        => PostAsync<ApiGoogleDeviceStart>("auth/google/device/start", new { }, cancellationToken);

    public Task<ApiLoginStepResponse> CompleteGoogleDeviceLoginAsync(string deviceCode, CancellationToken cancellationToken = default)
        => PostAsync<ApiLoginStepResponse>("auth/google/device/complete", new { deviceCode }, cancellationToken);

    public Task<ApiLoginResponse> RegisterAsync(string accountType, string plan, string name, string company, string email, string? phone, string username, string password, string passwordConfirmation, string pin, bool consent, CancellationToken cancellationToken = default)
        => PostAsync<ApiLoginResponse>("auth/register", new { accountType, plan, name, company, email, phone, username, password, passwordConfirmation, pin, consent }, cancellationToken);

    public Task<ApiLoginResponse> RegisterClientAsync(string invitationCode, string name, string email, string username, string password, string passwordConfirmation, bool consent, CancellationToken cancellationToken = default)
        => PostAsync<ApiLoginResponse>("client/register", new { invitationCode, name, email, username, password, passwordConfirmation, consent }, cancellationToken);

    public Task<ApiMessageResponse> ChangeCredentialsAsync(string currentPassword, string? currentPin, string? newPassword, string? passwordConfirmation, string? newPin, string? pinConfirmation, CancellationToken cancellationToken = default)
        => PostAsync<ApiMessageResponse>("v1/account/credentials", new { currentPassword, currentPin, newPassword, passwordConfirmation, newPin, pinConfirmation }, cancellationToken);

    public Task<ApiItemResponse<ApiUser>> SaveProfileAsync(string name, string email, string? phone, string? jobTitle, CancellationToken cancellationToken = default)
        => PostAsync<ApiItemResponse<ApiUser>>("v1/profile", new { name, email, phone, jobTitle }, cancellationToken);

    /// <summary>
    /// The body is deserialized as object? and then discarded, so this call only signals failure by
    /// the exception ReadAsync throws.
    /// </summary>
    public async Task UpdatePresenceAsync(string status, string? activity, string? device, CancellationToken cancellationToken = default)
        => await PostAsync<object?>("v1/presence", new { status, activity, device }, cancellationToken);

    public async Task<ApiLoginResponse> GetAccountAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync("v1/me", cancellationToken);
        return await ReadAsync<ApiLoginResponse>(response, cancellationToken);
    }

    public async Task<ApiBootstrapResponse> GetBootstrapAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync("v1/bootstrap", cancellationToken);
        return await ReadAsync<ApiBootstrapResponse>(response, cancellationToken);
    }

    public Task<ApiItemResponse<ApiCompany>> SaveCompanyAsync(object payload, CancellationToken cancellationToken = default)
        => PostAsync<ApiItemResponse<ApiCompany>>("v1/companies", payload, cancellationToken);

    public Task<ApiItemResponse<ApiClient>> SaveClientAsync(object payload, CancellationToken cancellationToken = default)
        => PostAsync<ApiItemResponse<ApiClient>>("v1/clients", payload, cancellationToken);

    /// <summary>
    /// With the defaults, this creates a single-use invitation for the client_user role that
    /// expires after 7 days.
    /// </summary>
    public Task<ApiInvitationResponse> CreateInvitationAsync(string clientId, string email, string role = "client_user", int expiresInDays = 7, int maxUses = 1, CancellationToken cancellationToken = default)
        => PostAsync<ApiInvitationResponse>("v1/invitations", new { clientId, email, role, expiresInDays, maxUses }, cancellationToken);

    public Task<ApiTeamInvitationResponse> InviteTechnicianAsync(string name, string email, string companyId, CancellationToken cancellationToken = default)
        => PostAsync<ApiTeamInvitationResponse>("v1/team/invitations", new { name, email, companyId }, cancellationToken);

    public Task<ApiItemResponse<ApiTicket>> SaveTicketAsync(object payload, CancellationToken cancellationToken = default)
        => PostAsync<ApiItemResponse<ApiTicket>>("v1/tickets", payload, cancellationToken);

    public Task<ApiItemResponse<ApiWorkOrder>> SaveWorkOrderAsync(object payload, CancellationToken cancellationToken = default)
        => PostAsync<ApiItemResponse<ApiWorkOrder>>("v1/work-orders", payload, cancellationToken);

    public Task<ApiItemResponse<ApiReminder>> SaveReminderAsync(object payload, CancellationToken cancellationToken = default)
        => PostAsync<ApiItemResponse<ApiReminder>>("v1/reminders", payload, cancellationToken);

    public Task<ApiItemResponse<ApiAppointment>> SaveAppointmentAsync(object payload, CancellationToken cancellationToken = default)
        => PostAsync<ApiItemResponse<ApiAppointment>>("v1/appointments", payload, cancellationToken);

    /// <summary>
    /// The endpoint is inserted as a path segment, so endpoint "tickets" with id "42" posts {id,
    /// status} to v1/tickets/status.
    /// </summary>
    public async Task SetStatusAsync(string endpoint, string id, string status, CancellationToken cancellationToken = default)
        => await PostAsync<object?>($"v1/{endpoint}/status", new { id, status }, cancellationToken);

    /// <summary>
    /// Deletion is a POST to v1/{endpoint}/delete, not an HTTP DELETE, and the id travels in the
    /// JSON body.
    /// </summary>
    public async Task DeleteAsync(string endpoint, string id, CancellationToken cancellationToken = default)
        => await PostAsync<object?>($"v1/{endpoint}/delete", new { id }, cancellationToken);

    private async Task<T> PostAsync<T>(string path, object payload, CancellationToken cancellationToken)
    {
        // The response is disposed only after ReadAsync has finished reading its content.
        using var response = await _httpClient.PostAsJsonAsync(path, payload, JsonOptions, cancellationToken);
        return await ReadAsync<T>(response, cancellationToken);
    }

    /// <summary>
    /// A non-success status never returns a value: the method throws ApiRequestException with the
    /// status code, so callers can branch on a case such as 401.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            var data = await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken);
            // A successful response whose body deserializes to null, such as the JSON literal
            // null, is treated as an error with a fixed message.
            return data ?? throw new ApiRequestException("O servidor retornou uma resposta vazia.", response.StatusCode);
        }

        var message = "Não foi possível concluir a operação.";
        try
        {
            // Error bodies are expected to look like {"message": "..."}; any other fields are
            // ignored.
            var error = await response.Content.ReadFromJsonAsync<ApiError>(JsonOptions, cancellationToken);
            if (!string.IsNullOrWhiteSpace(error?.Message)) message = error.Message;
        }
        catch (JsonException)
        {
        }
        // When the error body is not valid JSON or has no non-blank message, the generic fallback
        // message set above is used.
        throw new ApiRequestException(message, response.StatusCode);
    }

    /// <summary>
    /// Used only to pull the message field out of error responses.
    /// </summary>
    private sealed class ApiError
    {
        public string Message { get; set; } = "";
    }
}

/// <summary>
/// Pairs the user-facing message with the HTTP status; both API clients throw it for rejected
/// requests.
/// </summary>
public sealed class ApiRequestException(string message, HttpStatusCode statusCode) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
}
