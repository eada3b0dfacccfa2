using System.Security.Cryptography;
using System.Text;

namespace LanleVex.Server;

// Everything the stand-in knows, in memory. Callers hold lock (store).
sealed class Store
{
    public static readonly string[] Plans = ["initial", "team", "professional"];
    public readonly List<Account> Accounts = [];
    public readonly Dictionary<string, List<Entity>> Tables = Field.Of.Keys.ToDictionary(kind => kind, _ => new List<Entity>());
    public readonly Dictionary<string, Token> Tokens = [];
    public readonly Dictionary<string, Challenge> Challenges = [];
    public readonly List<GoogleLogin> GoogleLogins = [];
    public readonly List<Invitation> Invitations = [];
    public readonly List<TeamInvitation> TeamInvitations = [];
    public readonly Dictionary<string, Device> Devices = [];
    public readonly Dictionary<string, SignalTicket> SignalTickets = [];
    public int TicketCount, WorkOrderCount;

    public static DateTimeOffset Now => DateTimeOffset.UtcNow;
    public static string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
    public static string Secret() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
    public static string Code() => RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);

    public static string Hash(string secret)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return $"{Convert.ToBase64String(salt)}.{Convert.ToBase64String(Derive(secret, salt))}";
    }

    public static bool Verify(string? secret, string stored) => stored.Split('.') is [var salt, var hash]
        && CryptographicOperations.FixedTimeEquals(Derive(secret ?? "", Convert.FromBase64String(salt)), Convert.FromBase64String(hash));

    static byte[] Derive(string secret, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(secret, salt, 100_000, HashAlgorithmName.SHA256, 32);

    public static bool Same(string left, string right) => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(left), Encoding.UTF8.GetBytes(right));

    public static string Pin(string? pin) => pin is { Length: 6 } && pin.All(char.IsAsciiDigit) ? pin : throw new ApiError(422, "O PIN deve ter exatamente 6 números.");

    public static string Password(string? password, string? confirmation) =>
        password is not { Length: >= 8 } ? throw new ApiError(422, "A senha deve ter ao menos 8 caracteres.")
        : password != confirmation ? throw new ApiError(422, "A confirmação da senha não coincide.") : password;

    public void AddMaster(IConfigurationSection master)
    {
        if (string.IsNullOrWhiteSpace(master["Username"])) return;
        if (master["Password"] is not { Length: >= 8 } password) throw new InvalidOperationException("Master:Password precisa de ao menos 8 caracteres.");
        Accounts.Add(new Account
        {
            Role = "super_admin", Username = master["Username"]!.Trim(), Name = master["Name"] ?? "Administrador master", Email = master["Email"] ?? "",
            PasswordHash = Hash(password), PinHash = string.IsNullOrEmpty(master["Pin"]) ? "" : Hash(Pin(master["Pin"]))
        });
    }

    // A new account from name, email, phone, username, password and, when asked, pin; not yet added.
    public Account NewAccount(Form f, string role, bool withPin)
    {
        var account = new Account { Role = role, Name = f.Text("name", "", "Nome"), Email = f.Email("email", "", true), Phone = f.Str("phone"), Username = f.Text("username", "", "Usuário") };
        if (account.Username.Length < 3 || account.Username.Any(char.IsWhiteSpace)) throw new ApiError(422, "O usuário deve ter ao menos 3 caracteres, sem espaços.");
        CheckUnique(account.Username, account.Email, null);
        account.PasswordHash = Hash(Password(f.Raw("password"), f.Raw("passwordConfirmation")));
        if (withPin) account.PinHash = Hash(Pin(f.Raw("pin")));
        return account;
    }

    public void CheckUnique(string? username, string email, Account? self)
    {
        if (username != null && Accounts.Any(a => a.Username.Equals(username, StringComparison.OrdinalIgnoreCase)))
            throw new ApiError(422, "Este usuário já está em uso.");
        if (email != "" && Accounts.Any(a => a != self && a.Email.Equals(email, StringComparison.OrdinalIgnoreCase)))
            throw new ApiError(422, "Já existe uma conta com este e-mail.");
    }

    public Account? FindLogin(string identity) => identity == "" ? null : Accounts.Find(a =>
        a.Username.Equals(identity, StringComparison.OrdinalIgnoreCase) || a.Email.Equals(identity, StringComparison.OrdinalIgnoreCase));

    // The first login step: a PIN challenge when the account has a PIN, else the session.
    public object Step(Account account)
    {
        if (account.PinHash == "") return Session(account);
        var challenge = Secret();
        Challenges[challenge] = new Challenge(account.Id, Now.AddMinutes(5));
        return new { challenge, pinRequired = true };
    }

    public object CompletePin(string challenge, string pin)
    {
        if (Challenges.GetValueOrDefault(challenge) is not { } step || step.ExpiresAt < Now || Accounts.Find(a => a.Id == step.AccountId) is not { } account || !Verify(pin, account.PinHash))
            throw new ApiError(422, "PIN inválido ou verificação expirada.");
        Challenges.Remove(challenge);
        return Session(account);
    }

    // The login answer: a new bearer token (or the given one) and who it belongs to.
    public object Session(Account account, string? token = null)
    {
        if (token is null) Tokens[token = Secret()] = new Token(account.Id, Now.AddHours(12));
        account.LastSeenAt = Now;
        return new { token, expiresAt = Tokens[token].ExpiresAt, user = View(account), company = Find("companies", account.CompanyId), client = Find("clients", account.ClientId) };
    }

    public static string Bearer(HttpContext context) => context.Request.Headers.Authorization.ToString() is var header
        && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";

    public Account Auth(HttpContext context)
    {
        var token = Bearer(context);
        if (Tokens.TryGetValue(token, out var found) && found.ExpiresAt > Now && Accounts.Find(a => a.Id == found.AccountId) is { } account)
        {
            account.LastSeenAt = Now;
            return account;
        }
        Tokens.Remove(token);
        throw new ApiError(401, "Sessão expirada. Entre novamente.");
    }

    public void EndSessions(Account account)
    {
        foreach (var token in Tokens.Where(pair => pair.Value.AccountId == account.Id).Select(pair => pair.Key).ToList()) Tokens.Remove(token);
    }

    // Presence is stale after two minutes: the account is then offline, whatever it posted last.
    public object View(Account a)
    {
        var online = a.LastSeenAt > Now.AddMinutes(-2) && a.PresenceStatus != "offline";
        return new
        {
            a.Id, a.CompanyId, a.Name, a.Username, a.Email, a.Phone, a.JobTitle, a.Role, lastSeenAt = a.LastSeenAt?.ToString("O") ?? "",
            a.GoogleLinked, presenceStatus = online ? a.PresenceStatus : "offline", online, a.Activity
        };
    }

    // super_admin sees everything; company staff their company; client accounts their client.
    public bool Sees(Account a, string kind, Entity e) => a.Role == "super_admin" || kind switch
    {
        "companies" => a.ClientId == "" && e.Id == a.CompanyId,
        "clients" => a.ClientId == "" ? a.CompanyId != "" && e.Text("companyId") == a.CompanyId : e.Id == a.ClientId,
        _ => Find("clients", e.Text("clientId")) is { } client && Sees(a, "clients", client)
    };

    public bool Sees(Account a, Account user) => a.Role == "super_admin"
        || (a.ClientId == "" ? user.ClientId == "" && user.CompanyId == a.CompanyId : user.ClientId == a.ClientId);

    public Entity? Find(string kind, string id) => Tables[kind].Find(e => e.Id == id);

    public Entity Visible(Account a, string kind, string id) => (Tables.TryGetValue(kind, out var table) ? table : throw new ApiError(404, "Recurso não encontrado."))
        .Find(e => e.Id == id && Sees(a, kind, e)) ?? throw new ApiError(404, "Registro não encontrado.");

    static void Allow(Account a, string kind, bool create)
    {
        if (!(a.Role switch
        {
            "super_admin" => true,
            "company_admin" => kind != "companies",
            "technician" => kind is not ("companies" or "clients"),
            _ => kind == "tickets" && create
        })) throw new ApiError(403, "Seu perfil não permite alterar este registro.");
    }

    // Creates (no id) or updates a record from the editor's payload; a bad value changes nothing.
    public Entity Save(Account a, string kind, Form f)
    {
        var fields = Field.Of.GetValueOrDefault(kind) ?? throw new ApiError(404, "Recurso não encontrado.");
        var existing = f.Str("id") is { Length: > 0 } id ? Visible(a, kind, id) : null;
        Allow(a, kind, existing is null);
        var item = existing is null ? new Entity() : new Entity(existing);
        foreach (var field in fields) item[field.Key] = f.Value(field, item.GetValueOrDefault(field.Key) ?? field.Initial);
        if (kind == "clients")
        {
            if (existing is null) item["companyId"] = a.Role == "super_admin" ? f.Str("companyId") : a.CompanyId;
            if (item.Text("companyId") is { Length: > 0 } companyId && Find("companies", companyId) is null) throw new ApiError(422, "Empresa não encontrada.");
        }
        else if (kind != "companies")
        {
            item["clientId"] = f.Text("clientId", item.Text("clientId"));
            if (Find("clients", item.Text("clientId")) is not { } client || !Sees(a, "clients", client)) throw new ApiError(422, "Escolha um cliente da sua operação.");
        }
        if (kind == "appointments" && item.Text("endsAt") != "" && string.CompareOrdinal(item.Text("endsAt"), item.Text("startsAt")) <= 0)
            throw new ApiError(422, "O término deve ser depois do início.");
        if (existing is null && kind is "tickets" or "work-orders" or "appointments") item["assigneeUserId"] = a.Id;
        if (existing is null && kind is "tickets" or "work-orders") item["number"] = kind == "tickets" ? $"CH-{++TicketCount:0000}" : $"OS-{++WorkOrderCount:0000}";
        var table = Tables[kind];
        if (existing is null) table.Add(item);
        else table[table.IndexOf(existing)] = item;
        return item;
    }

    // A company's billing status, a reminder's done/open, the status of the others.
    public void SetStatus(Account a, string kind, string id, string status)
    {
        var item = Visible(a, kind, id);
        Allow(a, kind, false);
        if (kind == "reminders") item["done"] = Form.Check(status, "Status", "open", "done") == "done";
        else
        {
            var field = Field.Of[kind].First(field => field.Key is "status" or "billingStatus");
            item[field.Key] = Form.Check(status, field.Label, field.Choices!);
        }
    }

    // Deletes a record and whatever belonged to it (a company's clients, a client's records and accounts).
    public void Delete(Account a, string kind, string id)
    {
        var item = Visible(a, kind, id);
        Allow(a, kind, false);
        Tables[kind].Remove(item);
        bool Has(string kind, string id) => id == "" || Find(kind, id) != null;
        Tables["clients"].RemoveAll(e => !Has("companies", e.Text("companyId")));
        foreach (var tableName in new[] { "tickets", "work-orders", "reminders", "appointments" })
            Tables[tableName].RemoveAll(e => !Has("clients", e.Text("clientId")));
        foreach (var gone in Accounts.Where(x => !Has("companies", x.CompanyId) || !Has("clients", x.ClientId)).ToList())
        {
            EndSessions(gone);
            Accounts.Remove(gone);
        }
    }

    // A single-use signal ticket, valid for a minute, and the relay's address on this host.
    public object Issue(HttpRequest request, SignalTicket ticket, bool targetOnline)
    {
        var value = Secret();
        SignalTickets[value] = ticket;
        return new { ticket = value, webSocketUrl = $"ws://{request.Host}/api/signal", targetOnline, expiresAt = ticket.ExpiresAt, iceServers = Array.Empty<object>() };
    }

    public SignalTicket? TakeTicket(string? value) => SignalTickets.Remove(value ?? "", out var ticket) && ticket.ExpiresAt > Now ? ticket : null;
}
