/// <summary>
/// Request body carrying a single chat message for Semilla.
/// </summary>
internal sealed record SemillaChatRequest(string Message);
