using System.Net;
using System.Text.Json;
using System.Threading.Channels;
using LanleVex.Desktop.Models;
using LanleVex.Desktop.Services;

namespace LanleVex.Desktop.Tests;

/// <summary>The app's clients against the server stand-in, as MainWindow uses them.</summary>
public sealed class ServerClientTests(StubServer server) : IClassFixture<StubServer>
{
    private HttpClient NewHttp() => new() { BaseAddress = server.ApiAddress };

    /// <summary>Registers a company account (it has a PIN) and signs it in with password then PIN.</summary>
    private async Task<(LanleVexApiClient Api, ApiLoginResponse Login)> RegisterAndSignInAsync(string name)
    {
        var api = new LanleVexApiClient(NewHttp());
        await api.RegisterAsync("company", "team", name, name + " Suporte", name + "@example.com", null, name, "senha-forte-1", "senha-forte-1", "246810", true);
        var step = await api.BeginLoginAsync(name, "senha-forte-1");
        Assert.True(step.PinRequired);
        var wrong = await Assert.ThrowsAsync<ApiRequestException>(() => api.CompletePinAsync(step.Challenge, "000000"));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, wrong.StatusCode);
        Assert.NotEqual("Não foi possível concluir a operação.", wrong.Message);
        step = await api.BeginLoginAsync(name, "senha-forte-1");
        var login = await api.CompletePinAsync(step.Challenge, "246810");
        api.SetToken(login.Token);
        return (api, login);
    }

    [Fact]
    public async Task SignedInTechnicianManagesATicket()
    {
        var (api, login) = await RegisterAndSignInAsync("ana");
        Assert.Equal("company_admin", login.User.Role);
        var client = (await api.SaveClientAsync(new Dictionary<string, object?> { ["name"] = "Padaria Sol", ["slaHours"] = "8", ["status"] = "active" })).Item!;
        var ticket = (await api.SaveTicketAsync(new Dictionary<string, object?>
        {
            ["clientId"] = client.Id, ["subject"] = "Impressora parada", ["description"] = "Não imprime", ["priority"] = "high", ["slaDueAt"] = "2030-01-02 09:00"
        })).Item!;
        var bootstrap = await api.GetBootstrapAsync();
        Assert.Contains(bootstrap.Clients, item => item.Id == client.Id && item.SlaHours == 8);
        Assert.Contains(bootstrap.Tickets, item => item.Id == ticket.Id && item.Status == "open" && item.ClientId == client.Id);

        await api.SetStatusAsync("tickets", ticket.Id, "in_progress");
        Assert.Equal("in_progress", (await api.GetBootstrapAsync()).Tickets.Single(item => item.Id == ticket.Id).Status);
        await api.DeleteAsync("tickets", ticket.Id);
        Assert.DoesNotContain((await api.GetBootstrapAsync()).Tickets, item => item.Id == ticket.Id);
        var badNumber = await Assert.ThrowsAsync<ApiRequestException>(() => api.SaveClientAsync(new Dictionary<string, object?> { ["name"] = "X", ["slaHours"] = "oito" }));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, badNumber.StatusCode);
    }

    [Fact]
    public async Task HostAndTechnicianMeetThroughTheRelay()
    {
        var (_, login) = await RegisterAndSignInAsync("bruno");
        var signal = new RemoteSignalClient(NewHttp());
        var identity = new DeviceIdentity("314159265", "314 159 265", Convert.ToBase64String(new byte[32]));
        var host = await RemoteSignalClient.ConnectAsync(await signal.RequestHostTicketAsync(identity, "112233"));
        var hostInbox = Inbox(host);
        string[] asked = ["view", "control", "chat"];

        var refused = await Assert.ThrowsAsync<ApiRequestException>(() => signal.RequestTechnicianTicketAsync(login.Token, identity.DeviceId, "999999", asked));
        Assert.Equal((HttpStatusCode.UnprocessableEntity, "Número do computador ou chave temporária inválida."), (refused.StatusCode, refused.Message));

        var ticket = await signal.RequestTechnicianTicketAsync(login.Token, identity.DeviceId, "112233", asked);
        Assert.True(ticket.TargetOnline);
        await using var technician = await RemoteSignalClient.ConnectAsync(ticket);
        var technicianInbox = Inbox(technician);
        await technician.SendAsync(new { Type = "session.request", Permissions = asked });
        var sessionId = (await NextAsync(technicianInbox, "session.pending")).SessionId;
        var request = await NextAsync(hostInbox, "session.request");
        Assert.Equal(sessionId, request.SessionId);
        Assert.Equal(asked, request.RequestedPermissions);
        Assert.Equal("bruno", request.Technician?.Name);

        await host.SendAsync(new { type = "session.accept", sessionId, permissions = new[] { "view", "chat", "files" } });
        Assert.Equal(["chat", "view"], (await NextAsync(technicianInbox, "session.accept")).GrantedPermissions.Order());
        await technician.SendAsync(new { type = "chat.message", sessionId, payload = new { text = "Olá!", sentAt = DateTimeOffset.UtcNow } });
        Assert.Equal("Olá!", (await NextAsync(hostInbox, "chat.message")).Payload?.GetProperty("text").GetString());

        await host.DisposeAsync();
        Assert.Equal(sessionId, (await NextAsync(technicianInbox, "session.end")).SessionId);
    }

    [Fact]
    public async Task UpdateKeepsOnlyAnInstallerThatMatchesItsManifest()
    {
        var updates = new UpdateService(NewHttp());
        Assert.Null(await updates.CheckAsync(new Uri("http://127.0.0.1:1/api/releases/latest?arch=x64")));
        var manifest = (await updates.CheckAsync(new Uri(server.ApiAddress, "releases/latest?arch=x64")))!;
        Assert.True(manifest.Available && UpdateService.IsNewer(manifest.Version, new Version(1, 0)));
        var reports = new List<int>();
        var path = await updates.DownloadAndVerifyAsync(manifest, new Progress<int>(reports.Add));
        Assert.Equal(File.ReadAllBytes(Path.Combine(server.ReleasesFolder, "LanleVex-Setup-9.1.0-x64.exe")), File.ReadAllBytes(path));

        var forged = manifest with { Sha256 = new string('0', 64) };
        await Assert.ThrowsAsync<InvalidOperationException>(() => updates.DownloadAndVerifyAsync(forged, new Progress<int>()));
        Assert.False(File.Exists(path));
    }

    private static Channel<RemoteSignalMessage> Inbox(SignalConnection connection)
    {
        var inbox = Channel.CreateUnbounded<RemoteSignalMessage>();
        connection.MessageReceived += (_, message) => inbox.Writer.TryWrite(message);
        connection.StartReceiving();
        return inbox;
    }

    private static async Task<RemoteSignalMessage> NextAsync(Channel<RemoteSignalMessage> inbox, string type)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            var message = await inbox.Reader.ReadAsync(timeout.Token);
            if (message.Type == type) return message;
        }
    }
}
