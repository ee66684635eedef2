/*
 * Seed configuration combining identity, version, security mode, provider name and initial
 * objectives.
 */
namespace Seed.Core;

public sealed record SeedDna(
    SeedIdentity Identity,
    string Version,
    string SecurityMode,
    string IntelligenceProvider,
    IReadOnlyCollection<string> InitialObjectives);
