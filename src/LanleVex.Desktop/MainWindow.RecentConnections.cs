/*
 * Builds the recent-connections card grid on the main window and handles each card's actions. It
 * also opens detail popups for technicians, clients, tickets and work orders.
 * RenderRecentConnections rebuilds the panel from the shared _recentConnections list. The
 * favorite, rename and remove handlers change that list or one of its rows, persist it with
 * SaveRecentConnections, and then re-render. Every card button and menu item carries its
 * RecentConnectionRow in Tag, and the handlers pattern-match it back out. The detail handlers
 * match the selected list row's Id against the cached API collections and pass label/value pairs
 * to ShowDetails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using LanleVex.Desktop.Models;
using LanleVex.Desktop.Services;

namespace LanleVex.Desktop;

public partial class MainWindow : Window
{
    private void RenderRecentConnections()
    {
        // Clearing first means every call rebuilds the panel from scratch, so repeated calls from
        // filter changes or refresh never stack duplicate cards.
        RecentConnectionsPanel.Children.Clear();
        // When nothing is saved, one placeholder card is shown and the counter reads zero before
        // returning; the visibility filter is not consulted in this branch.
        if (_recentConnections.Count == 0)
        {
            var emptyContent = new StackPanel { Orientation = Orientation.Horizontal };
            var emptyIcon = new Border
            {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(10),
                Background = (Brush)FindResource("Blue100"),
                Child = new TextBlock { Text = "↗", Foreground = (Brush)FindResource("Blue500"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            emptyContent.Children.Add(emptyIcon);
            var emptyText = new StackPanel { Margin = new Thickness(11, 0, 0, 0) };
            emptyText.Children.Add(new TextBlock { Text = "Nenhuma conexão recente", FontWeight = FontWeights.SemiBold });
            emptyText.Children.Add(new TextBlock { Text = "Depois do primeiro aceite, o computador ficará disponível aqui para reconexão rápida.", Foreground = (Brush)FindResource("Slate500"), FontSize = 12, Margin = new Thickness(0, 3, 0, 0) });
            emptyContent.Children.Add(emptyText);
            RecentConnectionsPanel.Children.Add(new Border
            {
                Child = emptyContent,
                Background = Brushes.White,
                BorderBrush = (Brush)FindResource("Slate200"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(13),
                Padding = new Thickness(15),
                Margin = new Thickness(0, 0, 0, 4)
            });
            RecentConnectionCountText.Text = "0 exibidos · 0 salvos";
            return;
        }
        // The filter is applied before Take, so up to 12 matching cards appear even if earlier
        // saved entries are hidden. For example, 20 saved with 15 passing
        // IsRecentConnectionVisible shows 12 cards and "12 exibidos · 20 salvos". If the filter
        // hides every entry, the panel stays empty without the placeholder.
        var visible = _recentConnections.Where(item => IsRecentConnectionVisible(item)).Take(12).ToArray();
        RecentConnectionCountText.Text = $"{visible.Length} exibidos · {_recentConnections.Count} salvos";
        foreach (var recent in visible)
        {
            var body = new StackPanel { Width = 224 };
            // Without a stored thumbnail a text placeholder is drawn; with one, UniformToFill plus
            // ClipToBounds crops the image to the 112-high rounded frame instead of letterboxing
            // it.
            var preview = new Border
            {
                Height = 112,
                Background = new SolidColorBrush(Color.FromRgb(8, 14, 28)),
                CornerRadius = new CornerRadius(10),
                ClipToBounds = true,
                Margin = new Thickness(0, 0, 0, 11),
                Child = recent.Thumbnail is null
                    ? new TextBlock
                    {
                        Text = "LANLEVEX\nPrévia protegida",
                        Foreground = new SolidColorBrush(Color.FromRgb(142, 162, 191)),
                        TextAlignment = TextAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        FontSize = 12
                    }
                    : new System.Windows.Controls.Image
                    {
                        Source = recent.Thumbnail,
                        Stretch = Stretch.UniformToFill
                    }
            };
            body.Children.Add(preview);
            var title = new DockPanel();
            title.Children.Add(new TextBlock { Text = recent.DisplayName, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis });
            // Favorites get a star in the Warning brush; other rows get a vertical ellipsis in
            // Slate500.
            title.Children.Add(new TextBlock { Text = recent.Favorite ? "★" : "⋮", Foreground = (Brush)FindResource(recent.Favorite ? "Warning" : "Slate500"), FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Right });
            body.Children.Add(title);
            body.Children.Add(new TextBlock { Text = recent.Device, FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 16, Margin = new Thickness(0, 7, 0, 4) });
            // Three cases drive both text and brush: "Ativa" shows online, "Aguardando" shows
            // waiting for acceptance, and any other status shows the last contact time as HH:mm.
            body.Children.Add(new TextBlock { Text = recent.Status == "Ativa" ? "● Online na sessão" : recent.Status == "Aguardando" ? "● Aguardando aceite" : $"Último contato {recent.LastSeen:HH:mm}", Foreground = (Brush)FindResource(recent.Status == "Ativa" ? "Success" : recent.Status == "Aguardando" ? "Warning" : "Slate500"), FontSize = 11 });
            // The whole card is a button, and its Tag holds the row so RecentConnection_Click can
            // recover which connection was clicked.
            var button = new Button
            {
                Content = body,
                Tag = recent,
                Style = (Style)FindResource("SecondaryButton"),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 10, 10),
                Padding = new Thickness(11)
            };
            button.Click += RecentConnection_Click;
            var menu = new ContextMenu();
            // The open-viewer item appears only when the row's session id still has an entry in
            // _viewerSessions; the blank check is evaluated first, so ContainsKey only receives a
            // non-blank id.
            if (!string.IsNullOrWhiteSpace(recent.SessionId) && _viewerSessions.ContainsKey(recent.SessionId))
            {
                menu.Items.Add(CreateRecentMenuItem("Abrir visualização", recent, OpenRecentViewer_Click));
            }
            menu.Items.Add(CreateRecentMenuItem(recent.Favorite ? "Remover dos favoritos" : "Adicionar aos favoritos", recent, ToggleFavoriteRecent_Click));
            menu.Items.Add(CreateRecentMenuItem("Renomear computador", recent, RenameRecent_Click));
            menu.Items.Add(CreateRecentMenuItem("Salvar como cliente", recent, SaveRecentAsClient_Click));
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateRecentMenuItem("Copiar código", recent, CopyRecentCode_Click));
            menu.Items.Add(CreateRecentMenuItem("Compartilhar no WhatsApp", recent, ShareRecentWhatsApp_Click));
            menu.Items.Add(CreateRecentMenuItem("Compartilhar por e-mail", recent, ShareRecentEmail_Click));
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateRecentMenuItem("Remover do histórico", recent, RemoveRecent_Click));
            button.ContextMenu = menu;
            RecentConnectionsPanel.Children.Add(button);
        }
    }

    /// <summary>
    /// Puts the row on the item's Tag and wires the handler, which lets every menu handler find its
    /// card through a MenuItem { Tag: RecentConnectionRow } pattern.
    /// </summary>
    private static MenuItem CreateRecentMenuItem(string header, RecentConnectionRow recent, RoutedEventHandler handler)
    {
        var menuItem = new MenuItem { Header = header, Tag = recent };
        menuItem.Click += handler;
        return menuItem;
    }

    private async void RecentConnection_Click(object sender, RoutedEventArgs e)
    {
        // Clicks from anything other than a card button tagged with a row are ignored.
        if (sender is not Button { Tag: RecentConnectionRow recent }) return;
        // If a viewer for this session is already open, it is brought forward and no new request
        // is sent.
        if (_viewerSessions.ContainsKey(recent.SessionId))
        {
            SelectViewer(recent.SessionId);
            return;
        }
        // Otherwise the status line warns that the remote side must accept, then the request is
        // sent with DeviceDigits, an empty access code and true as the third argument.
        CloudStatusText.Text = "●  Enviando pedido de reconexão — o cliente deverá aceitar";
        CloudStatusText.Foreground = (Brush)FindResource("Warning");
        await BeginTechnicianConnectionAsync(recent.DeviceDigits, "", true);
    }

    private void OpenRecentViewer_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when the row has no session id.
        if (sender is MenuItem { Tag: RecentConnectionRow recent } && !string.IsNullOrWhiteSpace(recent.SessionId))
        {
            SelectViewer(recent.SessionId);
        }
    }

    private void ToggleFavoriteRecent_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: RecentConnectionRow recent }) return;
        // The flag is flipped in place, then TrimRecentConnections runs before saving, so whatever
        // trimming does to the list is what gets persisted and drawn.
        recent.Favorite = !recent.Favorite;
        TrimRecentConnections();
        SaveRecentConnections();
        RenderRecentConnections();
    }

    private void RenameRecent_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: RecentConnectionRow recent }) return;
        // The dialog starts with the current display name; any result other than true leaves Alias
        // unchanged and skips saving.
        var dialog = new ConnectionAliasWindow(recent.DisplayName) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        recent.Alias = dialog.Alias;
        SaveRecentConnections();
        RenderRecentConnections();
    }

    private void RemoveRecent_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: RecentConnectionRow recent }) return;
        // Only the in-memory list and its saved copy change; any open viewer for this session is
        // not touched here.
        _recentConnections.Remove(recent);
        SaveRecentConnections();
        RenderRecentConnections();
    }

    /// <summary>
    /// Filter changes and manual refresh both just rebuild the panel from the current in-memory
    /// list; nothing is reloaded.
    /// </summary>
    private void RecentFilterChanged(object sender, RoutedEventArgs e) => RenderRecentConnections();
    private void RefreshRecentConnections_Click(object sender, RoutedEventArgs e) => RenderRecentConnections();

    private async void SessionQuickConnect_Click(object sender, RoutedEventArgs e)
    {
        // Non-digits are stripped from both inputs before the length check, so "123 456-789"
        // becomes "123456789" (9 digits).
        var digits = new string(SessionQuickCodeInput.Text.Where(char.IsDigit).ToArray());
        var accessCode = new string(SessionQuickKeyInput.Text.Where(char.IsDigit).ToArray());
        // Exactly 9 code digits and 6 key digits are required. For example, an 8-digit code is
        // rejected with a warning and no request is sent.
        if (digits.Length != 9 || accessCode.Length != 6)
        {
            CloudStatusText.Text = "●  Informe o código de 9 números e a chave de 6 números";
            CloudStatusText.Foreground = (Brush)FindResource("Warning");
            return;
        }
        await BeginTechnicianConnectionAsync(digits, accessCode, false);
        // The key box is cleared only after the connection call completes; the code box keeps its
        // text.
        SessionQuickKeyInput.Clear();
    }

    private async void SaveRecentAsClient_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: RecentConnectionRow recent }) return;
        // With no login the null-conditional yields null, which fails both role comparisons and
        // shows the permission message.
        var role = _login?.User.Role;
        if (role != "super_admin" && role != "company_admin")
        {
            MessageBox.Show(this, "Somente a conta master ou o gestor pode cadastrar clientes.", "Permissão necessária", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The generic name "Cliente" is replaced by "Cliente" plus the last four of DeviceDigits,
        // e.g. "987654321" gives "Cliente 4321". The [^4..] range needs at least four characters.
        // SLA defaults to 8 hours, and the notes record the device and last contact.
        var payload = new ApiClient
        {
            Name = recent.Client == "Cliente" ? $"Cliente {recent.DeviceDigits[^4..]}" : recent.Client,
            SlaHours = 8,
            Status = "active",
            Active = true,
            Notes = $"Computador LanleVex vinculado: {recent.Device}. Último atendimento em {recent.LastSeen:dd/MM/yyyy HH:mm}."
        };
        // The editor may change the prefilled data, so what gets saved is dialog.Payload;
        // cancelling sends nothing to the server.
        var dialog = new RecordEditorWindow("client", _apiClients, payload) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        // RunServerOperationAsync receives the save call, a success message and the device code.
        await RunServerOperationAsync(() => _apiClient.SaveClientAsync(dialog.Payload, default), "Cliente criado a partir da conexão.", recent.Device);
    }

    private void CopyRecentCode_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: RecentConnectionRow recent })
        {
            // Copies the Device text shown on the card, not DeviceDigits.
            TrySetClipboardText(recent.Device);
        }
    }

    private void ShareRecentWhatsApp_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: RecentConnectionRow recent })
        {
            // The same Device text is passed to ShareConnection, with the channel chosen by the
            // first argument.
            ShareConnection("whatsapp", recent.Device);
        }
    }

    private void ShareRecentEmail_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: RecentConnectionRow recent })
        {
            ShareConnection("email", recent.Device);
        }
    }

    private void OpenSelectedSession_Click(object sender, RoutedEventArgs e)
    {
        // Session-list actions read only the current selection and do nothing unless a SessionRow
        // is selected.
        if (SessionsList.SelectedItem is SessionRow selected)
        {
            SelectViewer(selected.Id);
        }
    }

    private void CopySelectedSessionCode_Click(object sender, RoutedEventArgs e)
    {
        if (SessionsList.SelectedItem is SessionRow selected)
        {
            TrySetClipboardText(selected.Device);
        }
    }

    private void ShareSelectedSessionWhatsApp_Click(object sender, RoutedEventArgs e)
    {
        if (SessionsList.SelectedItem is SessionRow selected)
        {
            ShareConnection("whatsapp", selected.Device);
        }
    }

    private void ShareSelectedSessionEmail_Click(object sender, RoutedEventArgs e)
    {
        if (SessionsList.SelectedItem is SessionRow selected)
        {
            ShareConnection("email", selected.Device);
        }
    }

    private void TeamList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => ShowSelectedTechnicianDetails();
    private void ViewTechnicianDetails_Click(object sender, RoutedEventArgs e) => ShowSelectedTechnicianDetails();
    private void ViewTechnicianSessions_Click(object sender, RoutedEventArgs e) => OpenSelectedTechnicianSessions();

    private void OpenSelectedTechnicianSessions()
    {
        if (TeamList.SelectedItem is not TeamRow selected)
        {
            return;
        }

        // The technician's name is written into the session search box before navigating, so the
        // Sessions page opens with that name as search text rather than an id filter.
        SessionSearchInput.Text = selected.Name;
        NavigateTo("Sessions");
    }

    private void ShowSelectedTechnicianDetails()
    {
        if (TeamList.SelectedItem is not TeamRow selected)
        {
            return;
        }

        // The list row only supplies the Id; the full user record comes from _apiTeam, and if it
        // is no longer cached no popup is shown.
        var user = _apiTeam.FirstOrDefault(item => item.Id == selected.Id);
        if (user is null)
        {
            return;
        }

        // Company, status and activity come from the list row rather than the user record, so they
        // match what the list displayed.
        ShowDetails(
            "Técnico · " + user.Name,
            "Identidade, vínculo e presença sincronizados em tempo real",
            ("Nome", user.Name),
            ("Usuário", user.Username),
            ("Empresa", selected.Company),
            ("Função", RoleLabel(user.Role)),
            ("Cargo", user.JobTitle),
            ("E-mail", user.Email),
            ("Telefone / WhatsApp", user.Phone),
            ("Status", selected.Status),
            ("Atividade atual", selected.Activity),
            ("Última presença", FormatDate(user.LastSeenAt)),
            ("Login Google", user.GoogleLinked ? "Vinculado" : "Não vinculado"));
    }

    private void CompaniesList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => ShowSelectedClientDetails();
    private void ViewClientDetails_Click(object sender, RoutedEventArgs e) => ShowSelectedClientDetails();

    private void ShowSelectedClientDetails()
    {
        if (CompaniesList.SelectedItem is not CompanyRow selected)
        {
            return;
        }

        // As with technicians, the row's Id is resolved against _apiClients, and a missing record
        // silently shows nothing.
        var client = _apiClients.FirstOrDefault(item => item.Id == selected.Id);
        if (client is null)
        {
            return;
        }

        // Open work counts exclude finished states: tickets that are resolved or cancelled, and
        // orders that are completed or cancelled. For example, a client with three tickets, one
        // resolved, shows 2.
        var tickets = _apiTickets.Count(item => item.ClientId == client.Id && item.Status is not ("resolved" or "cancelled"));
        var orders = _apiWorkOrders.Count(item => item.ClientId == client.Id && item.Status is not ("completed" or "cancelled"));
        ShowDetails(
            "Cliente · " + client.Name,
            "Ficha comercial e operacional completa",
            ("Nome fantasia", client.Name),
            ("Razão social", client.LegalName),
            ("CPF / CNPJ", client.TaxId),
            ("E-mail", client.Email),
            ("Telefone / WhatsApp", client.Phone),
            ("Contrato", client.ContractNumber),
            ("SLA contratado", $"{client.SlaHours} horas"),
            ("Vínculo", ClientStatusLabel(client.Status)),
            ("Chamados ativos", tickets.ToString(CultureInfo.InvariantCulture)),
            ("Ordens em aberto", orders.ToString(CultureInfo.InvariantCulture)),
            ("Observações", client.Notes));
    }

    private void TicketsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (TicketsList.SelectedItem is not TicketRow selected)
        {
            return;
        }

        // The ticket is found by Id in _apiTickets; client and assignee ids are turned into names
        // through ClientName and UserName.
        var ticket = _apiTickets.FirstOrDefault(item => item.Id == selected.Id);
        if (ticket is null)
        {
            return;
        }

        ShowDetails(
            "Chamado " + ticket.Number,
            "Triagem, responsável, prioridade e prazo",
            ("Cliente", ClientName(ticket.ClientId)),
            ("Assunto", ticket.Subject),
            ("Descrição", ticket.Description),
            ("Prioridade", PriorityLabel(ticket.Priority)),
            ("Status", StatusLabel(ticket.Status)),
            ("Responsável", UserName(ticket.AssigneeUserId)),
            ("Prazo do SLA", FormatDate(ticket.SlaDueAt)));
    }

    private void WorkOrdersList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (WorkOrdersList.SelectedItem is not WorkOrderRow selected)
        {
            return;
        }

        // The same Id lookup is used against _apiWorkOrders, and nothing is shown if the order is
        // missing.
        var order = _apiWorkOrders.FirstOrDefault(item => item.Id == selected.Id);
        if (order is null)
        {
            return;
        }

        ShowDetails(
            "Ordem de serviço " + order.Number,
            "Execução, agendamento, horas e peças",
            ("Cliente", ClientName(order.ClientId)),
            ("Serviço", order.Title),
            ("Descrição", order.Description),
            ("Tipo", TypeLabel(order.Type)),
            ("Status", StatusLabel(order.Status)),
            ("Responsável", UserName(order.AssigneeUserId)),
            ("Agendamento", FormatDate(order.ScheduledAt)),
            ("Horas registradas", order.Hours.ToString("0.##", CultureInfo.GetCultureInfo("pt-BR"))),
            ("Peças e materiais", order.Parts));
    }

    /// <summary>
    /// Toolbar buttons reuse the double-click handlers with null event args, which works because
    /// those handlers read only the list selection and never touch e.
    /// </summary>
    private void ViewTicketDetails_Click(object sender, RoutedEventArgs e) => TicketsList_MouseDoubleClick(TicketsList, null!);
    private void ViewWorkOrderDetails_Click(object sender, RoutedEventArgs e) => WorkOrdersList_MouseDoubleClick(WorkOrdersList, null!);
    /// <summary>
    /// Double-click and the details button share one appointment-detail path.
    /// </summary>
    private void AppointmentsList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => ShowSelectedAppointmentDetails();
    private void ViewAppointmentDetails_Click(object sender, RoutedEventArgs e) => ShowSelectedAppointmentDetails();
}
