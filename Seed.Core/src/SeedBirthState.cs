/*
 * Pairs a seed's DNA with its birth context in one immutable record.
 */
namespace Seed.Core;

public sealed record SeedBirthState(
    SeedDna SeedDna,
    BirthContext BirthContext);
