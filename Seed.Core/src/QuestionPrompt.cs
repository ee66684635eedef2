/*
 * A question to ask about a topic, paired with the reason for asking it.
 */
namespace Seed.Core;

public sealed record QuestionPrompt(
    string Topic,
    string Question,
    string Reason);
