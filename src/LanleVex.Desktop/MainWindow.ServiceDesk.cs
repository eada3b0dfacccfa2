/*
 * Runs the service-desk actions of the main window: editing clients, tickets, work orders,
 * reminders and appointments, changing their status and deleting them, creating invitations,
 * checking the audit chain, testing the API address, updating the app and editing the plan
 * catalog. Each create or edit handler opens a RecordEditorWindow, and only when the dialog is
 * confirmed does it pass the dialog's Payload to RunServerOperationAsync with a success message
 * and a label. The status and delete handlers go through the shared helpers ChangeStatusAsync and
 * DeleteSelectedAsync. CheckForUpdatesAsync stores the manifest it finds in _availableUpdate, and
 * DownloadUpdate_Click reads that field, so a check must come before a download. Plan editing
 * parses three sets of inputs into a catalog, saves it, and writes the values back into the same
 * controls.
 */
using System.Net.Http;
using System.IO;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Security.Cryptography;
using System.Globalization;
using LanleVex.Desktop.Models;
using LanleVex.Desktop.Services;

namespace LanleVex.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Passing null opens the editor for a new client, and a non-null client opens it on that
    /// record; the same choice picks the success message. Only super_admin and company_admin roles
    /// get past the guard, and a missing login (_login null) is refused too.
    /// </summary>
    private async Task EditClientAsync(ApiClient? client)
    {
        if (_login?.User.Role is not ("super_admin" or "company_admin"))
        {
            MessageBox.Show(this, "Somente o gestor da operação cadastra e altera clientes.", "Permissão necessária", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // _apiClients is handed to the editor as its list of clients, and every other editor in
        // this class receives the same list.
        var dialog = new RecordEditorWindow("client", _apiClients, client) { Owner = this };
        if (dialog.ShowDialog() != true) return;

        await RunServerOperationAsync(
            () => _apiClient.SaveClientAsync(dialog.Payload),
            client is null ? "Cliente cadastrado no servidor." : "Cliente atualizado no servidor.",
            "cliente");
    }

    /// <summary>
    /// Creates an invitation for the client selected in CompaniesList, copies a link built from the
    /// returned code to the clipboard, writes an audit entry and shows the code. The link and the
    /// audit entry are produced only after the server call succeeds, because any exception skips
    /// the rest of the try block.
    /// </summary>
    private async void CreateInvitation_Click(object sender, RoutedEventArgs e)
    {
        if (CompaniesList.SelectedItem is not CompanyRow selected)
        {
            ShowSelectMessage("Selecione o cliente que receberá o convite.");
            return;
        }

        try
        {
            // The caller's role decides what the invitation grants: a client_admin invites
            // client_user accounts with up to 5 uses, and any other role invites one client_admin
            // with a single use. Both kinds expire in 7 days.
            var clientAdmin = _login?.User.Role == "client_admin";
            // The email comes from the full client record in _apiClients, matched by the Id of the
            // selected row.
            var record = _apiClients.First(item => item.Id == selected.Id);
            var response = await _apiClient.CreateInvitationAsync(
                selected.Id,
                record.Email,
                clientAdmin ? "client_user" : "client_admin",
                expiresInDays: 7,
                maxUses: clientAdmin ? 5 : 1);
            var link = $"https://app.example/vincular?convite={response.Invitation.Code}";
            TrySetClipboardText(link);

            await WriteAuditAsync(
                _login?.User.Name ?? "Usuário",
                "Gerou convite de vínculo",
                selected.Name,
                "Válido por 7 dias");

            MessageBox.Show(this,
                $"Convite: {response.Invitation.Code}\n\nLink copiado:\n{link}\n\n{(clientAdmin ? "O colega criará um acesso de solicitante." : "O responsável criará o acesso administrador do cliente.")} O convite expira em 7 dias.",
                response.Invitation.EmailDelivered ? "Vínculo criado e enviado por e-mail" : "Vínculo criado com segurança", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (ApiRequestException ex)
        {
            MessageBox.Show(this, ex.Message, "Convite não criado", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            MessageBox.Show(this, "O servidor não respondeu. Tente novamente.", "Convite não criado", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void AddTicket_Click(object sender, RoutedEventArgs e) => await EditTicketAsync(null);
    /// <summary>
    /// EditSelectedAsync receives the selected row, the list of server records and the edit method,
    /// and the same pattern repeats for work orders, reminders and appointments.
    /// </summary>
    private async void EditTicket_Click(object sender, RoutedEventArgs e) => await EditSelectedAsync(
        TicketsList.SelectedItem as TicketRow, _apiTickets, EditTicketAsync, "Selecione o chamado que deseja editar.");

    private async Task EditTicketAsync(ApiTicket? ticket)
    {
        var dialog = new RecordEditorWindow("ticket", _apiClients, ticket) { Owner = this };
        if (dialog.ShowDialog() != true) return;

        await RunServerOperationAsync(
            () => _apiClient.SaveTicketAsync(dialog.Payload),
            ticket is null ? "Chamado criado." : "Chamado atualizado.",
            "chamado");
    }

    private async void CreateWorkOrder_Click(object sender, RoutedEventArgs e) => await EditWorkOrderAsync(null);
    private async void EditWorkOrder_Click(object sender, RoutedEventArgs e) => await EditSelectedAsync(
        WorkOrdersList.SelectedItem as WorkOrderRow, _apiWorkOrders, EditWorkOrderAsync, "Selecione a ordem de serviço que deseja editar.");

    private async Task EditWorkOrderAsync(ApiWorkOrder? order)
    {
        var dialog = new RecordEditorWindow("work-order", _apiClients, order) { Owner = this };
        if (dialog.ShowDialog() != true) return;

        await RunServerOperationAsync(
            () => _apiClient.SaveWorkOrderAsync(dialog.Payload),
            order is null ? "Ordem criada." : "Ordem atualizada.",
            "ordem de serviço");
    }

    private async void CreateReminder_Click(object sender, RoutedEventArgs e) => await EditReminderAsync(null);
    private async void EditReminder_Click(object sender, RoutedEventArgs e) => await EditSelectedAsync(
        RemindersList.SelectedItem as ReminderRow, _apiReminders, EditReminderAsync, "Selecione o lembrete que deseja editar.");

    private async Task EditReminderAsync(ApiReminder? reminder)
    {
        var dialog = new RecordEditorWindow("reminder", _apiClients, reminder) { Owner = this };
        if (dialog.ShowDialog() != true) return;

        await RunServerOperationAsync(
            () => _apiClient.SaveReminderAsync(dialog.Payload),
            reminder is null ? "Lembrete criado." : "Lembrete atualizado.",
            "lembrete");
    }

    private async void StatusTicket_Click(object sender, RoutedEventArgs e)
    {
        if (TicketsList.SelectedItem is not TicketRow ticket) { ShowSelectMessage("Selecione um chamado."); return; }
        await ChangeStatusAsync("tickets", ticket.Id, ticket.StatusCode, TicketStatuses, "Status do chamado");
    }

    private async void StatusWorkOrder_Click(object sender, RoutedEventArgs e)
    {
        if (WorkOrdersList.SelectedItem is not WorkOrderRow order) { ShowSelectMessage("Selecione uma ordem de serviço."); return; }
        await ChangeStatusAsync("work-orders", order.Id, order.StatusCode, WorkOrderStatuses, "Status da ordem");
    }

    private async void StatusReminder_Click(object sender, RoutedEventArgs e)
    {
        if (RemindersList.SelectedItem is not ReminderRow selected) { ShowSelectMessage("Selecione um lembrete."); return; }
        // Reminders have only two states, so no status dialog is shown: a done reminder is set
        // back to open and any other reminder becomes done.
        var next = selected.Done ? "open" : "done";
        await RunServerOperationAsync(
            () => _apiClient.SetStatusAsync("reminders", selected.Id, next),
            next == "done" ? "Lembrete concluído." : "Lembrete reaberto.",
            "lembrete");
    }

    private async void DeleteTicket_Click(object sender, RoutedEventArgs e) => await DeleteSelectedAsync(
        "tickets", TicketsList.SelectedItem as TicketRow, "chamado");

    private async void DeleteWorkOrder_Click(object sender, RoutedEventArgs e) => await DeleteSelectedAsync(
        "work-orders", WorkOrdersList.SelectedItem as WorkOrderRow, "ordem de serviço");

    private async void DeleteReminder_Click(object sender, RoutedEventArgs e) => await DeleteSelectedAsync(
        "reminders", RemindersList.SelectedItem as ReminderRow, "lembrete");

    private async void CreateAppointment_Click(object sender, RoutedEventArgs e) => await EditAppointmentAsync(null);
    private async void EditAppointment_Click(object sender, RoutedEventArgs e) => await EditSelectedAsync(
        AppointmentsList.SelectedItem as AppointmentRow, _apiAppointments, EditAppointmentAsync, "Selecione um compromisso.");

    private async Task EditAppointmentAsync(ApiAppointment? appointment)
    {
        var dialog = new RecordEditorWindow("appointment", _apiClients, appointment) { Owner = this };
        if (dialog.ShowDialog() != true) return;

        await RunServerOperationAsync(
            () => _apiClient.SaveAppointmentAsync(dialog.Payload),
            appointment is null ? "Compromisso agendado." : "Compromisso atualizado.",
            "agenda");
    }

    private async void StatusAppointment_Click(object sender, RoutedEventArgs e)
    {
        if (AppointmentsList.SelectedItem is not AppointmentRow appointment) { ShowSelectMessage("Selecione um compromisso."); return; }
        await ChangeStatusAsync("appointments", appointment.Id, appointment.StatusCode, AppointmentStatuses, "Status do compromisso");
    }

    private async void DeleteAppointment_Click(object sender, RoutedEventArgs e) => await DeleteSelectedAsync(
        "appointments", AppointmentsList.SelectedItem as AppointmentRow, "compromisso");

    /// <summary>
    /// StatusWindow lists the given statuses and starts with the current code selected. Nothing is
    /// sent if the dialog is cancelled or ends with a blank selection.
    /// </summary>
    private async Task ChangeStatusAsync(string endpoint, string id, string current, IReadOnlyDictionary<string, string> statuses, string title)
    {
        var dialog = new StatusWindow(title, statuses, current) { Owner = this };
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.SelectedStatus)) return;
        await RunServerOperationAsync(
            () => _apiClient.SetStatusAsync(endpoint, id, dialog.SelectedStatus),
            "Status atualizado.",
            "status");
    }

    /// <summary>
    /// All delete handlers share this method. The endpoint picks the server collection, and the
    /// label fills both the messages and the operation name.
    /// </summary>
    private async Task DeleteSelectedAsync(string endpoint, IIdentifiedRow? selected, string label)
    {
        if (selected is null)
        {
            ShowSelectMessage($"Selecione o {label} que deseja excluir.");
            return;
        }

        var result = MessageBox.Show(this,
            $"Excluir este {label}? Esta ação remove o registro do servidor.",
            "Confirmar exclusão", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        // Any answer other than Yes, including closing the box, cancels the deletion before a
        // request is made.
        if (result != MessageBoxResult.Yes) return;

        await RunServerOperationAsync(
            () => _apiClient.DeleteAsync(endpoint, selected.Id),
            "Registro excluído.",
            label);
    }

    /// <summary>
    /// Checks the local audit chain, colors the text and banner by the result, and then reloads the
    /// audit list whatever the outcome.
    /// </summary>
    private async void VerifyAudit_Click(object sender, RoutedEventArgs e)
    {
        var valid = await _auditLog.VerifyIntegrityAsync();
        AuditIntegrityText.Text = valid
            ? "✓ Integridade confirmada — cadeia de eventos sem alterações detectadas"
            : "⚠ A cadeia foi alterada ou contém um evento inválido";
        AuditIntegrityText.Foreground = FindResource(valid ? "Success" : "Danger") as Brush;
        AuditIntegrityBanner.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(valid ? "#EFFCF8" : "#FEF2F2"));
        await RefreshAuditAsync();
    }

    private async void TestApi_Click(object sender, RoutedEventArgs e)
    {
        if (!Uri.TryCreate(ApiBaseUrlText.Text.Trim(), UriKind.Absolute, out var baseUri) ||
            (baseUri.Scheme != Uri.UriSchemeHttps && !baseUri.IsLoopback))
        {
            ApiStatusText.Text = "Use HTTPS (HTTP somente em localhost)";
            ApiStatusText.Foreground = FindResource("Danger") as Brush;
            return;
        }

        ApiStatusText.Text = "Testando...";
        ApiStatusText.Foreground = FindResource("Slate500") as Brush;
        // A separate client with a 5-second timeout tests the typed address without touching
        // _apiHttpClient, which the rest of the window uses.
        using var httpClient = new HttpClient { BaseAddress = baseUri, Timeout = TimeSpan.FromSeconds(5) };
        var client = new LanleVexApiClient(httpClient);
        var online = await client.CheckHealthAsync();
        ApiStatusText.Text = online ? "Servidor online e saudável" : "Servidor ainda não disponível";
        ApiStatusText.Foreground = FindResource(online ? "Success" : "Warning") as Brush;
        // Only the host is written to the audit, together with the result.
        await WriteAuditAsync("Técnico local", "Testou servidor", baseUri.Host, online ? "Online" : "Indisponível");
    }

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e) => await CheckForUpdatesAsync(true);

    /// <summary>
    /// userInitiated changes only the first status text, so the same method serves the Check button
    /// and other callers.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool userInitiated)
    {
        UpdateStatusText.Text = userInitiated ? "Consultando versão oficial..." : "Verificando atualização...";
        UpdateStatusText.Foreground = FindResource("Slate500") as Brush;
        // The download button is hidden first, so it stays hidden whenever the check ends without
        // finding a newer version.
        DownloadUpdateButton.Visibility = Visibility.Collapsed;

        using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        var service = new UpdateService(httpClient);
        // Every architecture other than X86, Arm64 included, asks for the x64 release.
        var architecture = RuntimeInformation.ProcessArchitecture == Architecture.X86 ? "x86" : "x64";
        var indexUri = new Uri(_apiHttpClient.BaseAddress!, $"releases/latest?arch={architecture}");
        // A null manifest is treated as the update server being unreachable.
        var manifest = await service.CheckAsync(indexUri);
        if (manifest is null)
        {
            UpdateStatusText.Text = "Servidor de atualizações indisponível";
            UpdateStatusText.Foreground = FindResource("Warning") as Brush;
            return;
        }

        var current = GetInstalledVersion();
        // The Available flag is checked before any version comparison, so a manifest with no
        // published release never gets compared.
        if (!manifest.Available)
        {
            UpdateStatusText.Text = "Nenhuma versão assinada foi publicada";
            return;
        }

        if (!UpdateService.IsNewer(manifest.Version, current))
        {
            UpdateStatusText.Text = "Você está usando a versão mais recente";
            UpdateStatusText.Foreground = FindResource("Success") as Brush;
            return;
        }

        // This field is the only thing DownloadUpdate_Click uses, so it is set only after a newer
        // version has been confirmed.
        _availableUpdate = manifest;
        UpdateStatusText.Text = $"Versão {manifest.Version} disponível";
        UpdateStatusText.Foreground = FindResource("Blue500") as Brush;
        DownloadUpdateButton.Visibility = Visibility.Visible;
        await WriteAuditAsync("Sistema", "Encontrou atualização", manifest.Version, "Disponível");
    }

    /// <summary>
    /// Downloads the stored update, checks it and can start the installer. The button is disabled
    /// for the whole run and re-enabled in finally, so a second click cannot start a parallel
    /// download.
    /// </summary>
    private async void DownloadUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (_availableUpdate is null) return;
        DownloadUpdateButton.IsEnabled = false;
        // Progress<int> captures the UI synchronization context when it is created here, so the
        // reported percentages update the text on the UI thread.
        var progress = new Progress<int>(value => UpdateStatusText.Text = $"Baixando e verificando... {value}%");
        try
        {
            // The 15-minute timeout leaves room for a large installer, compared with the 8 seconds
            // used for the version check.
            using var httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
            var service = new UpdateService(httpClient);
            var path = await service.DownloadAndVerifyAsync(_availableUpdate, progress);
            UpdateStatusText.Text = "Arquivo verificado por SHA-256";
            UpdateStatusText.Foreground = FindResource("Success") as Brush;
            await WriteAuditAsync("Sistema", "Baixou atualização", _availableUpdate.Version, "SHA-256 verificado");
            if (MessageBox.Show("A atualização oficial foi baixada e verificada. Deseja abrir o instalador agora? Salve seu trabalho antes de continuar.",
                    "Atualização verificada", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                // The application shuts down right after launching the installer, and only when
                // the user answered Yes.
                UpdateService.StartVerifiedInstaller(path);
                Application.Current.Shutdown();
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException or FormatException)
        {
            UpdateStatusText.Text = "A atualização não passou pela validação";
            UpdateStatusText.Foreground = FindResource("Danger") as Brush;
            await WriteAuditAsync("Sistema", "Falhou ao atualizar", _availableUpdate.Version, ex.GetType().Name);
        }
        finally
        {
            DownloadUpdateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// If the assembly has no version, 0.0.0 is used so that IsNewer still has a value to compare.
    /// </summary>
    private static Version GetInstalledVersion() => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);

    private async void SavePlans_Click(object sender, RoutedEventArgs e)
    {
        // The || chain stops at the first plan that fails to parse, and nothing is saved unless
        // all three parse.
        if (!TryReadPlan("Inicial", InitialTechniciansInput, InitialSessionsInput, InitialPriceInput, out var initial) ||
            !TryReadPlan("Equipe", TeamTechniciansInput, TeamSessionsInput, TeamPriceInput, out var team) ||
            !TryReadPlan("Profissional", ProfessionalTechniciansInput, ProfessionalSessionsInput, ProfessionalPriceInput, out var professional))
        {
            PlanSaveStatusText.Text = "Revise os limites e valores informados.";
            PlanSaveStatusText.Foreground = FindResource("Danger") as Brush;
            return;
        }

        // The catalog is saved first and then applied, so the inputs are rewritten in the
        // normalized format only after a successful save.
        var catalog = new PlanCatalog([initial, team, professional]);
        await _planCatalogService.SaveAsync(catalog);
        ApplyPlanCatalog(catalog);
        PlanSaveStatusText.Text = $"Configuração salva às {DateTime.Now:HH:mm}.";
        PlanSaveStatusText.Foreground = FindResource("Success") as Brush;
        await WriteAuditAsync("Administrador master", "Alterou catálogo de planos", "Inicial, Equipe e Profissional", "Salvo localmente");
    }

    /// <summary>
    /// Returns false and a null plan when any field is invalid, so callers must read plan only
    /// after a true result.
    /// </summary>
    private static bool TryReadPlan(string name, TextBox techniciansInput, TextBox sessionsInput, TextBox priceInput, out PlanDefinition plan)
    {
        var format = CultureInfo.GetCultureInfo("pt-BR");
        // Any name other than Inicial or Equipe maps to the professional code.
        var code = name switch { "Inicial" => "initial", "Equipe" => "team", _ => "professional" };
        // The counts use int.TryParse with the current culture and must be at least 1. The price
        // is read as pt-BR, so "1.234,50" gives 1234.50, and zero or negative values are rejected.
        if (int.TryParse(techniciansInput.Text, out var technicians) && technicians > 0 &&
            int.TryParse(sessionsInput.Text, out var sessions) && sessions > 0 &&
            decimal.TryParse(priceInput.Text, NumberStyles.Number, format, out var price) && price > 0)
        {
            plan = new PlanDefinition(code, name, technicians, sessions, price, true);
            return true;
        }

        plan = null!;
        return false;
    }

    /// <summary>
    /// First throws if the catalog lacks any of the three codes initial, team or professional,
    /// which TryReadPlan always produces.
    /// </summary>
    private void ApplyPlanCatalog(PlanCatalog catalog)
    {
        var initial = catalog.Plans.First(plan => plan.Code == "initial");
        var team = catalog.Plans.First(plan => plan.Code == "team");
        var professional = catalog.Plans.First(plan => plan.Code == "professional");

        ApplyPlan(initial, InitialTechniciansInput, InitialSessionsInput, InitialPriceInput,
            InitialPlanPriceText, InitialPlanLimitsText);
        ApplyPlan(team, TeamTechniciansInput, TeamSessionsInput, TeamPriceInput,
            TeamPlanPriceText, TeamPlanLimitsText);
        ApplyPlan(professional, ProfessionalTechniciansInput, ProfessionalSessionsInput, ProfessionalPriceInput,
            ProfessionalPlanPriceText, ProfessionalPlanLimitsText);
    }

    /// <summary>
    /// Writes a plan back into its three inputs and two display texts with pt-BR formatting.
    /// </summary>
    private static void ApplyPlan(PlanDefinition plan, TextBox techniciansInput, TextBox sessionsInput, TextBox priceInput,
        TextBlock priceText, TextBlock limitsText)
    {
        var format = CultureInfo.GetCultureInfo("pt-BR");
        techniciansInput.Text = plan.TechnicianLimit.ToString(format);
        sessionsInput.Text = plan.ConcurrentSessionLimit.ToString(format);
        // N2 keeps the input in the same format TryReadPlan reads, so 1234.5 becomes "1.234,50".
        priceInput.Text = plan.MonthlyPrice.ToString("N2", format);
        // C2 adds the pt-BR currency symbol, so 1234.5 is shown as "R$ 1.234,50/mês".
        priceText.Text = $"{plan.MonthlyPrice.ToString("C2", format)}/mês";
        // The singular word is used only when the limit is exactly 1, so 0 and 2 both take the
        // plural.
        var technicianWord = plan.TechnicianLimit == 1 ? "técnico" : "técnicos";
        var sessionWord = plan.ConcurrentSessionLimit == 1 ? "sessão simultânea" : "sessões simultâneas";
        limitsText.Text = $"{plan.TechnicianLimit} {technicianWord} · {plan.ConcurrentSessionLimit} {sessionWord}";
    }
}
