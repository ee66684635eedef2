using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace Seed.Api.Tests;

public sealed class EcosystemRoutesTests : IDisposable
{
    private readonly SemillaApiFactory factory = new();

    public void Dispose() => factory.Dispose();

    [Fact]
    public async Task ManifestGuideAndActionsDescribeTheApi()
    {
        var client = factory.CreateClient();

        var manifest = await client.GetFromJsonAsync<JsonElement>("/api/manifest");
        var guide = await client.GetAsync("/api/guide");
        var actions = await client.GetFromJsonAsync<JsonElement>("/api/actions");

        Assert.Equal("semilla-api", manifest.GetProperty("applicationId").GetString());
        Assert.Equal(3, manifest.GetProperty("actions").GetArrayLength());
        Assert.Equal("text/markdown", guide.Content.Headers.ContentType?.MediaType);
        Assert.StartsWith("# Semilla API Guide", await guide.Content.ReadAsStringAsync());
        Assert.Contains(actions.EnumerateArray(), action => action.GetProperty("endpoint").GetString() == "/api/chat/requests/{requestId}");
    }

    [Fact]
    public async Task StatusReadsTheRuntimeFolder()
    {
        var status = await factory.CreateClient().GetFromJsonAsync<JsonElement>("/api/status");

        Assert.Equal("Semilla de ejemplo", status.GetProperty("seedName").GetString());
        Assert.Equal("Empresa de Ejemplo", status.GetProperty("companyName").GetString());
        Assert.True(status.GetProperty("hasSeedDna").GetBoolean());
        Assert.False(status.GetProperty("hasSqlite").GetBoolean());
    }

    [Fact]
    public async Task StatusAnswersWhenSeedDnaHasNoIdentity()
    {
        File.WriteAllText(Path.Combine(factory.RuntimeRoot, "seed-dna.json"), """{ "Version": "1.0.0" }""");

        var status = await factory.CreateClient().GetFromJsonAsync<JsonElement>("/api/status");

        Assert.Equal(JsonValueKind.Null, status.GetProperty("seedName").ValueKind);
        Assert.True(status.GetProperty("hasSeedDna").GetBoolean());
    }

    [Fact]
    public async Task ChatAnswersThroughTheTerminal()
    {
        var response = await factory.CreateClient().PostAsJsonAsync("/api/chat", new { message = "que vendemos?" });
        var result = await response.Content.ReadFromJsonAsync<JsonElement>();

        Assert.True(result.GetProperty("isSuccess").GetBoolean());
        Assert.Equal("Sobre \"que vendemos?\" la memoria local no tiene mas datos registrados.", result.GetProperty("response").GetString());
    }

    [Theory]
    [InlineData("/api/chat")]
    [InlineData("/api/chat/requests")]
    [InlineData("/api/chat/requests/external")]
    public async Task EmptyMessageIsRefused(string route)
    {
        var response = await factory.CreateClient().PostAsJsonAsync(route, new { message = "  " });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    [Theory]
    [InlineData("/api/chat/requests", "Respuesta basada en memoria local:")]
    [InlineData("/api/chat/requests/external", "Respuesta generada por IA local:")]
    public async Task AsyncRequestReachesCompletedWithTheAnswer(string route, string marker)
    {
        var client = factory.CreateClient();

        var accepted = await client.PostAsJsonAsync(route, new { message = "hola" });
        var receipt = await accepted.Content.ReadFromJsonAsync<JsonElement>();
        var result = await WaitForResultAsync(client, receipt);

        Assert.Equal(HttpStatusCode.Accepted, accepted.StatusCode);
        Assert.Equal("received", receipt.GetProperty("status").GetString());
        Assert.Equal("completed", result.GetProperty("status").GetString());
        Assert.Equal("Sobre \"hola\" la memoria local no tiene mas datos registrados.", result.GetProperty("response").GetString());
        Assert.Contains(marker, result.GetProperty("rawOutput").GetString());
    }

    [Fact]
    public async Task AsyncRequestFailsWhenTheBridgeThrowsAndTheQueueGoesOn()
    {
        var client = factory.WithWebHostBuilder(builder => builder.ConfigureTestServices(services =>
            services.AddSingleton<ISemillaTerminalBridge, ThrowingBridge>())).CreateClient();

        var first = await client.PostAsJsonAsync("/api/chat/requests", new { message = "hola" });
        var second = await client.PostAsJsonAsync("/api/chat/requests", new { message = "hola" });

        Assert.Equal("failed", (await WaitForResultAsync(client, await first.Content.ReadFromJsonAsync<JsonElement>())).GetProperty("status").GetString());
        Assert.Equal("failed", (await WaitForResultAsync(client, await second.Content.ReadFromJsonAsync<JsonElement>())).GetProperty("status").GetString());
    }

    [Fact]
    public async Task CancelledCallStopsTheTerminalProgram()
    {
        var marker = Path.Combine(factory.WorkspaceRoot, "still-running");
        var bridge = factory.WithWebHostBuilder(builder => builder.UseSetting("SemillaApi:TerminalBridge:Arguments", $"-c \"sleep 2; touch {marker}\""))
            .Services.GetRequiredService<ISemillaTerminalBridge>();

        var chat = await bridge.ExecuteChatAsync("hola", new CancellationToken(canceled: true));
        var command = await bridge.ExecuteInteractiveAsync("status", new CancellationToken(canceled: true));
        await Task.Delay(3000);

        Assert.False(chat.IsSuccess);
        Assert.False(command.IsSuccess);
        Assert.False(File.Exists(marker));
    }

    [Fact]
    public async Task UnknownRequestIdIsNotFound()
    {
        var response = await factory.CreateClient().GetAsync("/api/chat/requests/0123456789abcdef0123456789abcdef");

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public async Task AllowedCommandRunsWithItsArguments()
    {
        var response = await factory.CreateClient().PostAsJsonAsync("/api/commands/run", new { command = " Status ", arguments = "--full" });
        var result = await response.Content.ReadFromJsonAsync<JsonElement>();

        Assert.True(result.GetProperty("isSuccess").GetBoolean());
        Assert.Contains("Comando status ejecutado con argumentos: --full.", result.GetProperty("response").GetString());
    }

    [Fact]
    public async Task CommandOutsideTheAllowListIsRefused()
    {
        var response = await factory.CreateClient().PostAsJsonAsync("/api/commands/run", new { command = "rm", arguments = "-rf /" });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    private static async Task<JsonElement> WaitForResultAsync(HttpClient client, JsonElement receipt)
    {
        var result = receipt;
        for (var attempt = 0; attempt < 100 && result.GetProperty("status").GetString() is "received" or "running"; attempt++)
        {
            await Task.Delay(100);
            result = await client.GetFromJsonAsync<JsonElement>($"/api/chat/requests/{receipt.GetProperty("requestId").GetString()}");
        }

        return result;
    }

    private sealed class ThrowingBridge : ISemillaTerminalBridge
    {
        public Task<SemillaExecutionResult> ExecuteChatAsync(string question, CancellationToken cancellationToken) => throw new IOException("El programa no responde.");

        public Task<SemillaExecutionResult> ExecuteExternalChatAsync(string question, CancellationToken cancellationToken) => throw new IOException("El programa no responde.");

        public Task<SemillaExecutionResult> ExecuteInteractiveAsync(string commandLine, CancellationToken cancellationToken) => throw new IOException("El programa no responde.");
    }
}
