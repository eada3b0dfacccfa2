/*
 * Defines the mutable shapes of server responses, from a bootstrap bundle of the signed-in
 * account's related records down to single-item, message and invitation wrappers. Non-nullable
 * references start as new objects or empty lists, so readers find them empty rather than null when
 * unset; Company and Client stay null when unset.
 */
namespace LanleVex.Desktop.Models;
public sealed class ApiBootstrapResponse
{
    public ApiCompany? Company { get; set; }
    public ApiClient? Client { get; set; }
    public ApiUser User { get; set; } = new();
    public ApiAccess Access { get; set; } = new();
    public List<ApiCompany> Companies { get; set; } = [];
    public List<ApiClient> Clients { get; set; } = [];
    public List<ApiUser> Team { get; set; } = [];
    public List<ApiTicket> Tickets { get; set; } = [];
    public List<ApiWorkOrder> WorkOrders { get; set; } = [];
    public List<ApiReminder> Reminders { get; set; } = [];
    public List<ApiAppointment> Appointments { get; set; } = [];
    public List<ApiInvoice> Invoices { get; set; } = [];
    public List<ApiFinancialEntry> FinancialEntries { get; set; } = [];
}
/// <summary>
/// For value-type arguments T? is just T, so an unset Item holds that type's default rather than
/// null.
/// </summary>
public sealed class ApiItemResponse<T> { public T? Item { get; set; } }
public sealed class ApiMessageResponse { public string Message { get; set; } = ""; }
public sealed class ApiInvitationResponse { public ApiInvitation Invitation { get; set; } = new(); }
public sealed class ApiTeamInvitationResponse
{
    public string ActivationUrl { get; set; } = "";
    /// <summary>
    /// Left unset, ExpiresAt is default(DateTimeOffset), the minimum value at offset zero, not an
    /// empty marker.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; set; }
    public bool EmailDelivered { get; set; }
}
