/// <summary>
/// Chat reply with a success flag, text and an optional created file.
/// </summary>
internal sealed record EditorChatResponse(
    bool IsSuccess,
    string Response,
    string? CreatedFile);
