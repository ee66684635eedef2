namespace Seed.Core.Abstractions;

/// <summary>
/// Endpoint comun para los proveedores de inteligencia.
/// </summary>
public interface IIntelligenceProvider
{
    /// <summary>
    /// Every intelligence provider answers through this single request/response call.
    /// </summary>
    Task<IntelligenceResponse> GetResponseAsync(
        IntelligenceRequest request,
        CancellationToken cancellationToken = default);
}
