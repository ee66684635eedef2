/*
 * Immutable records for a connectable application, with its state and tags, and for one action it
 * offers.
 */
namespace Seed.Core;

public sealed record IntegrationApplication(
    string ApplicationId,
    string ApplicationName,
    string Version,
    string Manufacturer,
    string BaseUrl,
    IntegrationConnectionState State,
    IReadOnlyCollection<string> Tags);

/// <summary>
/// Record equality compares Permissions and Metadata with their own Equals, which for common
/// collection types checks references, not contents.
/// </summary>
public sealed record IntegrationAction(
    string ActionId,
    string Name,
    string Description,
    string Method,
    string Endpoint,
    IReadOnlyCollection<string> Permissions,
    IReadOnlyDictionary<string, string> Metadata);
