/// <summary>
/// Credentials body with the username and password for a login.
/// </summary>
internal sealed record LoginRequest(string Username, string Password);
