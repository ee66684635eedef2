/*
 * Identifies a seed instance by its id and name, with its birth timestamp.
 */
namespace Seed.Core;

public sealed record SeedIdentity(
    string SeedId,
    string InstanceName,
    DateTimeOffset BornAtUtc);
