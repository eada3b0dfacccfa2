/*
 * Nests a private sealed record of six string properties inside MainWindow; as a record, it
 * compares by value.
 */
namespace LanleVex.Desktop;

public partial class MainWindow
{
    private sealed record AuditRow(string When, string Actor, string Action, string Target, string Result, string ShortHash);
}
