/*
 * Contract that asynchronously returns a snapshot of the current license, with optional
 * cancellation.
 */
namespace Seed.Core.Abstractions;

public interface ILicenseService
{
    Task<LicenseSnapshot> GetCurrentAsync(CancellationToken cancellationToken = default);
}
