/// <summary>
/// Immutable records carry the dashboard's view of a seed runtime: overall status flags and base
/// URL, plus the optional identity and birth-context details read from it.
/// SemillaAsyncAvatarSignals turns an async chat request's status and reply text into the
/// expression and motion names shown for the avatar. The interfaces separate runtime inspection,
/// terminal command execution and queued chat, so callers depend only on these contracts.
/// </summary>
internal sealed record SemillaStatusSnapshot(
    string RuntimeRoot,
    string SeedName,
    string SeedId,
    string CompanyName,
    string AdministratorName,
    bool HasRuntime,
    bool HasSeedDna,
    bool HasBirthContext,
    bool HasSqlite,
    bool HasEnvironment,
    string ApiBaseUrl);

internal sealed record SeedDnaSnapshot(
    SeedIdentitySnapshot? Identity);

internal sealed record SeedIdentitySnapshot(
    string? SeedId,
    string? InstanceName);

internal sealed record BirthContextSnapshot(
    string? AdministratorName,
    string? CompanyName);

internal static class SemillaAsyncAvatarSignals
{
    /// <summary>
    /// Status wins over content: any received or running request is thinking, failed is concerned,
    /// and only other statuses fall through to the reply-text keyword checks, ending in neutral.
    /// </summary>
    public static string DetermineAvatarExpression(string status, string? content)
    {
        // Trimming and lowering both inputs makes matching case- and padding-insensitive, so "
        // Running " and "RUNNING" both give thinking.
        var normalizedStatus = status.Trim().ToLowerInvariant();
        var normalizedContent = (content ?? string.Empty).Trim().ToLowerInvariant();

        if (normalizedStatus is "received" or "running")
        {
            return "thinking";
        }

        if (normalizedStatus == "failed")
        {
            return "concerned";
        }

        // Checks are plain substring matches in a fixed order, so concerned beats happy: "Hola,
        // hubo un error" yields concerned, and "fall" also matches words such as "falló".
        if (normalizedContent.Contains("error", StringComparison.Ordinal) ||
            normalizedContent.Contains("fall", StringComparison.Ordinal) ||
            normalizedContent.Contains("no fue posible", StringComparison.Ordinal))
        {
            return "concerned";
        }

        if (normalizedContent.Contains("hola", StringComparison.Ordinal) ||
            normalizedContent.Contains("claro", StringComparison.Ordinal) ||
            normalizedContent.Contains("perfecto", StringComparison.Ordinal) ||
            normalizedContent.Contains("con gusto", StringComparison.Ordinal))
        {
            return "happy";
        }

        if (normalizedContent.Contains("indica", StringComparison.Ordinal) ||
            normalizedContent.Contains("pregunta", StringComparison.Ordinal) ||
            normalizedContent.Contains("describe", StringComparison.Ordinal))
        {
            return "curious";
        }

        return "neutral";
    }

    /// <summary>
    /// Each status gets its own motion, but reply text is only checked for clarification keywords;
    /// error wording that makes the expression concerned still gets deliver_response here.
    /// </summary>
    public static string DetermineAvatarMotion(string status, string? content)
    {
        var normalizedStatus = status.Trim().ToLowerInvariant();
        var normalizedContent = (content ?? string.Empty).Trim().ToLowerInvariant();

        if (normalizedStatus == "received")
        {
            return "receive_ack";
        }

        if (normalizedStatus == "running")
        {
            return "processing_loop";
        }

        if (normalizedStatus == "failed")
        {
            return "delivery_error";
        }

        if (normalizedContent.Contains("indica", StringComparison.Ordinal) ||
            normalizedContent.Contains("pregunta", StringComparison.Ordinal) ||
            normalizedContent.Contains("describe", StringComparison.Ordinal))
        {
            return "request_clarification";
        }

        return "deliver_response";
    }
}

internal interface ISemillaRuntimeInspector
{
    Task<SemillaStatusSnapshot> ReadStatusAsync(CancellationToken cancellationToken);
}

internal interface ISemillaTerminalBridge
{
    Task<SemillaExecutionResult> ExecuteChatAsync(string question, CancellationToken cancellationToken);
    Task<SemillaExecutionResult> ExecuteExternalChatAsync(string question, CancellationToken cancellationToken);
    Task<SemillaExecutionResult> ExecuteInteractiveAsync(string commandLine, CancellationToken cancellationToken);
}

/// <summary>
/// Enqueueing returns an acceptance rather than the reply; the outcome is later looked up by
/// request id through GetResult, whose result is nullable.
/// </summary>
internal interface ISemillaAsyncChatQueue
{
    Task<SemillaAsyncChatAccepted> EnqueueAsync(string message, CancellationToken cancellationToken);
    Task<SemillaAsyncChatAccepted> EnqueueExternalAsync(string message, CancellationToken cancellationToken);
    SemillaAsyncChatResult? GetResult(string requestId);
}
