/*
 * Declares immutable records: an audit entry that carries its own hash next to the previous
 * entry's hash, and plan definitions with a shared default catalog.
 */
namespace LanleVex.Desktop.Models;

public sealed record AuditEntry(
    DateTimeOffset Timestamp,
    string Actor,
    string Action,
    string Target,
    string Result,
    string PreviousHash,
    string Hash);

public sealed record PlanDefinition(string Code, string Name, int TechnicianLimit, int ConcurrentSessionLimit, decimal MonthlyPrice, bool Active = true);
public sealed record PlanCatalog(IReadOnlyList<PlanDefinition> Plans)
{
    /// <summary>
    /// Built once and shared; all three plans omit Active, so each one is active.
    /// </summary>
    public static PlanCatalog Default { get; } = new(
    [
        new("initial", "Inicial", 1, 1, 29.90m),
        new("team", "Equipe", 3, 6, 79.90m),
        new("professional", "Profissional", 6, 20, 149.90m)
    ]);
}
