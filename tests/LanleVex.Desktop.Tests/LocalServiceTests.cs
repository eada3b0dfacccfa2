using System.Net;
using System.Text;
using LanleVex.Desktop.Models;
using LanleVex.Desktop.Services;

namespace LanleVex.Desktop.Tests;

public sealed class LocalServiceTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("lanlevex-tests-").FullName;

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public async Task ApiClientTurnsServerErrorsIntoApiRequestException()
    {
        var failing = new LanleVexApiClient(new HttpClient(new FixedAnswer(HttpStatusCode.Forbidden, """{"message":"Sem permissão."}""")) { BaseAddress = new Uri("http://127.0.0.1/api/") });
        var error = await Assert.ThrowsAsync<ApiRequestException>(() => failing.SaveTicketAsync(new { subject = "x" }));
        Assert.Equal(("Sem permissão.", HttpStatusCode.Forbidden), (error.Message, error.StatusCode));

        var empty = new LanleVexApiClient(new HttpClient(new FixedAnswer(HttpStatusCode.OK, "null")) { BaseAddress = new Uri("http://127.0.0.1/api/") });
        error = await Assert.ThrowsAsync<ApiRequestException>(() => empty.GetBootstrapAsync());
        Assert.Equal("O servidor retornou uma resposta vazia.", error.Message);
    }

    [Fact]
    public async Task AuditChainVerifiesUntilALineIsChanged()
    {
        var log = new AuditLogService(_directory);
        await log.AppendAsync("Técnico", "Entrou", "Conta", "Sucesso");
        await log.AppendAsync("Técnico", "Conectou", "123 456 789", "Sucesso");
        Assert.True(await log.VerifyIntegrityAsync());
        Assert.Equal("Conectou", (await log.ReadRecentAsync()).First().Action);

        var path = Path.Combine(_directory, "audit.jsonl");
        File.WriteAllText(path, File.ReadAllText(path, Encoding.UTF8).Replace("Conectou", "Desconectou"), Encoding.UTF8);
        Assert.False(await log.VerifyIntegrityAsync());
    }

    [Fact]
    public async Task PlanCatalogRoundTripsAndFallsBackToTheDefault()
    {
        var service = new PlanCatalogService(_directory);
        var changed = new PlanCatalog([.. PlanCatalog.Default.Plans.Select(plan => plan with { MonthlyPrice = plan.MonthlyPrice + 1 })]);
        await service.SaveAsync(changed);
        Assert.Equal(changed.Plans, service.Load().Plans);

        var path = Path.Combine(_directory, "plans.json");
        File.WriteAllText(path, "{ damaged");
        Assert.Same(PlanCatalog.Default, service.Load());
        File.WriteAllText(path, """{"plans":[{"code":"initial","name":"Inicial","technicianLimit":1,"concurrentSessionLimit":1,"monthlyPrice":1}]}""");
        Assert.Same(PlanCatalog.Default, service.Load());
    }

    [Fact]
    public async Task FrameWindowWaitsForAcknowledgmentsAndTimesOut()
    {
        var window = new DesktopFrameWindow("stream");
        window.Sent(1, 300_000);
        window.Sent(2, 300_000);
        var waiting = window.WaitForCapacityAsync(CancellationToken.None);
        Assert.False(waiting.IsCompleted);
        window.Acknowledge("other-stream", 1);
        Assert.False(waiting.IsCompleted);
        window.Acknowledge("stream", 1);
        await waiting.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.InRange(window.ByteBudget, 210_000, 600_000);
        Assert.True(window.DeliveryMs >= 0);

        window.Sent(3);
        await Assert.ThrowsAsync<TimeoutException>(() => window.WaitForCapacityAsync(CancellationToken.None));
    }

    [Fact]
    public void PressedMouseButtonsOweOneReleasePerValidPress()
    {
        var buttons = new PressedMouseButtons();
        Assert.True(buttons.Press("left"));
        Assert.False(buttons.Press("left"));
        Assert.False(buttons.Press("x1"));
        Assert.True(buttons.Press("right"));
        Assert.True(buttons.Release("right"));
        Assert.False(buttons.Release("right"));
        Assert.Equal(["left"], buttons.ReleaseAll());
        Assert.Empty(buttons.ReleaseAll());
    }

    [Fact]
    public void TransferProgressClampsAndStopsWhenFinished()
    {
        var item = new TransferItem("t1", "s1", "relatorio.pdf", "↓ Recebendo", 2048);
        item.Update("Recebendo", 140);
        Assert.Equal(100, item.Percent);
        item.Update("Falhou", -5, finished: true);
        Assert.Equal((0d, false, false), (item.Percent, item.CanCancel, item.CanOpenFolder));
        item.Update("Recebido", 100, finished: true, success: true);
        Assert.Equal("Falhou", item.Status);
    }

    [Fact]
    public void MonitorSelectionPrefersTheIdThenThePrimary()
    {
        DesktopMonitor[] monitors = [new("a", 1, false, "Tela 1", -1920, 0, 1920, 1080), new("b", 2, true, "Tela 2", 0, 0, 2560, 1440)];
        Assert.Equal("a", DesktopMonitors.Select(monitors, "a")?.Id);
        Assert.Equal("b", DesktopMonitors.Select(monitors, "gone")?.Id);
        Assert.Null(DesktopMonitors.Select([], ""));
    }

    [Fact]
    public void IsNewerComparesWholeVersions()
    {
        var current = new Version(1, 2, 0, 0);
        Assert.True(UpdateService.IsNewer("1.2.1", current));
        Assert.True(UpdateService.IsNewer("v1.10", current));
        Assert.False(UpdateService.IsNewer("1.2", current));
        Assert.False(UpdateService.IsNewer("1.1.9", current));
        Assert.False(UpdateService.IsNewer("versão nova", current));
        Assert.False(UpdateService.IsNewer(null, current));
    }

    private sealed class FixedAnswer(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
    }
}
