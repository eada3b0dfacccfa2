/*
 * Declares the immutable row types for the window's service desk lists (tickets, work orders,
 * reminders and appointments). Each record implements one shared interface, so code can read any
 * row's Id without knowing its kind.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using LanleVex.Shared;

namespace LanleVex.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Id is the only member, so generic row code can rely on nothing else.
    /// </summary>
    private interface IIdentifiedRow { string Id { get; } }
    /// <summary>
    /// Being records, two rows compare equal when every field matches, not by reference.
    /// </summary>
    private sealed record TicketRow(string Id, string Number, string Subject, string Priority, string Technician, string Status, string StatusCode, string Sla) : IIdentifiedRow;
    private sealed record WorkOrderRow(string Id, string Number, string Service, string Schedule, string Technician, string Type, string Status, string StatusCode) : IIdentifiedRow;
    /// <summary>
    /// Unlike the other rows, completion is a bool Done instead of Status and StatusCode strings.
    /// </summary>
    private sealed record ReminderRow(string Id, string When, string Title, string Related, string Priority, bool Done) : IIdentifiedRow;
    private sealed record AppointmentRow(string Id, string When, string Client, string Title, string Type, string Status, string StatusCode) : IIdentifiedRow;
}
