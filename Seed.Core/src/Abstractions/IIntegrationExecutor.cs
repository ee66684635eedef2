namespace Seed.Core.Abstractions;

/// <summary>
/// Ejecuta comandos sobre una aplicacion objetivo.
/// </summary>
public interface IIntegrationExecutor
{
    /// <summary>
    /// Failures can be reported through the returned result rather than exceptions.
    /// </summary>
    Task<IntegrationExecutionResult> ExecuteAsync(
        IntegrationExecutionRequest request,
        CancellationToken cancellationToken = default);
}
