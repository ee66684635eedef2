/*
 * Immutable records for an asynchronous chat job: an acceptance reply, a final result, a queued
 * work item and per-request state, which share a RequestId field and, where present, UTC
 * timestamps.
 */
using System;

internal sealed record SemillaAsyncChatAccepted(
    bool IsSuccess,
    string Status,
    string Message,
    string RequestId,
    string AvatarExpression,
    string AvatarMotion,
    DateTimeOffset AcceptedAtUtc);

/// <summary>
/// DurationMs is a nullable count of milliseconds, unlike the TimeSpan Duration in
/// SemillaAsyncChatState.
/// </summary>
internal sealed record SemillaAsyncChatResult(
    bool IsSuccess,
    string Status,
    string Message,
    string RequestId,
    string Response,
    string RawOutput,
    string AvatarExpression,
    string AvatarMotion,
    DateTimeOffset AcceptedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    double? DurationMs);

/// <summary>
/// Carries only the request id, the message and the fallback flag.
/// </summary>
internal sealed record SemillaAsyncChatWorkItem(
    string RequestId,
    string Message,
    bool UseExternalFallback);

internal sealed record SemillaAsyncChatState(
    string RequestId,
    string Message,
    DateTimeOffset AcceptedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    string Status,
    bool IsSuccess,
    string Response,
    string RawOutput,
    TimeSpan? Duration,
    string AvatarExpression,
    string AvatarMotion);
