/*
 * Contract for storing memory records and searching them with a MemoryQuery; both calls are
 * asynchronous and cancellable.
 */
namespace Seed.Core.Abstractions;

public interface IMemoryStore
{
    Task StoreAsync(MemoryRecord memory, CancellationToken cancellationToken = default);

    Task<IReadOnlyCollection<MemoryRecord>> SearchAsync(
        MemoryQuery query,
        CancellationToken cancellationToken = default);
}
