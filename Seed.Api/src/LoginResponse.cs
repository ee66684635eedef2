/// <summary>
/// The signed-in user, as the claims of the sign-in cookie carry it.
/// </summary>
internal sealed record LoginResponse(string UserId, string Username, string DisplayName, string Role);
