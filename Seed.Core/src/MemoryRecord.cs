/*
 * Immutable memory entry holding kind, state, confidence, source, author and classification, plus
 * the Guid ids of related memories.
 */
namespace Seed.Core;

public sealed record MemoryRecord(
    Guid Id,
    MemoryKind Kind,
    string Content,
    string Source,
    string Author,
    DateTimeOffset CapturedAtUtc,
    MemoryState State,
    double Confidence,
    string Classification,
    IReadOnlyCollection<Guid> RelatedMemoryIds);
