using System.Globalization;
using System.Text.Json;

namespace LanleVex.Server;

// An error answered as { message } with its HTTP status.
sealed class ApiError(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

sealed class Account
{
    public readonly string Id = Store.NewId();
    public string CompanyId = "", ClientId = "", Name = "", Username = "", Email = "", Phone = "", JobTitle = "", Role = "";
    public string PasswordHash = "", PinHash = "", PresenceStatus = "", Activity = "";
    public DateTimeOffset? LastSeenAt;
    public bool GoogleLinked;
}

sealed record Token(string AccountId, DateTimeOffset ExpiresAt);
sealed record Challenge(string AccountId, DateTimeOffset ExpiresAt);
sealed record GoogleLogin(string DeviceCode, string UserCode, DateTimeOffset ExpiresAt) { public string? AccountId; }
sealed record Invitation(string Code, string ClientId, string Role, int MaxUses, DateTimeOffset ExpiresAt) { public int Uses; }
sealed record TeamInvitation(string Code, string CompanyId, string Name, string Email, DateTimeOffset ExpiresAt) { public bool Used; }
sealed record SignalTicket(string DeviceId, Account? Technician, bool ConsentOnly, string AccessCode, DateTimeOffset ExpiresAt);

sealed class Device(byte[] keyHash)
{
    public readonly byte[] KeyHash = keyHash;
    public readonly HashSet<string> Trusted = [];
    public string AccessCode = "";
    public Peer? Host;
}

// A record (company, client, ticket, work order, reminder, appointment) as its camelCase fields.
sealed class Entity : Dictionary<string, object?>
{
    public Entity() => this["id"] = Store.NewId();
    public Entity(Entity other) : base(other) { }
    public string Id => Text("id");
    public string Text(string key) => this.GetValueOrDefault(key) as string ?? "";
}

// A field typed in the record editor. Type: t text, e e-mail, c choice (the first is the default), n whole number,
// h hours (1,5 or 1.5), d date (yyyy-MM-dd [HH:mm]), b yes/no.
sealed record Field(string Key, string Label = "", char Type = 't', bool Required = false, string[]? Choices = null, int Min = 0, int Max = 0, object? Default = null)
{
    public object Initial => Default ?? Type switch { 'c' => Choices![0], 'h' => 0m, 'b' => false, _ => "" };

    static Field Choice(string key, string label, params string[] choices) => new(key, label, 'c', Choices: choices);
    static readonly Field Email = new("email", "E-mail", 'e');
    public static readonly Dictionary<string, Field[]> Of = new()
    {
        ["companies"] = [new("name", "Nome da empresa", Required: true), Email, new("phone"), Choice("planCode", "Plano", Store.Plans),
            Choice("billingStatus", "Situação", "trial", "active", "overdue", "blocked"), new("trialEndsAt", "Fim da avaliação", 'd'),
            new("dueDay", "Dia do vencimento", 'n', Min: 1, Max: 28, Default: 10), new("active", "Ativa", 'b', Default: true)],
        ["clients"] = [new("name", "Nome do cliente", Required: true), new("legalName"), new("taxId"), Email, new("phone"), new("contractNumber"),
            new("slaHours", "SLA em horas", 'n', Max: 8760, Default: 8), Choice("status", "Situação do vínculo", "active", "prospect", "paused", "ended"),
            new("active", "Ativo", 'b', Default: true), new("notes")],
        ["tickets"] = [new("subject", "Assunto", Required: true), new("description", "Descrição", Required: true),
            Choice("priority", "Prioridade", "normal", "low", "high", "urgent"), new("slaDueAt", "Prazo do SLA", 'd'),
            Choice("status", "Status", "open", "in_progress", "waiting", "resolved", "cancelled")],
        ["work-orders"] = [new("title", "Serviço", Required: true), new("description", "Descrição", Required: true),
            Choice("type", "Modalidade", "remote", "onsite", "hybrid"), new("scheduledAt", "Agendamento", 'd'), new("hours", "Horas", 'h'), new("parts"),
            Choice("status", "Status", "scheduled", "in_progress", "waiting", "completed", "cancelled")],
        ["reminders"] = [new("title", "Lembrete", Required: true), new("dueAt", "Data e hora", 'd', true),
            Choice("priority", "Prioridade", "normal", "low", "high"), new("done", "Concluído", 'b')],
        ["appointments"] = [new("title", "Compromisso", Required: true), new("description"), new("startsAt", "Início", 'd', true), new("endsAt", "Término", 'd'),
            Choice("type", "Tipo", "remote", "onsite", "return", "preventive"),
            Choice("status", "Status", "scheduled", "confirmed", "in_progress", "completed", "cancelled", "no_show"),
            new("reminderMinutes", "Avisar antes (minutos)", 'n', Max: 43200, Default: 60)]
    };
}

// A request body of typed texts. A missing key keeps the current value; a bad one is a 422 with a pt-BR message.
sealed class Form(Dictionary<string, JsonElement>? data)
{
    readonly Dictionary<string, JsonElement> _data = new(data ?? [], StringComparer.OrdinalIgnoreCase);

    public string? Raw(string key) => _data.TryGetValue(key, out var value) && value.ValueKind != JsonValueKind.Null
        ? value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText() : null;
    public string Str(string key) => Raw(key)?.Trim() ?? "";
    public bool Bool(string key) => bool.TryParse(Raw(key), out var value) && value;
    public string Text(string key, string current, string? requiredLabel = null) => (string)Value(new(key, requiredLabel ?? "", Required: requiredLabel != null), current);
    public string Email(string key, string current, bool required = false) => (string)Value(new(key, "E-mail", 'e', required), current);
    public int Int(string key, int current, string label, int min, int max) => (int)Value(new(key, label, 'n', Min: min, Max: max), current);
    public static string Check(string value, string label, params string[] choices) => choices.Contains(value) ? value : throw Invalid(label);

    public object Value(Field field, object current)
    {
        if (Raw(field.Key)?.Trim() is not { } raw) return field.Required && current is "" ? throw Missing(field.Label) : current;
        return field.Type switch
        {
            'c' => Check(raw, field.Label, field.Choices!),
            'n' => int.TryParse(raw, CultureInfo.InvariantCulture, out var n) && n >= field.Min && n <= field.Max ? n : throw Invalid(field.Label),
            'h' => decimal.TryParse(raw.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var h) ? h : throw Invalid(field.Label),
            'b' => bool.TryParse(raw, out var b) ? b : throw Invalid(field.Label),
            _ when raw == "" => field.Required ? throw Missing(field.Label) : "",
            'd' => DateTime.TryParseExact(raw, ["yyyy-MM-dd HH:mm", "yyyy-MM-dd"], CultureInfo.InvariantCulture, DateTimeStyles.None, out _) ? raw : throw Invalid(field.Label),
            'e' => raw.Contains('@') ? raw : throw new ApiError(422, "Informe um e-mail válido."),
            _ => raw
        };
    }

    static ApiError Missing(string label) => new(422, $"Preencha o campo {label}.");
    static ApiError Invalid(string label) => new(422, $"Informe um valor válido para {label}.");
}
