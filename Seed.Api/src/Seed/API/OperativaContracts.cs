/*
 * Immutable records: one describes an invocable action's HTTP method, endpoint and required and
 * optional fields, the other reports an execution's outcome and duration.
 */
namespace Seed.Api;

internal sealed record SeedActionContract(
    string ActionId,
    string Description,
    string Method,
    string Endpoint,
    IReadOnlyCollection<string> RequiredFields,
    IReadOnlyCollection<string> OptionalFields,
    string UsageNotes);

internal sealed record SemillaExecutionResult(
    bool IsSuccess,
    string Status,
    string Message,
    string? Response,
    string? RawOutput,
    TimeSpan Duration);
