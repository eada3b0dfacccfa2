/*
 * Builds the dashboard's summary figures and short lists from the window's cached tickets,
 * sessions, reminders, invoices and financial entries, and keeps the audit list current.
 * RefreshDashboard works out counts, SLA compliance and current-month money totals, formats
 * currency in pt-BR, then rebuilds the ticket and reminder panels with rows from
 * CreateDashboardRow. IsWithinMonth decides which date a record is filed under. WriteAuditAsync
 * appends to the audit log and reloads the audit list through RefreshAuditAsync only while that
 * page is shown.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using MediaColor = System.Windows.Media.Color;
using MediaSize = System.Windows.Size;
using MessageBox = System.Windows.MessageBox;
using LanleVex.Desktop.Models;
using LanleVex.Desktop.Services;
namespace LanleVex.Desktop;
public partial class MainWindow : Window {
    private void RefreshDashboard() {
        OpenTicketsCountText.Text = _apiTickets.Count(item => item.Status is "open" or "in_progress" or "waiting")
            .ToString(CultureInfo.InvariantCulture);
        ActiveSessionsCountText.Text = _sessions.Count(item => item.Status == "Ativa")
            .ToString(CultureInfo.InvariantCulture);
        // Reminders that are not done and are due today or earlier are counted, so overdue ones
        // add to today's figure.
        TodayRemindersCountText.Text = _apiReminders.Count(item => !item.Done && ParseDate(item.DueAt).Date <= DateTime.Today)
            .ToString(CultureInfo.InvariantCulture);
        var activeDueTickets = _apiTickets
            .Where(item => item.Status is "open" or "in_progress" or "waiting" && ParseDate(item.SlaDueAt) != DateTime.MaxValue)
            .ToList();
        var onTimeTickets = activeDueTickets.Count(item => ParseDate(item.SlaDueAt) >= DateTime.Now);
        // Math.Round rounds half to even by default, so 5 of 8 on time (62.5) shows as 62%; with
        // no dated active tickets a dash is shown instead of dividing by zero.
        SlaOnTimeText.Text = activeDueTickets.Count == 0 ? "—" : $"{Math.Round((double)onTimeTickets / activeDueTickets.Count * 100):0}%";
        SlaStatusDetailText.Text = activeDueTickets.Count == 0 ? "Sem prazo ativo" : $"{onTimeTickets} de {activeDueTickets.Count} no prazo";
        // The month is the half-open range [first day, first day of next month), so records dated
        // exactly at next month's midnight are excluded.
        var monthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var monthEnd = monthStart.AddMonths(1);
        // Paid invoices are filed by PaidAt, or DueAt when that is blank; paid income entries fall
        // back to CompetenceAt instead.
        var revenue = _apiInvoices.Where(item => item.Status == "paid" && IsWithinMonth(item.PaidAt, item.DueAt, monthStart, monthEnd)).Sum(item => item.Amount)
            + _apiFinancialEntries.Where(item => item.Type == "income" && item.Status == "paid" && IsWithinMonth(item.PaidAt, item.CompetenceAt, monthStart, monthEnd)).Sum(item => item.Amount);
        var expense = _apiFinancialEntries.Where(item => item.Type == "expense" && item.Status == "paid" && IsWithinMonth(item.PaidAt, item.CompetenceAt, monthStart, monthEnd)).Sum(item => item.Amount);
        // Receivables use only the due date for both arguments, so the fallback never applies
        // here.
        var receivable = _apiInvoices.Where(item => item.Status is "pending" or "overdue" && IsWithinMonth(item.DueAt, item.DueAt, monthStart, monthEnd)).Sum(item => item.Amount)
            + _apiFinancialEntries.Where(item => item.Type == "income" && item.Status is "pending" or "overdue" && IsWithinMonth(item.DueAt, item.DueAt, monthStart, monthEnd)).Sum(item => item.Amount);
        DashboardRevenueText.Text = revenue.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"));
        DashboardExpenseText.Text = expense.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"));
        // Profit is revenue minus paid expenses and may be negative.
        DashboardProfitText.Text = (revenue - expense).ToString("C2", CultureInfo.GetCultureInfo("pt-BR"));
        DashboardReceivableText.Text = receivable.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"));
        PriorityTicketRows.Children.Clear();
        // These panels read the display lists _tickets and _reminders, not the API lists above,
        // and show a single placeholder row when empty.
        if (_tickets.Count == 0) PriorityTicketRows.Children.Add(CreateDashboardRow("SEM DADOS", "Nenhum chamado registrado", "A fila sincronizada está vazia."));
        // Only the first three items are shown, in the list's existing order.
        foreach (var ticket in _tickets.Take(3)) {
            PriorityTicketRows.Children.Add(CreateDashboardRow(ticket.Number, ticket.Subject, $"{ticket.Priority} · {ticket.Sla}"));
        }
        DashboardReminderRows.Children.Clear();
        if (_reminders.Count == 0) DashboardReminderRows.Children.Add(CreateDashboardRow("SEM DADOS", "Nenhum lembrete registrado", "A agenda sincronizada está vazia."));
        foreach (var reminder in _reminders.Take(3)) {
            DashboardReminderRows.Children.Add(CreateDashboardRow(reminder.When, reminder.Title, reminder.Related));
        }
    }
    /// <summary>
    /// The primary date is used unless it is null, empty or whitespace.
    /// </summary>
    private static bool IsWithinMonth(string primaryDate, string fallbackDate, DateTime start, DateTime end) {
        var value = ParseDate(string.IsNullOrWhiteSpace(primaryDate) ? fallbackDate : primaryDate);
        return value >= start && value < end;
    }
    private Border CreateDashboardRow(string eyebrow, string title, string detail) {
        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = eyebrow, Foreground = (Brush)FindResource("Blue500"), FontSize = 11, FontWeight = FontWeights.SemiBold });
        content.Children.Add(new TextBlock { Text = title, Margin = new Thickness(0, 3, 0, 2), FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        content.Children.Add(new TextBlock { Text = detail, Foreground = (Brush)FindResource("Slate500"), FontSize = 12 });
        return new Border { BorderBrush = (Brush)FindResource("Slate200"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 11, 0, 11), Child = content };
    }
    private async Task WriteAuditAsync(string actor, string action, string target, string result) {
        await _auditLog.AppendAsync(actor, action, target, result);
        // The list is reloaded only while the audit page is visible, so hidden pages skip the
        // extra log read.
        if (AuditPage.Visibility == Visibility.Visible) await RefreshAuditAsync();
    }
    private async Task RefreshAuditAsync() {
        // The log is asked for 100 entries through ReadRecentAsync.
        var entries = await _auditLog.ReadRecentAsync(100);
        // Timestamps are converted to local time, and hashes are cut to their first ten
        // characters, with shorter hashes shown whole.
        AuditList.ItemsSource = entries.Select(entry => new AuditRow(
            entry.Timestamp.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"),
            entry.Actor, entry.Action, entry.Target, entry.Result,
            entry.Hash.Length >= 10 ? entry.Hash[..10] : entry.Hash)).ToArray();
    }
}
