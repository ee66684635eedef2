using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Seed.Api.Tests;

public sealed class AuthTests : IDisposable
{
    private readonly SemillaApiFactory factory = new();

    public void Dispose() => factory.Dispose();

    private Task<HttpResponseMessage> LoginAsync(HttpClient client, string username, string password)
    {
        return client.PostAsJsonAsync("/api/auth/login", new { username, password });
    }

    [Fact]
    public async Task SignInOpensTheSharedDisk()
    {
        var client = factory.CreateClient();

        var login = await LoginAsync(client, " ANA ", "semilla-demo");
        var user = await login.Content.ReadFromJsonAsync<JsonElement>();
        var tree = await client.GetAsync("/api/files/tree");

        Assert.Equal("usr-001", user.GetProperty("userId").GetString());
        Assert.Equal("Ana Ejemplo", user.GetProperty("displayName").GetString());
        Assert.Equal(HttpStatusCode.OK, tree.StatusCode);
    }

    [Fact]
    public async Task WrongPasswordIsUnauthorized()
    {
        var client = factory.CreateClient();

        var login = await LoginAsync(client, "ana", "otra-clave");

        Assert.Equal(HttpStatusCode.Unauthorized, login.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/files/tree")).StatusCode);
    }

    [Fact]
    public async Task InactiveUserIsUnauthorized()
    {
        var usersPath = Path.Combine(factory.RuntimeRoot, "users.json");
        File.WriteAllText(usersPath, File.ReadAllText(usersPath).Replace("\"isActive\": true", "\"isActive\": false"));

        var login = await LoginAsync(factory.CreateClient(), "ana", "semilla-demo");

        Assert.Equal(HttpStatusCode.Unauthorized, login.StatusCode);
    }

    [Fact]
    public async Task EmptyCredentialsAreRefused()
    {
        var login = await LoginAsync(factory.CreateClient(), "ana", "");

        Assert.Equal(HttpStatusCode.BadRequest, login.StatusCode);
    }

    [Theory]
    [InlineData("GET", "/api/files/tree")]
    [InlineData("POST", "/api/files/run")]
    [InlineData("POST", "/api/editor/chat")]
    public async Task ProtectedRoutesWithoutTheCookieAreUnauthorized(string method, string route)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), route) { Content = JsonContent.Create(new { path = "a.py", message = "hola" }) };

        var response = await factory.CreateClient().SendAsync(request);

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }
}
