/*
 * Immutable records describe integration capabilities and events, and carry the request for
 * running an action and its result. Record equality compares the collection and dictionary members
 * by reference, not by their contents.
 */
using System;
using System.Collections.Generic;

namespace Seed.Core
{
    public sealed record IntegrationCapability(
        string CapabilityId,
        string Name,
        string Description,
        IReadOnlyCollection<string> ActionIds,
        IReadOnlyCollection<string> Permissions,
        IReadOnlyCollection<string> Tags
    );

    public sealed record IntegrationEventDefinition(
        string EventId,
        string Name,
        string Description,
        IReadOnlyCollection<string> Permissions,
        IReadOnlyCollection<string> Tags
    );

    /// <summary>
    /// CorrelationId is optional and defaults to null when a caller omits it.
    /// </summary>
    public sealed record IntegrationExecutionRequest(
        string ApplicationId,
        string ActionId,
        string RequestedBy,
        IReadOnlyDictionary<string, string> Parameters,
        IReadOnlyCollection<string> GrantedPermissions,
        string? CorrelationId = null
    );

    /// <summary>
    /// CorrelationId also defaults to null.
    /// </summary>
    public sealed record IntegrationExecutionResult(
        bool IsSuccess,
        string Status,
        string Message,
        string Payload,
        TimeSpan Duration,
        string? CorrelationId = null
    );
}
