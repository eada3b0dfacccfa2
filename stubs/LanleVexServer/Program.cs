// LanleVex server stand-in. The real LanleVex server (its HTTP API, the signal relay and the releases)
// can't be had, so this small in-memory replacement serves exactly what the desktop app calls
// (its LanleVexApiClient, RemoteSignalClient and UpdateService). It listens on loopback; every route lives under /api/. Nothing is kept on
// disk and no mail is sent. The first account, a super_admin, comes from the Master:* settings.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LanleVex.Server;
using Body = System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement>;

var builder = WebApplication.CreateBuilder(args);
builder.Configuration.AddEnvironmentVariables("LANLEVEX_").AddCommandLine(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
var app = builder.Build();

var store = new Store();
store.AddMaster(app.Configuration.GetSection("Master"));
var relay = new Relay(store);
var releases = new Releases(app.Configuration["Releases:Folder"]);

app.UseWebSockets();
app.Use(async (context, next) =>
{
    try { await next(); }
    catch (ApiError error) when (!context.Response.HasStarted)
    {
        context.Response.StatusCode = error.Status;
        await context.Response.WriteAsJsonAsync(new { message = error.Message });
    }
});

var api = app.MapGroup("/api");
api.MapGet("/health", () => new { status = "ok" });

Post("/auth/login", (f, _) => store.FindLogin(f.Str("username")) is { } account
    && Store.Verify(f.Raw("password"), account.PasswordHash) ? store.Step(account) : throw new ApiError(401, "Usuário ou senha inválidos."));

Post("/auth/pin", (f, _) => store.CompletePin(f.Str("challenge"), f.Str("pin")));

Post("/auth/password/request", (f, _) => f.Str("identity") == "" ? throw new ApiError(422, "Informe seu usuário ou e-mail.")
    : new { message = "Pedido registrado. Este servidor não envia e-mail: peça ao gestor da sua operação para redefinir o acesso." });

Post("/auth/google/device/start", (_, context) =>
{
    var login = new GoogleLogin(Store.Secret(), Store.Code(), Store.Now.AddMinutes(10));
    store.GoogleLogins.Add(login);
    return new { authorizationUrl = $"{Base(context.Request)}/auth/google/approve?code={login.UserCode}", deviceCode = login.DeviceCode, expiresAt = login.ExpiresAt, pollIntervalSeconds = 3 };
});

Post("/auth/google/device/complete", (f, _) =>
{
    var login = store.GoogleLogins.Find(g => g.DeviceCode == f.Str("deviceCode") && g.ExpiresAt > Store.Now)
        ?? throw new ApiError(422, "A autorização do Google expirou. Tente novamente.");
    if (store.Accounts.Find(a => a.Id == login.AccountId) is not { } account) return new { pending = true };
    store.GoogleLogins.Remove(login);
    return store.Session(account);
});

// The sign-in service's page: the user approves the device code with the e-mail of an existing account.
api.MapGet("/auth/google/approve", (string? code, string? email) =>
{
    lock (store)
    {
        if (store.GoogleLogins.Find(g => g.UserCode == code && g.ExpiresAt > Store.Now) is not { } login)
            return Page("Autorização expirada", "Volte ao aplicativo e comece o login com Google novamente.");
        if (store.Accounts.Find(a => a.Email != "" && a.Email.Equals(email?.Trim(), StringComparison.OrdinalIgnoreCase)) is not { } account)
            return Page("Entrar com Google", email is null ? "Informe o e-mail da sua conta LanleVex." : "Nenhuma conta usa este e-mail.", Fields(code, "get", ("email", "E-mail", "email")));
        (login.AccountId, account.GoogleLinked) = (account.Id, true);
        return Page("Conta confirmada", "Pode fechar esta página: o aplicativo LanleVex entrará automaticamente.");
    }
});

Post("/auth/register", (f, _) =>
{
    if (f.Str("accountType") != "company") throw new ApiError(422, "Contas de cliente são criadas com um convite.");
    var (plan, name) = (Form.Check(f.Str("plan"), "Plano", Store.Plans), f.Text("company", "", "Empresa"));
    var account = Consented(f, store.NewAccount(f, "company_admin", true));
    var company = new Entity();
    foreach (var field in Field.Of["companies"]) company[field.Key] = field.Initial;
    (company["name"], company["email"], company["phone"], company["planCode"]) = (name, account.Email, account.Phone, plan);
    company["trialEndsAt"] = DateTime.Today.AddDays(7).ToString("yyyy-MM-dd");
    store.Tables["companies"].Add(company);
    account.CompanyId = company.Id;
    store.Accounts.Add(account);
    return store.Session(account);
});

Post("/client/register", (f, _) =>
{
    var invitation = store.Invitations.Find(i => i.Code == f.Str("invitationCode").ToUpperInvariant() && i.ExpiresAt > Store.Now && i.Uses < i.MaxUses);
    if (invitation is null || store.Find("clients", invitation.ClientId) is not { } client) throw new ApiError(422, "Convite inválido, expirado ou já utilizado.");
    var account = Consented(f, store.NewAccount(f, invitation.Role, false));
    (account.CompanyId, account.ClientId) = (client.Text("companyId"), client.Id);
    invitation.Uses++;
    store.Accounts.Add(account);
    return store.Session(account);
});

api.MapGet("/v1/me", (HttpContext context) => { lock (store) return store.Session(store.Auth(context), Store.Bearer(context)); });

api.MapGet("/v1/bootstrap", (HttpContext context) =>
{
    lock (store) return Bootstrap(store.Auth(context));
});

object Bootstrap(Account a)
{
    List<Entity> Rows(string kind) => store.Tables[kind].Where(e => store.Sees(a, kind, e)).ToList();
    var (invoices, financialEntries) = Billing(a);
    return new
    {
        company = store.Find("companies", a.CompanyId), client = store.Find("clients", a.ClientId), user = store.View(a),
        access = new { role = a.Role }, companies = Rows("companies"), clients = Rows("clients"),
        team = store.Accounts.Where(user => store.Sees(a, user)).Select(store.View).ToList(),
        tickets = Rows("tickets"), workOrders = Rows("work-orders"), reminders = Rows("reminders"), appointments = Rows("appointments"),
        invoices, financialEntries
    };
}

// Invoices and financial entries come from the platform's billing and bookkeeping, which the app only reads: here,
// the JSON file named by Billing:File, read on each sync. super_admin sees every row, company staff their company's.
(List<JsonElement>, List<JsonElement>) Billing(Account a)
{
    if (app.Configuration["Billing:File"] is not { Length: > 0 } path || a.ClientId != "") return ([], []);
    using var file = JsonDocument.Parse(File.ReadAllText(path));
    List<JsonElement> Rows(string list) => file.RootElement.TryGetProperty(list, out var rows) ? rows.EnumerateArray()
        .Where(row => a.Role == "super_admin" || row.TryGetProperty("companyId", out var id) && id.ToString() == a.CompanyId)
        .Select(row => row.Clone()).ToList() : [];
    return (Rows("invoices"), Rows("financialEntries"));
}

Authed("/v1/account/credentials", (a, f, context) =>
{
    if (!Store.Verify(f.Raw("currentPassword"), a.PasswordHash)) throw new ApiError(422, "A senha atual não confere.");
    if (a.PinHash != "" && !Store.Verify(f.Raw("currentPin"), a.PinHash)) throw new ApiError(422, "O PIN atual não confere.");
    var (password, pin) = (f.Raw("newPassword") ?? "", f.Raw("newPin") ?? "");
    if (password == "" && pin == "") throw new ApiError(422, "Informe uma nova senha ou um novo PIN.");
    if (password != "") Store.Password(password, f.Raw("passwordConfirmation"));
    if (pin != "" && Store.Pin(pin) != f.Raw("pinConfirmation")) throw new ApiError(422, "A confirmação do novo PIN não coincide.");
    if (password != "") a.PasswordHash = Store.Hash(password);
    if (pin != "") a.PinHash = Store.Hash(pin);
    store.EndSessions(a);
    return new { message = "Credenciais atualizadas. Entre novamente com os novos dados." };
});

Authed("/v1/profile", (a, f, context) =>
{
    var (name, email) = (f.Text("name", a.Name, "Nome"), f.Email("email", a.Email, true));
    store.CheckUnique(null, email, a);
    (a.Name, a.Email, a.Phone, a.JobTitle) = (name, email, f.Text("phone", a.Phone), f.Text("jobTitle", a.JobTitle));
    return new { item = store.View(a) };
});

Authed("/v1/presence", (a, f, context) =>
{
    (a.PresenceStatus, a.Activity) = (f.Text("status", a.PresenceStatus), f.Text("activity", a.Activity));
    return new { message = "Presença atualizada." };
});

Authed("/v1/invitations", (a, f, context) =>
{
    var client = store.Visible(a, "clients", f.Str("clientId"));
    var role = Form.Check(f.Str("role"), "Perfil", "client_admin", "client_user");
    if (a.Role is "technician" or "client_user" || (a.Role == "client_admin" && role != "client_user"))
        throw new ApiError(403, "Seu perfil não permite criar este convite.");
    var invitation = new Invitation(Store.Code(), client.Id, role, f.Int("maxUses", 1, "Usos", 1, 100), Store.Now.AddDays(f.Int("expiresInDays", 7, "Validade", 1, 90)));
    store.Invitations.Add(invitation);
    return new { invitation = new { code = invitation.Code, emailDelivered = false } };
});

Authed("/v1/team/invitations", (a, f, context) =>
{
    if (a.Role is not ("super_admin" or "company_admin")) throw new ApiError(403, "Somente o gestor da operação convida técnicos.");
    var company = store.Visible(a, "companies", f.Str("companyId") is { Length: > 0 } id ? id : a.CompanyId);
    var invitation = new TeamInvitation(Store.Secret(), company.Id, f.Text("name", "", "Nome"), f.Email("email", "", true), Store.Now.AddDays(7));
    store.CheckUnique(null, invitation.Email, null);
    store.TeamInvitations.Add(invitation);
    return new { activationUrl = $"{Base(context.Request)}/team/activate?code={invitation.Code}", expiresAt = invitation.ExpiresAt, emailDelivered = false };
});

// The team invitation's page: the invitee chooses username, password and PIN and becomes a technician.
api.MapGet("/team/activate", (string? code) => { lock (store) return Activation(code ?? "", null); });
api.MapPost("/team/activate", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var code = form["code"].ToString();
    lock (store)
    {
        if (store.TeamInvitations.Find(i => i.Code == code && !i.Used && i.ExpiresAt > Store.Now) is not { } invitation) return Activation(code, null);
        var data = form.ToDictionary(pair => pair.Key, pair => JsonSerializer.SerializeToElement(pair.Value.ToString()));
        (data["name"], data["email"]) = (JsonSerializer.SerializeToElement(invitation.Name), JsonSerializer.SerializeToElement(invitation.Email));
        try
        {
            var account = store.NewAccount(new Form(data), "technician", true);
            (account.CompanyId, invitation.Used) = (invitation.CompanyId, true);
            store.Accounts.Add(account);
            return Page("Acesso criado", $"Entre no aplicativo LanleVex com o usuário {account.Username}, sua senha e seu PIN.");
        }
        catch (ApiError error) { return Activation(code, error.Message); }
    }
});

Authed("/v1/{kind}", (a, f, context) => new { item = store.Save(a, Kind(context), f) });
Authed("/v1/{kind}/status", (a, f, context) =>
{
    store.SetStatus(a, Kind(context), f.Str("id"), f.Str("status"));
    return new { message = "Status atualizado." };
});
Authed("/v1/{kind}/delete", (a, f, context) =>
{
    store.Delete(a, Kind(context), f.Str("id"));
    return new { message = "Registro excluído." };
});

// The first registration binds the device id to its key; the access code is the one technicians must give.
Post("/tickets/host", (f, context) =>
{
    var (id, key, code) = (f.Str("deviceId"), f.Raw("deviceKey") ?? "", f.Str("accessCode"));
    if (id is not { Length: 9 } || !id.All(char.IsAsciiDigit) || key == "" || code is not { Length: 6 } || !code.All(char.IsAsciiDigit))
        throw new ApiError(422, "Identificação do computador inválida.");
    var keyHash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
    if (!store.Devices.TryGetValue(id, out var device)) store.Devices[id] = device = new Device(keyHash);
    else if (!CryptographicOperations.FixedTimeEquals(device.KeyHash, keyHash)) throw new ApiError(403, "Este número já pertence a outro computador.");
    device.AccessCode = code;
    return store.Issue(context.Request, new SignalTicket(id, null, false, code, Store.Now.AddMinutes(1)), true);
});

// consentOnly with no access code: only for a computer that already accepted this technician.
Authed("/tickets/technician", (a, f, context) =>
{
    var (id, code) = (new string(f.Str("targetDeviceId").Where(char.IsAsciiDigit).ToArray()), f.Str("accessCode"));
    var consentOnly = f.Bool("consentOnly") && code == "";
    if (a.Role is not ("super_admin" or "company_admin" or "technician")) throw new ApiError(403, "Sua conta não inicia conexões remotas.");
    if (!store.Devices.TryGetValue(id, out var device)) throw new ApiError(422, "Computador não encontrado.");
    if (consentOnly ? !device.Trusted.Contains(a.Id) : !Store.Same(code, device.AccessCode)) throw new ApiError(422, "Número do computador ou chave temporária inválida.");
    return store.Issue(context.Request, new SignalTicket(id, a, consentOnly, code, Store.Now.AddMinutes(1)), device.Host != null);
});

api.Map("/signal", relay.HandleAsync);

api.MapGet("/releases/latest", (string? arch, HttpRequest request) => releases.Latest(arch ?? "x64", request));
api.MapGet("/releases/download/{name}", (string name) => releases.Find(name) is { } file
    ? Results.File(file.FullName, "application/octet-stream", file.Name, enableRangeProcessing: true) : throw new ApiError(404, "Versão não encontrada."));

app.Run();

void Post(string route, Func<Form, HttpContext, object> handler) =>
    api.MapPost(route, (Body body, HttpContext context) => { lock (store) return handler(new Form(body), context); });

void Authed(string route, Func<Account, Form, HttpContext, object> handler) => Post(route, (f, context) => handler(store.Auth(context), f, context));

static string Base(HttpRequest request) => $"{request.Scheme}://{request.Host}/api";

static string Kind(HttpContext context) => context.GetRouteValue("kind")?.ToString() ?? "";

static Account Consented(Form f, Account account) => f.Bool("consent") ? account : throw new ApiError(422, "Aceite os termos de uso e a política de privacidade.");

IResult Activation(string code, string? error) => store.TeamInvitations.Find(i => i.Code == code && !i.Used && i.ExpiresAt > Store.Now) is { } invitation
    ? Page("Ativar acesso técnico", error ?? $"{invitation.Name} ({invitation.Email}): escolha seu usuário, sua senha e um PIN de 6 números.",
        Fields(code, "post", ("username", "Usuário", "text"), ("password", "Senha (mínimo 8 caracteres)", "password"), ("passwordConfirmation", "Confirme a senha", "password"), ("pin", "PIN de 6 números", "password")))
    : Page("Convite indisponível", "Este convite expirou ou já foi usado. Peça um novo ao gestor da sua operação.");

static string Fields(string? code, string method, params (string Name, string Label, string Type)[] inputs) =>
    $"<form method={method}><input type=hidden name=code value=\"{WebUtility.HtmlEncode(code)}\">"
    + string.Concat(inputs.Select(input => $"<p><label>{input.Label}<br><input name={input.Name} type={input.Type} required></label>")) + "<p><button>Confirmar</button></form>";

static IResult Page(string title, string text, string form = "") => Results.Content(
    $"<!doctype html><html lang=pt-BR><meta charset=utf-8><title>LanleVex · {title}</title><body><h2>{title}</h2><p>{WebUtility.HtmlEncode(text)}</p>{form}</body></html>",
    "text/html; charset=utf-8");
