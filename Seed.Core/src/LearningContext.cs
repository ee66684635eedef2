/*
 * Immutable record pairing an identity with its known memories and pending topics.
 */
namespace Seed.Core;

public sealed record LearningContext(
    SeedIdentity Identity,
    IReadOnlyCollection<MemoryRecord> KnownMemories,
    IReadOnlyCollection<string> PendingTopics);
