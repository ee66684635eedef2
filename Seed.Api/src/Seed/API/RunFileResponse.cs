/*
 * Immutable result of running a file; output and exit code default to null, TimedOut to false.
 */
namespace Seed.Api;

internal sealed record RunFileResponse(
    bool IsSuccess,
    string Command,
    string Message,
    string? Stdout = null,
    string? Stderr = null,
    int? ExitCode = null,
    bool TimedOut = false);
