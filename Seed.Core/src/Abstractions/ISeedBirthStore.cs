/*
 * Asynchronous contract for loading and saving a SeedBirthState, each call taking an optional
 * cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Seed.Core.Abstractions;

public interface ISeedBirthStore
{
    Task<SeedBirthState> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(SeedBirthState state, CancellationToken cancellationToken = default);
}
