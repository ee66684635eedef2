/*
 * Records a license status with the time it was evaluated and an optional expiry.
 */
namespace Seed.Core;

public sealed record LicenseSnapshot(
    LicenseStatus Status,
    DateTimeOffset EvaluatedAtUtc,
    DateTimeOffset? ExpiresAtUtc);
