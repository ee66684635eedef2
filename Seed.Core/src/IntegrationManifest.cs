/*
 * Immutable record describing an integrated application: its identity, version, base URL,
 * connection state, and declared capabilities, actions, events and required permissions.
 */
namespace Seed.Core;

public sealed record IntegrationManifest(
    string ApplicationId,
    string ApplicationName,
    string Version,
    string Description,
    string BaseUrl,
    IntegrationConnectionState State,
    IReadOnlyCollection<IntegrationCapability> Capabilities,
    IReadOnlyCollection<IntegrationAction> Actions,
    IReadOnlyCollection<IntegrationEventDefinition> Events,
    IReadOnlyCollection<string> RequiredPermissions);
