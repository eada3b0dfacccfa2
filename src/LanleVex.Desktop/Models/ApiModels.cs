namespace LanleVex.Desktop.Models;

public sealed class ApiCompany
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string LegalName { get; set; } = "";
    public string TaxId { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string PlanCode { get; set; } = "";
    public string BillingStatus { get; set; } = "";
    public string TrialEndsAt { get; set; } = "";
    public int DueDay { get; set; }
    public bool Active { get; set; }
    public string Address { get; set; } = "";
    public string City { get; set; } = "";
    public string State { get; set; } = "";
    public string PostalCode { get; set; } = "";
}

public sealed class ApiClient
{
    public string Id { get; set; } = "";
    public string CompanyId { get; set; } = "";
    public string Name { get; set; } = "";
    public string LegalName { get; set; } = "";
    public string TaxId { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string ContractNumber { get; set; } = "";
    public int SlaHours { get; set; }
    public string Status { get; set; } = "";
    public bool Active { get; set; }
    public string Notes { get; set; } = "";
}

public sealed class ApiUser
{
    public string Id { get; set; } = "";
    public string CompanyId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Username { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string JobTitle { get; set; } = "";
    public string Role { get; set; } = "";
    public string LastSeenAt { get; set; } = "";
    public bool GoogleLinked { get; set; }
    public string PresenceStatus { get; set; } = "";
    public bool Online { get; set; }
    public string Activity { get; set; } = "";
}

/// <summary>What the caller's role may do; the app reads no member of it.</summary>
public sealed class ApiAccess { }

public sealed class ApiTicket
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Description { get; set; } = "";
    public string Priority { get; set; } = "";
    public string Status { get; set; } = "";
    public string AssigneeUserId { get; set; } = "";
    public string SlaDueAt { get; set; } = "";
}

public sealed class ApiWorkOrder
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string Type { get; set; } = "";
    public string Status { get; set; } = "";
    public string AssigneeUserId { get; set; } = "";
    public string ScheduledAt { get; set; } = "";
    public decimal Hours { get; set; }
    public string Parts { get; set; } = "";
}

public sealed class ApiReminder
{
    public string Id { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string Title { get; set; } = "";
    public string DueAt { get; set; } = "";
    public string Priority { get; set; } = "";
    public bool Done { get; set; }
    public string RelatedType { get; set; } = "";
    public string RelatedId { get; set; } = "";
}

public sealed class ApiAppointment
{
    public string Id { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string StartsAt { get; set; } = "";
    public string EndsAt { get; set; } = "";
    public string Type { get; set; } = "";
    public string Status { get; set; } = "";
    public string AssigneeUserId { get; set; } = "";
    public int ReminderMinutes { get; set; }
    public string RelatedTicketId { get; set; } = "";
}

public sealed class ApiInvoice
{
    public string Id { get; set; } = "";
    public string CompanyId { get; set; } = "";
    public string Number { get; set; } = "";
    public string Reference { get; set; } = "";
    public decimal Amount { get; set; }
    public string DueAt { get; set; } = "";
    public string PaidAt { get; set; } = "";
    public string Status { get; set; } = "";
}

public sealed class ApiFinancialEntry
{
    public string Id { get; set; } = "";
    public string CompanyId { get; set; } = "";
    public string TechnicianId { get; set; } = "";
    public string Type { get; set; } = "";
    public string Description { get; set; } = "";
    public string Category { get; set; } = "";
    public decimal Amount { get; set; }
    public string CompetenceAt { get; set; } = "";
    public string DueAt { get; set; } = "";
    public string PaidAt { get; set; } = "";
    public string Status { get; set; } = "";
    public string PaymentMethod { get; set; } = "";
    public string Recurrence { get; set; } = "";
    public string Notes { get; set; } = "";
}

public sealed class ApiInvitation
{
    public string Code { get; set; } = "";
    public bool EmailDelivered { get; set; }
}

/// <summary>The signed-in account: its bearer token and who it belongs to.</summary>
public sealed class ApiLoginResponse
{
    public string Token { get; set; } = "";
    public DateTimeOffset ExpiresAt { get; set; }
    public ApiUser User { get; set; } = new();
    public ApiCompany? Company { get; set; }
    public ApiClient? Client { get; set; }
}

/// <summary>A login step: a PIN challenge, a pending Google approval, or the session itself.</summary>
public sealed class ApiLoginStepResponse
{
    public string Challenge { get; set; } = "";
    public bool PinRequired { get; set; }
    public bool Pending { get; set; }
    public string Token { get; set; } = "";
    public DateTimeOffset ExpiresAt { get; set; }
    public ApiUser? User { get; set; }
    public ApiCompany? Company { get; set; }
    public ApiClient? Client { get; set; }

    public ApiLoginResponse ToLoginResponse() => new()
    {
        Token = Token,
        ExpiresAt = ExpiresAt,
        User = User ?? new ApiUser(),
        Company = Company,
        Client = Client
    };
}

public sealed class ApiGoogleDeviceStart
{
    public string AuthorizationUrl { get; set; } = "";
    public string DeviceCode { get; set; } = "";
    public DateTimeOffset ExpiresAt { get; set; }
    public int PollIntervalSeconds { get; set; }
}
