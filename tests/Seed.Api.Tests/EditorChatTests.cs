using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Seed.Api.Tests;

public sealed class EditorChatTests : IDisposable
{
    private readonly SemillaApiFactory factory = new();

    public void Dispose() => factory.Dispose();

    private async Task<JsonElement> ChatAsync(string message, string? openFilePath = null)
    {
        var response = await (await factory.SignedInClientAsync()).PostAsJsonAsync("/api/editor/chat", new { message, openFilePath });
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    private string WorkspaceFile(string name) => Path.Combine(factory.WorkspaceRoot, name);

    [Fact]
    public async Task CreationRequestWritesAFileNamedFromTheRequest()
    {
        var reply = await ChatAsync("crea una calculadora de propinas");

        Assert.Equal("calculadora_de_propinas.py", reply.GetProperty("createdFile").GetString());
        Assert.StartsWith("Cree `calculadora_de_propinas.py`", reply.GetProperty("response").GetString());
        var code = File.ReadAllText(WorkspaceFile("calculadora_de_propinas.py"));
        Assert.StartsWith("\"\"\"calculadora de propinas\"\"\"", code);
        Assert.DoesNotContain("```", code);
    }

    [Fact]
    public async Task ChangeRequestUpdatesTheOpenFileInPlace()
    {
        File.WriteAllText(WorkspaceFile("propinas.py"), "print(round(1.5))");
        var message = "Archivo abierto: propinas.py\n```python\nprint(round(1.5))\n```\n\nPregunta: corrige el redondeo";

        var reply = await ChatAsync(message, "propinas.py");

        Assert.Equal("propinas.py", reply.GetProperty("createdFile").GetString());
        Assert.StartsWith("Actualice `propinas.py`", reply.GetProperty("response").GetString());
        Assert.Equal("print(round(1.5))\n# Cambio aplicado: corrige el redondeo", File.ReadAllText(WorkspaceFile("propinas.py")));
        Assert.Single(Directory.GetFiles(factory.WorkspaceRoot));
    }

    [Fact]
    public async Task RequestForAnExistingProgramUpdatesThatFile()
    {
        File.WriteAllText(WorkspaceFile("calculadora_vieja.py"), "print(0)");

        var reply = await ChatAsync("genera una calculadora de propinas");

        Assert.Equal("calculadora_vieja.py", reply.GetProperty("createdFile").GetString());
        Assert.Contains("calculadora de propinas", File.ReadAllText(WorkspaceFile("calculadora_vieja.py")));
        Assert.Single(Directory.GetFiles(factory.WorkspaceRoot));
    }

    [Fact]
    public async Task PlainQuestionCreatesNoFile()
    {
        var reply = await ChatAsync("que es una propina?");

        Assert.Equal(JsonValueKind.Null, reply.GetProperty("createdFile").ValueKind);
        Assert.Equal("Sobre \"que es una propina?\" la memoria local no tiene mas datos registrados.", reply.GetProperty("response").GetString());
        Assert.Empty(Directory.GetFiles(factory.WorkspaceRoot));
    }

    [Fact]
    public async Task FailedBridgeCallAnswersItsMessage()
    {
        var client = factory.WithWebHostBuilder(builder => builder.UseSetting("SemillaApi:TerminalBridge:Enabled", "false")).CreateClient();
        await client.PostAsJsonAsync("/api/auth/login", new { username = "ana", password = "semilla-demo" });

        var reply = await (await client.PostAsJsonAsync("/api/editor/chat", new { message = "crea un juego" })).Content.ReadFromJsonAsync<JsonElement>();

        Assert.False(reply.GetProperty("isSuccess").GetBoolean());
        Assert.Equal("El puente de terminal esta deshabilitado.", reply.GetProperty("response").GetString());
    }

    [Fact]
    public async Task EmptyMessageIsRefused()
    {
        var response = await (await factory.SignedInClientAsync()).PostAsJsonAsync("/api/editor/chat", new { message = "" });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }
}
