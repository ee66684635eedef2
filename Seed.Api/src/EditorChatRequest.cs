/// <summary>
/// Request body carrying a chat message and an optional open file path.
/// </summary>
internal sealed record EditorChatRequest(
    string Message,
    string? OpenFilePath);
