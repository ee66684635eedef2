/*
 * Contract for asynchronously recording an audit entry, with optional cancellation.
 */
namespace Seed.Core.Abstractions;

public interface IAuditTrail
{
    Task WriteAsync(AuditEntry entry, CancellationToken cancellationToken = default);
}
