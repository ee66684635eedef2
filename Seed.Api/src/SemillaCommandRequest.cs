/// <summary>
/// Request body with an optional command name and its optional arguments.
/// </summary>
internal sealed record SemillaCommandRequest(string? Command, string? Arguments);
