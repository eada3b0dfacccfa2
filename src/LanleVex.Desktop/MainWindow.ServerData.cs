/*
 * Builds the main window's signed-in state from server data. ApplyIdentity sets the user's name,
 * role text and which controls each role can see. LoadServerDataAsync fetches one bootstrap
 * payload, keeps the raw lists in the _api* fields, and rebuilds every bound row collection from
 * them in a fixed sort order. RefreshOperationalDataAsync and RunServerOperationAsync are the two
 * routes that call it: the first for timed or manual syncs, the second after a change is sent to
 * the server. ClearServerData empties the same fields. The static label and date helpers turn
 * server codes into Portuguese display text.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Core;
using Vortice.Direct3D11;
using Vortice.Mathematics;
using WinFormsScreen = System.Windows.Forms.Screen;
using LanleVex.Desktop.Models;
using LanleVex.Desktop.Services;

namespace LanleVex.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Reads only _login and sets control texts and visibility, so it must run on the UI thread
    /// after a login has been stored.
    /// </summary>
    private void ApplyIdentity()
    {
        // Without a login every control keeps its current text and visibility.
        if (_login is null) return;

        // Uses the username when the display name is null, empty or whitespace.
        var name = string.IsNullOrWhiteSpace(_login.User.Name) ? _login.User.Username : _login.User.Name;
        CurrentUserNameText.Text = name;
        // Takes the first letter of at most the first two words, upper-cased; for example "ana
        // maria souza" becomes "AM". RemoveEmptyEntries drops empty pieces, so part[0] always
        // exists, and a name with no words yields an empty string.
        CurrentUserInitialsText.Text = string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(part => char.ToUpperInvariant(part[0])));
        // Any role code not listed, including "technician", falls to the technician label. A
        // missing company or client leaves an empty name after the separator.
        CurrentUserRoleText.Text = _login.User.Role switch
        {
            "super_admin" => "Administrador master · ilimitado",
            "company_admin" => $"Gestor · {_login.Company?.Name}",
            "client_admin" => $"Cliente · {_login.Client?.Name}",
            "client_user" => $"Solicitante · {_login.Client?.Name}",
            _ => $"Técnico · {_login.Company?.Name}"
        };
        ConsoleRoleLabel.Text = _login.User.Role switch
        {
            "super_admin" => "ADMINISTRAÇÃO MASTER",
            "company_admin" => "GESTÃO DA EMPRESA",
            "client_admin" or "client_user" => "PORTAL DO CLIENTE",
            _ => "CONSOLE DO TÉCNICO"
        };
        // canManageCompanies and companyAdmin hold for the same two roles. clientAccount covers
        // both client roles, and clientManager covers only client_admin.
        var canManageCompanies = _login.User.Role is "super_admin" or "company_admin";
        var superAdmin = _login.User.Role == "super_admin";
        var companyAdmin = _login.User.Role is "super_admin" or "company_admin";
        var clientAccount = _login.User.Role is "client_admin" or "client_user";
        var clientManager = _login.User.Role == "client_admin";
        AddCompanyButton.Visibility = canManageCompanies ? Visibility.Visible : Visibility.Collapsed;
        EditCompanyButton.Visibility = canManageCompanies ? Visibility.Visible : Visibility.Collapsed;
        // Invitations are available to company managers and also to client_admin, but not to
        // client_user or technicians.
        CreateInvitationButton.Visibility = canManageCompanies || clientManager ? Visibility.Visible : Visibility.Collapsed;
        PlanEditorCard.Visibility = _login.User.Role == "super_admin" ? Visibility.Visible : Visibility.Collapsed;
        FinancialDashboardCards.Visibility = _login.User.Role is "super_admin" or "company_admin" ? Visibility.Visible : Visibility.Collapsed;
        FinancialEntriesCard.Visibility = _login.User.Role is "super_admin" or "company_admin" ? Visibility.Visible : Visibility.Collapsed;
        AdminCompaniesNavButton.Visibility = superAdmin ? Visibility.Visible : Visibility.Collapsed;
        AdminSectionLabel.Visibility = companyAdmin ? Visibility.Visible : Visibility.Collapsed;
        OperationSectionLabel.Visibility = clientAccount ? Visibility.Collapsed : Visibility.Visible;
        TeamNavButton.Visibility = companyAdmin ? Visibility.Visible : Visibility.Collapsed;
        InviteTechnicianButton.Visibility = companyAdmin ? Visibility.Visible : Visibility.Collapsed;
        RemoteConnectPanel.Visibility = clientAccount ? Visibility.Collapsed : Visibility.Visible;
        SessionsNavButton.Visibility = clientAccount ? Visibility.Collapsed : Visibility.Visible;
        // Only client_user loses the clients page. client_admin keeps it even though the other
        // operational pages below are hidden for both client roles.
        ClientsNavButton.Visibility = clientAccount && !clientManager ? Visibility.Collapsed : Visibility.Visible;
        WorkOrdersNavButton.Visibility = clientAccount ? Visibility.Collapsed : Visibility.Visible;
        AgendaNavButton.Visibility = clientAccount ? Visibility.Collapsed : Visibility.Visible;
        AuditNavButton.Visibility = clientAccount ? Visibility.Collapsed : Visibility.Visible;
        PlansNavButton.Visibility = clientAccount ? Visibility.Collapsed : Visibility.Visible;
        EditTicketButton.Visibility = clientAccount ? Visibility.Collapsed : Visibility.Visible;
        StatusTicketButton.Visibility = clientAccount ? Visibility.Collapsed : Visibility.Visible;
        DeleteTicketButton.Visibility = clientAccount ? Visibility.Collapsed : Visibility.Visible;
        // Shows the client name first, then the company name, then the master-account label when
        // the login has neither.
        CloudStatusText.Text = $"●  {_login.Client?.Name ?? _login.Company?.Name ?? "Conta master"} · sincronizado";
        ProfileNameInput.Text = _login.User.Name;
        ProfileEmailInput.Text = _login.User.Email;
        ProfilePhoneInput.Text = _login.User.Phone;
        ProfileJobTitleInput.Text = _login.User.JobTitle;
    }

    /// <summary>
    /// If GetBootstrapAsync throws, nothing below runs, so the previous lists and rows stay on
    /// screen. Each collection is cleared and refilled rather than replaced, so bound views keep
    /// their item sources.
    /// </summary>
    private async Task LoadServerDataAsync()
    {
        var result = await _apiClient.GetBootstrapAsync();
        _apiCompanies = result.Companies;
        _apiClients = result.Clients;
        _apiTeam = result.Team;
        _apiInvoices = result.Invoices;
        _apiFinancialEntries = result.FinancialEntries;
        _apiTickets = result.Tickets;
        _apiWorkOrders = result.WorkOrders;
        _apiReminders = result.Reminders;
        _apiAppointments = result.Appointments;

        // Companies are sorted by name. A due day of zero or less shows as "Não definido".
        _platformCompanies.Clear();
        foreach (var company in _apiCompanies.OrderBy(item => item.Name))
        {
            _platformCompanies.Add(new PlatformCompanyRow(company.Id, company.Name, PlanLabel(company.PlanCode), StatusLabel(company.BillingStatus), company.DueDay > 0 ? $"Dia {company.DueDay}" : "Não definido", company.Email, company.Active ? "Sim" : "Não"));
        }
        // Picks the singular or plural noun from the count: 1 gives "1 empresa" and 3 gives "3
        // empresas".
        AdminCompanyCountText.Text = $"{_platformCompanies.Count} {(_platformCompanies.Count == 1 ? "empresa" : "empresas")}";

        _team.Clear();
        foreach (var member in _apiTeam.OrderBy(item => item.Name))
        {
            // "busy" wins over the Online flag, so a busy member shows "Em atendimento" even if
            // Online is false.
            var status = member.PresenceStatus == "busy" ? "Em atendimento" : member.Online ? "Online" : "Offline";
            var activity = string.IsNullOrWhiteSpace(member.Activity) ? "Sem presença recente" : member.Activity;
            // Falls back to the logged-in company, then to the master-account label, when the
            // member's company is not in the fetched list.
            var companyName = _apiCompanies.FirstOrDefault(item => item.Id == member.CompanyId)?.Name ?? _login?.Company?.Name ?? "Conta master";
            _team.Add(new TeamRow(member.Id, member.Name, companyName, member.Email, string.IsNullOrWhiteSpace(member.JobTitle) ? RoleLabel(member.Role) : member.JobTitle, status, activity));
        }
        // Counts both "Online" and "Em atendimento" rows, because anything not "Offline" counts as
        // online.
        OnlineTechnicianCountText.Text = $"{_team.Count(item => item.Status != "Offline")} online";

        _invoices.Clear();
        // Sorts by latest due date first. Dates that fail to parse become DateTime.MaxValue, so
        // undated invoices sort to the top.
        foreach (var invoice in _apiInvoices.OrderByDescending(item => ParseDate(item.DueAt)))
        {
            var companyName = _apiCompanies.FirstOrDefault(item => item.Id == invoice.CompanyId)?.Name ?? _login?.Company?.Name ?? "Empresa";
            // Amounts are formatted as pt-BR currency, so 1234.5 shows as "R$ 1.234,50".
            _invoices.Add(new InvoiceRow(invoice.Id, invoice.Number, $"{companyName} · {invoice.Reference}", invoice.Amount.ToString("C2", CultureInfo.GetCultureInfo("pt-BR")), FormatDate(invoice.DueAt), StatusLabel(invoice.Status)));
        }
        InvoiceCountText.Text = $"{_invoices.Count} {(_invoices.Count == 1 ? "fatura" : "faturas")}";

        _financialEntries.Clear();
        // Any type other than "income" is shown as an expense with a "- " prefix. Income gets "+
        // ".
        foreach (var entry in _apiFinancialEntries.OrderByDescending(item => ParseDate(item.CompetenceAt)))
        {
            // Entries without a matching company are grouped under "Operação geral".
            var companyName = _apiCompanies.FirstOrDefault(item => item.Id == entry.CompanyId)?.Name ?? "Operação geral";
            _financialEntries.Add(new FinancialRow(entry.Id, entry.Type == "income" ? "Receita" : "Despesa", entry.Description, companyName, FormatDate(entry.CompetenceAt), FormatDate(entry.DueAt), (entry.Type == "income" ? "+ " : "- ") + entry.Amount.ToString("C2", CultureInfo.GetCultureInfo("pt-BR")), StatusLabel(entry.Status)));
        }
        FinancialEntryCountText.Text = $"{_financialEntries.Count} lançamentos";

        _companies.Clear();
        // _companies is filled from the client list, not from _apiCompanies. SLA hours render as,
        // for example, "24h".
        foreach (var client in _apiClients.OrderBy(item => item.Name))
        {
            _companies.Add(new CompanyRow(client.Id, client.Name, client.Email, client.Phone, string.IsNullOrWhiteSpace(client.ContractNumber) ? "Sem contrato" : client.ContractNumber, $"{client.SlaHours}h", ClientStatusLabel(client.Status)));
        }

        _tickets.Clear();
        // Tickets are sorted with the highest number first. Both the raw status code and its label
        // are stored, so code that works on rows can compare the code rather than the translated
        // text.
        foreach (var ticket in _apiTickets.OrderByDescending(item => item.Number))
        {
            _tickets.Add(new TicketRow(ticket.Id, ticket.Number, $"{ClientName(ticket.ClientId)} · {ticket.Subject}", PriorityLabel(ticket.Priority), ticket.AssigneeUserId == _login?.User.Id ? "Você" : "Equipe", StatusLabel(ticket.Status), ticket.Status, FormatDate(ticket.SlaDueAt)));
        }

        _workOrders.Clear();
        foreach (var workOrder in _apiWorkOrders.OrderByDescending(item => item.Number))
        {
            // The assignee shows "Você" only when it matches the logged-in user's id; every other
            // assignee, including none, shows "Equipe".
            _workOrders.Add(new WorkOrderRow(workOrder.Id, workOrder.Number, $"{ClientName(workOrder.ClientId)} · {workOrder.Title}", FormatDate(workOrder.ScheduledAt), workOrder.AssigneeUserId == _login?.User.Id ? "Você" : "Equipe", TypeLabel(workOrder.Type), StatusLabel(workOrder.Status), workOrder.Status));
        }

        _reminders.Clear();
        // Reminders and appointments sort in ascending order, earliest first. Unparseable dates
        // become MaxValue, so those items sort last.
        foreach (var reminder in _apiReminders.OrderBy(item => ParseDate(item.DueAt)))
        {
            _reminders.Add(new ReminderRow(reminder.Id, FormatDate(reminder.DueAt), reminder.Title, ClientName(reminder.ClientId), PriorityLabel(reminder.Priority), reminder.Done));
        }

        _appointments.Clear();
        foreach (var appointment in _apiAppointments.OrderBy(item => ParseDate(item.StartsAt)))
        {
            _appointments.Add(new AppointmentRow(appointment.Id, FormatDate(appointment.StartsAt), ClientName(appointment.ClientId), appointment.Title, TypeLabel(appointment.Type), StatusLabel(appointment.Status), appointment.Status));
        }

        // Runs only after every collection has been rebuilt, so the dashboard reads a consistent
        // snapshot.
        RefreshDashboard();
        // The sync time uses the local clock, not a server timestamp.
        LastSyncText.Text = $"Ao vivo · atualizado às {DateTime.Now:HH:mm:ss}";
    }

    /// <summary>
    /// This is an async void event handler. force skips the check for whether the window is active.
    /// </summary>
    private async void SyncNow_Click(object sender, RoutedEventArgs e)
    {
        await RefreshOperationalDataAsync(force: true);
    }

    /// <summary>
    /// Does nothing when nobody is logged in, when a sync is already running, or when an unforced
    /// call arrives while the window is inactive.
    /// </summary>
    private async Task RefreshOperationalDataAsync(bool force)
    {
        if (_login is null || _operationsSyncRunning || (!force && !IsActive))
        {
            return;
        }

        // The flag stops overlapping syncs. Resetting it in finally keeps a failed sync from
        // blocking later ones.
        _operationsSyncRunning = true;
        try
        {
            await LoadServerDataAsync();
            // Turns the status green and marks it live only after the reload succeeds.
            CloudStatusText.Text = $"●  {_login.Client?.Name ?? _login.Company?.Name ?? "Conta master"} · ao vivo";
            CloudStatusText.Foreground = (Brush)FindResource("Success");
        }
        catch (Exception ex) when (ex is ApiRequestException or HttpRequestException or TaskCanceledException)
        {
            // Only API, HTTP and cancellation failures are handled here; other exceptions
            // propagate to the caller. The existing rows stay as they were.
            LastSyncText.Text = "Sem resposta — tentando novamente";
            CloudStatusText.Foreground = (Brush)FindResource("Warning");
        }
        finally
        {
            _operationsSyncRunning = false;
        }
    }

    /// <summary>
    /// Resets the raw lists to empty and clears every bound collection. It then refreshes the
    /// dashboard so its totals drop to zero as well.
    /// </summary>
    private void ClearServerData()
    {
        _apiCompanies = [];
        _apiClients = [];
        _apiTeam = [];
        _apiInvoices = [];
        _apiFinancialEntries = [];
        _apiTickets = [];
        _apiWorkOrders = [];
        _apiReminders = [];
        _apiAppointments = [];
        _companies.Clear();
        _platformCompanies.Clear();
        _team.Clear();
        _invoices.Clear();
        _financialEntries.Clear();
        _tickets.Clear();
        _workOrders.Clear();
        _reminders.Clear();
        _appointments.Clear();
        RefreshDashboard();
    }

    /// <summary>
    /// Sends the change, reloads everything from the server, and then writes an audit entry. The
    /// screen shows only server state after each change.
    /// </summary>
    private async Task RunServerOperationAsync(Func<Task> operation, string successMessage, string target)
    {
        if (_login is null)
        {
            // Refuses to run without a login, before the operation delegate is called.
            ShowSelectMessage("Entre na conta antes de alterar dados.");
            return;
        }

        try
        {
            await operation();
            await LoadServerDataAsync();
            // The audit entry is written only when both the operation and the reload succeed.
            await WriteAuditAsync(_login.User.Name, "Alterou registro no servidor", target, "Sucesso");
            CloudStatusText.Text = $"●  {successMessage}";
        }
        catch (ApiRequestException exception)
        {
            // An API exception's message is shown as-is in a warning dialog. No reload or audit
            // entry follows.
            MessageBox.Show(this, exception.Message, "Operação não concluída", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Network failures and timeouts get a fixed message saying no local change was
            // simulated.
            MessageBox.Show(this, "O servidor não respondeu. Nenhuma alteração local foi simulada.", "Servidor indisponível", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Matches the selected row to its model by reading each model's public "Id" property through
    /// reflection, so model types need a string property with that name.
    /// </summary>
    private static async Task EditSelectedAsync<TRow, TModel>(TRow? row, IEnumerable<TModel> models, Func<TModel, Task> edit, string message)
        where TRow : class, IIdentifiedRow
        where TModel : class
    {
        if (row is null)
        {
            // When nothing is selected, shows the caller's message and never calls edit.
            MessageBox.Show(message, "Selecione um registro", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Returns the first model whose Id equals the row's Id, compared as strings.
        var model = models.FirstOrDefault(item => (string?)item.GetType().GetProperty(nameof(IIdentifiedRow.Id))?.GetValue(item) == row.Id);
        await edit(model!);
    }

    private static void ShowSelectMessage(string message)
    {
        MessageBox.Show(message, "Selecione um registro", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Falls back to the logged-in client's name, then to "Cliente", when the id is not in the
    /// fetched client list.
    /// </summary>
    private string ClientName(string id) => _apiClients.FirstOrDefault(item => item.Id == id)?.Name ?? _login?.Client?.Name ?? "Cliente";

    /// <summary>
    /// Unknown plan codes are returned unchanged. The same holds for each label map below.
    /// </summary>
    private static string PlanLabel(string value) => value switch
    {
        "initial" => "Inicial",
        "team" => "Equipe",
        "professional" => "Profissional",
        _ => value
    };

    private static string RoleLabel(string value) => value switch
    {
        "super_admin" => "Administrador master",
        "company_admin" => "Gestor",
        "technician" => "Técnico",
        "client_admin" => "Cliente gestor",
        "client_user" => "Solicitante",
        _ => value
    };

    private static string TypeLabel(string value) => value switch
    {
        "remote" => "Remoto",
        "onsite" => "Presencial",
        "hybrid" => "Híbrido",
        "return" => "Retorno",
        "preventive" => "Preventiva",
        _ => value
    };

    private static string PriorityLabel(string value) => value switch
    {
        "low" => "Baixa",
        "normal" => "Normal",
        "high" => "Alta",
        "urgent" => "Urgente",
        _ => value
    };

    /// <summary>
    /// Looks in the ticket, work-order and appointment status tables first, in that order. A code
    /// found in any of them takes that table's label before the billing-status switch below is
    /// reached.
    /// </summary>
    private static string StatusLabel(string value)
    {
        if (TicketStatuses.TryGetValue(value, out var ticket)) return ticket;
        if (WorkOrderStatuses.TryGetValue(value, out var workOrder)) return workOrder;
        if (AppointmentStatuses.TryGetValue(value, out var appointment)) return appointment;
        return value switch
        {
            "trial" => "Em avaliação",
            "active" => "Ativa",
            "overdue" => "Em atraso",
            "blocked" => "Bloqueada",
            "pending" => "A vencer",
            "paid" => "Paga",
            "cancelled" => "Cancelada",
            _ => value
        };
    }

    private static string ClientStatusLabel(string value) => value switch
    {
        "prospect" => "Em negociação",
        "active" => "Ativo",
        "paused" => "Pausado",
        "ended" => "Encerrado",
        _ => value
    };

    /// <summary>
    /// Parses with the invariant culture and treats a value without an offset as local time.
    /// DateTime.MaxValue marks an unparseable value, both for sorting and for FormatDate.
    /// </summary>
    private static DateTime ParseDate(string value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var date)
            ? date
            : DateTime.MaxValue;

    /// <summary>
    /// Shows "Sem data" for values that fail to parse. Other values are shown as day/month/year and
    /// 24-hour time.
    /// </summary>
    private static string FormatDate(string value) => ParseDate(value) == DateTime.MaxValue
        ? "Sem data"
        : ParseDate(value).ToString("dd/MM/yyyy HH:mm");

    /// <summary>
    /// Always starts with screen viewing and adds one entry per ticked box. With control and file
    /// transfer ticked the result is "Visualizar tela  •  Controlar mouse e teclado  •  Transferir
    /// arquivos".
    /// </summary>
    private string BuildPermissionSummary()
    {
        var permissions = new List<string> { "Visualizar tela" };
        if (ControlCheck.IsChecked == true) permissions.Add("Controlar mouse e teclado");
        if (ClipboardCheck.IsChecked == true) permissions.Add("Compartilhar área de transferência");
        if (FileTransferCheck.IsChecked == true) permissions.Add("Transferir arquivos");
        return string.Join("  •  ", permissions);
    }
}
