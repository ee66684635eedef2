/*
 * Immutable records for the inputs used to set up a company, and for one logged action by an
 * actor, with time and details.
 */
namespace Seed.Core;

public sealed record BirthContext(
    string AdministratorName,
    string CompanyName,
    string CompanyActivity,
    IReadOnlyCollection<string> Areas,
    IReadOnlyCollection<string> InitialProcesses,
    IReadOnlyCollection<string> Documents,
    IReadOnlyCollection<string> Systems);

public sealed record AuditEntry(
    string Action,
    string ActorId,
    DateTimeOffset OccurredAtUtc,
    string Details);
