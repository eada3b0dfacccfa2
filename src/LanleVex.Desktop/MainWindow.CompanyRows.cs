/*
 * Declares five nested immutable row records for the window; every column is a string, so amounts,
 * dates and statuses are held as text, and each record implements IIdentifiedRow.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;

using System.IO.Compression;
using System.Net.WebSockets;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace LanleVex.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Record equality compares all seven strings, so two rows with the same Id but a different
    /// Plan are unequal.
    /// </summary>
    private sealed record PlatformCompanyRow(string Id, string Name, string Plan, string Billing, string Due, string Email, string Active) : IIdentifiedRow;
    private sealed record TeamRow(string Id, string Name, string Company, string Email, string JobTitle, string Status, string Activity) : IIdentifiedRow;
    private sealed record InvoiceRow(string Id, string Number, string Reference, string Amount, string Due, string Status) : IIdentifiedRow;
    /// <summary>
    /// Amount, Competence and Due are text, so comparing them orders characters, not numbers or
    /// dates, unless they are parsed first.
    /// </summary>
    private sealed record FinancialRow(string Id, string Type, string Description, string Company, string Competence, string Due, string Amount, string Status) : IIdentifiedRow;
    private sealed record CompanyRow(string Id, string Name, string Branches, string Devices, string Contract, string Sla, string Status) : IIdentifiedRow;
}
