/*
 * Memory search criteria; Kind and State are nullable, and Limit defaults to 25.
 */
namespace Seed.Core;

public sealed record MemoryQuery(
    string SearchText,
    MemoryKind? Kind,
    MemoryState? State,
    int Limit = 25);
