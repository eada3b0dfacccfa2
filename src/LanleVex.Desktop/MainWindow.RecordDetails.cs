/*
 * Opens read-only detail dialogs for appointments, reminders, companies, invoices and financial
 * entries, and runs the host-side screen capture for remote sessions. Each detail handler finds
 * the selected row's Id in the cached API collections, builds label/value pairs and passes them to
 * ShowDetails. StartHostCapture and StopHostCapture share _hostCaptureSessions and _hostDisplays,
 * keyed by session id. Each session keeps at most one cancellation source, and stopping cancels
 * the loop that the source's token controls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using LanleVex.Desktop.Models;
using LanleVex.Desktop.Services;

namespace LanleVex.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns silently when nothing is selected or the row's Id is no longer in _apiAppointments,
    /// so a list that has fallen out of sync opens no dialog.
    /// </summary>
    private void ShowSelectedAppointmentDetails()
    {
        if (AppointmentsList.SelectedItem is not AppointmentRow selected) return;
        var appointment = _apiAppointments.FirstOrDefault(item => item.Id == selected.Id);
        if (appointment is null) return;
        // A RelatedTicketId that matches no cached ticket yields a null Number, which the dialog
        // shows as "Nenhum".
        var ticketNumber = _apiTickets.FirstOrDefault(item => item.Id == appointment.RelatedTicketId)?.Number;
        ShowDetails("Compromisso · " + appointment.Title, "Agenda, responsável e vínculo com o atendimento", ("Cliente", ClientName(appointment.ClientId)), ("Descrição", appointment.Description), ("Início", FormatDate(appointment.StartsAt)), ("Término", FormatDate(appointment.EndsAt)), ("Tipo", TypeLabel(appointment.Type)), ("Status", StatusLabel(appointment.Status)), ("Responsável", UserName(appointment.AssigneeUserId)), ("Chamado relacionado", string.IsNullOrWhiteSpace(ticketNumber) ? "Nenhum" : ticketNumber), ("Aviso antecipado", appointment.ReminderMinutes > 0 ? $"{appointment.ReminderMinutes} minutos" : "Sem aviso"));
    }

    private void RemindersList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        ShowSelectedReminderDetails();
    }

    private void ViewReminderDetails_Click(object sender, RoutedEventArgs e)
    {
        ShowSelectedReminderDetails();
    }

    /// <summary>
    /// Uses the same lookup as appointments. A blank RelatedType is shown as "Operacional" and a
    /// blank RelatedId as "Nenhum".
    /// </summary>
    private void ShowSelectedReminderDetails()
    {
        if (RemindersList.SelectedItem is not ReminderRow selected) return;
        var reminder = _apiReminders.FirstOrDefault(item => item.Id == selected.Id);
        if (reminder is null) return;
        ShowDetails("Lembrete · " + reminder.Title, "Prazo, prioridade e vínculo operacional", ("Cliente", ClientName(reminder.ClientId)), ("Data e hora", FormatDate(reminder.DueAt)), ("Prioridade", PriorityLabel(reminder.Priority)), ("Status", reminder.Done ? "Concluído" : "Aberto"), ("Vínculo", string.IsNullOrWhiteSpace(reminder.RelatedType) ? "Operacional" : reminder.RelatedType), ("Registro relacionado", string.IsNullOrWhiteSpace(reminder.RelatedId) ? "Nenhum" : reminder.RelatedId));
    }

    private void AdminCompaniesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (AdminCompaniesList.SelectedItem is not PlatformCompanyRow selected) return;
        var company = _apiCompanies.FirstOrDefault(item => item.Id == selected.Id);
        if (company is null) return;
        // The pattern binds as Role is ("technician" or "company_admin"), so the count covers this
        // company's members in either role.
        var technicians = _apiTeam.Count(item => item.CompanyId == company.Id && item.Role is "technician" or "company_admin");
        var clients = _apiClients.Count(item => item.CompanyId == company.Id);
        // Blank address parts are dropped before joining. For example, Address "Rua A", a blank
        // City and State "SP" give "Rua A, SP". A DueDay of zero or less shows "Não definido".
        ShowDetails("Empresa · " + company.Name, "Assinatura, operação e dados cadastrais", ("Nome fantasia", company.Name), ("Razão social", company.LegalName), ("CNPJ", company.TaxId), ("E-mail", company.Email), ("Telefone", company.Phone), ("Plano", PlanLabel(company.PlanCode)), ("Cobrança", StatusLabel(company.BillingStatus)), ("Fim do teste", FormatDate(company.TrialEndsAt)), ("Dia do vencimento", company.DueDay > 0 ? company.DueDay.ToString(CultureInfo.InvariantCulture) : "Não definido"), ("Técnicos", technicians.ToString(CultureInfo.InvariantCulture)), ("Clientes", clients.ToString(CultureInfo.InvariantCulture)), ("Endereço", string.Join(", ", new[] { company.Address, company.City, company.State, company.PostalCode }.Where(value => !string.IsNullOrWhiteSpace(value)))));
    }

    private void ViewPlatformCompanyDetails_Click(object sender, RoutedEventArgs e)
    {
        // The double-click handler reads only AdminCompaniesList.SelectedItem and never touches
        // its event args, so passing null! reuses it for the button.
        AdminCompaniesList_MouseDoubleClick(AdminCompaniesList, null!);
    }

    private void InvoicesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (InvoicesList.SelectedItem is not InvoiceRow selected) return;
        var invoice = _apiInvoices.FirstOrDefault(item => item.Id == selected.Id);
        if (invoice is null) return;
        // The name falls back from the cached company, to the logged-in company, to the literal
        // "Empresa".
        var companyName = _apiCompanies.FirstOrDefault(item => item.Id == invoice.CompanyId)?.Name ?? _login?.Company?.Name ?? "Empresa";
        // "C2" with pt-BR gives Brazilian currency with two decimals. For example, 1234.5 becomes
        // "R$ 1.234,50".
        ShowDetails("Fatura · " + invoice.Number, "Cobrança sincronizada da assinatura", ("Empresa", companyName), ("Referência", invoice.Reference), ("Valor", invoice.Amount.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"))), ("Vencimento", FormatDate(invoice.DueAt)), ("Status", StatusLabel(invoice.Status)));
    }

    private void ViewInvoiceDetails_Click(object sender, RoutedEventArgs e)
    {
        // The invoice handler ignores its event args, so the button shares it the same way as the
        // company button.
        InvoicesList_MouseDoubleClick(InvoicesList, null!);
    }

    private void FinancialEntriesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (FinancialEntriesList.SelectedItem is not FinancialRow selected) return;
        var entry = _apiFinancialEntries.FirstOrDefault(item => item.Id == selected.Id);
        if (entry is null) return;
        var companyName = _apiCompanies.FirstOrDefault(item => item.Id == entry.CompanyId)?.Name ?? "Operação geral";
        var technicianName = _apiTeam.FirstOrDefault(item => item.Id == entry.TechnicianId)?.Name ?? "Sem técnico específico";
        // Any Type other than "income" is titled "Despesa", and any Recurrence other than
        // "monthly" shows "Sem recorrência". A blank PaidAt shows "Não realizado" instead of a
        // formatted date.
        ShowDetails((entry.Type == "income" ? "Receita" : "Despesa") + " · " + entry.Description, "Detalhes do lançamento financeiro sincronizado", ("Categoria", entry.Category), ("Valor", entry.Amount.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"))), ("Competência", FormatDate(entry.CompetenceAt)), ("Vencimento", FormatDate(entry.DueAt)), ("Pagamento", string.IsNullOrWhiteSpace(entry.PaidAt) ? "Não realizado" : FormatDate(entry.PaidAt)), ("Status", StatusLabel(entry.Status)), ("Forma de pagamento", entry.PaymentMethod), ("Empresa", companyName), ("Técnico", technicianName), ("Recorrência", entry.Recurrence == "monthly" ? "Mensal" : "Sem recorrência"), ("Observações", entry.Notes));
    }

    /// <summary>
    /// A null id or one absent from _apiTeam gives "Não atribuído".
    /// </summary>
    private string UserName(string? id)
    {
        return _apiTeam.FirstOrDefault(item => item.Id == id)?.Name ?? "Não atribuído";
    }

    /// <summary>
    /// The tuples become KeyValuePairs in the order given, so the argument order sets the row order
    /// in the dialog. ShowDialog blocks the caller until the dialog is closed.
    /// </summary>
    private void ShowDetails(string title, string subtitle, params (string Label, string Value)[] details)
    {
        var window = new RecordDetailsWindow(title, subtitle, details.Select(item => new KeyValuePair<string, string>(item.Label, item.Value)));
        window.Owner = this;
        window.ShowDialog();
    }

    /// <summary>
    /// Any channel other than "whatsapp" falls back to a mailto link with a fixed subject. The
    /// message and subject are escaped with Uri.EscapeDataString.
    /// </summary>
    private static void ShareConnection(string channel, string device)
    {
        var message = "Suporte LanleVex: abra o aplicativo e informe o código " + device + ". Compartilhe a chave temporária somente com o técnico autorizado. Download: https://support-app.example/download/windows";
        var url = channel == "whatsapp" ? "https://wa.me/?text=" + Uri.EscapeDataString(message) : "mailto:?subject=" + Uri.EscapeDataString("Atendimento LanleVex") + "&body=" + Uri.EscapeDataString(message);
        // With UseShellExecute set, the system's default handler for the URL scheme opens the
        // link.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>
    /// Known codes are mapped to labels and unknown codes pass through unchanged. Duplicates are
    /// removed after mapping. For example, ["view","chat","view"] gives "Visualizar tela • Chat da
    /// sessão".
    /// </summary>
    private static string FormatSignalPermissions(IEnumerable<string> permissions)
    {
        var labels = permissions
            .Select(value => value switch
            {
                "view" => "Visualizar tela",
                "control" => "Controlar mouse e teclado",
                "clipboard" => "Área de transferência",
                "files" => "Transferir arquivos",
                "chat" => "Chat da sessão",
                "admin" => "Direitos administrativos",
                _ => value
            })
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // An empty permission list still reads "Visualizar tela".
        return labels.Length == 0 ? "Visualizar tela" : string.Join(" • ", labels);
    }

    /// <summary>
    /// Starts either the region loop or the full-screen loop for a session, controlled by a new
    /// cancellation source registered under the session id.
    /// </summary>
    private void StartHostCapture(string sessionId, bool regions = false, string monitorId = "", string displayRequest = "")
    {
        // Stopping first cancels any loop already running for this session, so a restart never
        // leaves two loops sending frames.
        StopHostCapture(sessionId);
        // The earlier stop has already run, so with no signal connection the session ends up with
        // no capture at all.
        if (_hostSignal is null) return;
        var cancellation = new CancellationTokenSource();
        _hostCaptureSessions[sessionId] = cancellation;
        var display = new HostDisplayContext(monitorId, displayRequest);
        // The display context is stored only for region capture. The full-screen loop does not
        // receive it.
        if (regions) _hostDisplays[sessionId] = display;
        if (regions)
        {
            // Sessions without a stored profile use CaptureProfile.FullHd.
            var profile = _hostCaptureProfiles.GetValueOrDefault(sessionId, CaptureProfile.FullHd);
            _ = RunRegionCaptureAsync(sessionId, _hostSignal, profile, display, cancellation.Token);
            return;
        }
        _ = RunHostCaptureAsync(sessionId, _hostSignal, cancellation.Token);
    }

    /// <summary>
    /// Loops while the connection is open and not cancelled. Each pass reads the current profile,
    /// captures, skips unchanged frames, sends, and then sleeps.
    /// </summary>
    private async Task RunHostCaptureAsync(string sessionId, SignalConnection connection, CancellationToken cancellationToken)
    {
        string? lastFrameData = null;
        // Starting two seconds in the past means the 900 ms repeat window has already elapsed when
        // the loop begins.
        var lastFrameSentAt = DateTime.UtcNow - TimeSpan.FromSeconds(2);
        try
        {
            while (!cancellationToken.IsCancellationRequested && connection.State == WebSocketState.Open)
            {
                // While a frame under this session's "screen:" key is still pending on the
                // connection, the loop waits in 12 ms steps instead of capturing another.
                if (connection.HasPendingFrame("screen:" + sessionId))
                {
                    await Task.Delay(12, cancellationToken);
                    continue;
                }
                // The profile is re-read on every pass, so profile changes stored in
                // _hostCaptureProfiles apply to the next frame.
                var profile = _hostCaptureProfiles.GetValueOrDefault(sessionId, CaptureProfile.FullHd);
                var startedAt = Stopwatch.GetTimestamp();
                // Capture runs on the thread pool. The final flag is true for the "quality"
                // profile, or for "fullhd" while _remoteDesktop.IsInteracting is false.
                var frame = await Task.Run(() => _remoteDesktop.CapturePrimaryScreen(profile.MaxWidth, profile.MaxHeight, profile.JpegQuality, profile.Name == "quality" || (profile.Name == "fullhd" && !_remoteDesktop.IsInteracting)), cancellationToken);
                // A frame whose data matches the last one sent is skipped until 900 ms have
                // passed, after which the same data is sent again.
                if (string.Equals(lastFrameData, frame.Data, StringComparison.Ordinal) && DateTime.UtcNow - lastFrameSentAt < TimeSpan.FromMilliseconds(900))
                {
                    await Task.Delay(profile.FrameDelayMs, cancellationToken);
                    continue;
                }
                await connection.SendLatestFrameAsync("screen:" + sessionId, new { type = "screen.frame", sessionId, payload = new { data = frame.Data, width = frame.Width, height = frame.Height, sourceWidth = frame.SourceWidth, sourceHeight = frame.SourceHeight, format = frame.Format, profile = profile.Name, capturedAt = DateTimeOffset.UtcNow } });
                lastFrameData = frame.Data;
                lastFrameSentAt = DateTime.UtcNow;
                var elapsed = Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds;
                // The capture and send time is subtracted from the frame delay, with a floor of 8
                // ms. For example, FrameDelayMs 33 and 20 ms elapsed give a 13 ms wait, while 40
                // ms elapsed gives 8 ms.
                await Task.Delay(Math.Max(8, profile.FrameDelayMs - (int)elapsed), cancellationToken);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        { }
        catch (Exception exception) when (exception is WebSocketException or ExternalException or InvalidOperationException)
        {
            // The status text is updated through the Dispatcher because this loop resumes on pool
            // threads after the awaits.
            await Dispatcher.BeginInvoke(() =>
            {
                QuickStatusText.Text = "  A captura da tela foi interrompida — a sessão continua visível";
                QuickStatusText.Foreground = (Brush)FindResource("Warning");
            });
        }
    }

    /// <summary>
    /// Clears the session's display context and releases pressed inputs on every call. Cancellation
    /// and disposal happen only when the session has a registered source.
    /// </summary>
    private void StopHostCapture(string sessionId)
    {
        _hostDisplays.TryRemove(sessionId, out _);
        _remoteDesktop.ReleasePressedInputs();
        // Removing the entry before cancelling means a later StartHostCapture for the same id
        // registers a fresh source.
        if (_hostCaptureSessions.Remove(sessionId, out var cancellation))
        {
            cancellation.Cancel();
            cancellation.Dispose();
        }
    }
}
