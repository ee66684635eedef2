namespace Seed.Core.Abstractions;

/// <summary>
/// Catalogo de aplicaciones integrables y sus manifiestos.
/// </summary>
public interface IIntegrationCatalog
{
    /// <summary>
    /// Lists integrable applications; manifests are fetched separately per application.
    /// </summary>
    Task<IReadOnlyCollection<IntegrationApplication>> ListApplicationsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the application id, presumably one listed by ListApplicationsAsync.
    /// </summary>
    Task<IntegrationManifest> GetManifestAsync(
        string applicationId,
        CancellationToken cancellationToken = default);
}
