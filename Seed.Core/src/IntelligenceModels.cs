/*
 * Request and response records for an intelligence call; the request's metadata and system prompt
 * default to null.
 */
namespace Seed.Core;

public sealed record IntelligenceRequest(
    string Prompt,
    string RequestedBy,
    IReadOnlyDictionary<string, string>? Metadata = null,
    string? SystemPrompt = null);

public sealed record IntelligenceResponse(
    string Content,
    bool FromExternalProvider,
    double Confidence);
