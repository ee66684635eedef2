/*
 * Integration tests that sign in over HTTP and drive the file routes against a temporary
 * workspace: listing a folder, reading and writing content, refusing bad paths, binary or
 * oversized files, and running scripts. Tests seed files straight onto disk with WriteFile, then
 * check the JSON the routes return, so each assertion pins a response field or status code the
 * front end can rely on.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Seed.API.Features.Filesystem;

namespace Seed.Api.Tests;

public sealed class FilesystemRoutesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own factory and temporary root,
    /// which Dispose deletes.
    /// </summary>
    private readonly SemillaApiFactory factory = new();

    public void Dispose() => factory.Dispose();

    private string WriteFile(string relativePath, string content)
    {
        var path = Path.Combine(factory.WorkspaceRoot, relativePath);
        // Creates parent folders first, so nested paths such as demo/sub/otro.txt can be seeded in
        // one call.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    private async Task<JsonElement> RunAsync(string path)
    {
        // The body is read as JSON whatever the status, because a failed or timed-out run still
        // answers with a result object.
        var response = await (await factory.SignedInClientAsync()).PostAsJsonAsync("/api/files/run", new { path });
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task TreeListsTheDirectEntriesOfAFolder()
    {
        WriteFile("demo/hola.py", "print('hola')");
        WriteFile("demo/sub/otro.txt", "x");

        var tree = await (await factory.SignedInClientAsync()).GetFromJsonAsync<JsonElement>("/api/files/tree?path=demo");
        var entries = tree.GetProperty("entries").EnumerateArray().ToArray();

        // Only direct children count: sub is one entry and otro.txt inside it is not listed; the
        // checks also rely on the file coming before the folder.
        Assert.Equal(2, entries.Length);
        Assert.Equal("demo/hola.py", entries[0].GetProperty("path").GetString());
        // 13 is the byte length of print('hola').
        Assert.Equal(13, entries[0].GetProperty("sizeBytes").GetInt64());
        Assert.True(entries[1].GetProperty("isDirectory").GetBoolean());
        // Folders carry a null size rather than zero.
        Assert.Equal(JsonValueKind.Null, entries[1].GetProperty("sizeBytes").ValueKind);
    }

    [Fact]
    public async Task ContentIsReadWithoutByteOrderMark()
    {
        // UTF8Encoding(true) writes a byte order mark before the text, so equality below holds
        // only if the route strips it.
        File.WriteAllText(Path.Combine(factory.WorkspaceRoot, "nota.txt"), "ñandú", new System.Text.UTF8Encoding(true));

        var content = await (await factory.SignedInClientAsync()).GetFromJsonAsync<JsonElement>("/api/files/content?path=nota.txt");

        Assert.Equal("ñandú", content.GetProperty("content").GetString());
    }

    [Fact]
    public async Task WriteCreatesMissingFolders()
    {
        var response = await (await factory.SignedInClientAsync()).PutAsJsonAsync("/api/files/content", new { path = "nuevo/dir/a.txt", content = "ñ" });
        var written = await response.Content.ReadFromJsonAsync<JsonElement>();

        // One character, ñ, is two UTF-8 bytes (C3 B1); the size counts bytes, and the exact bytes
        // show no order mark was written.
        Assert.Equal(2, written.GetProperty("sizeBytes").GetInt64());
        Assert.Equal(new byte[] { 0xC3, 0xB1 }, File.ReadAllBytes(Path.Combine(factory.WorkspaceRoot, "nuevo/dir/a.txt")));
    }

    [Fact]
    public async Task PathsOutsideTheRootAreRefusedAndMissingOnesNotFound()
    {
        var client = await factory.SignedInClientAsync();

        // Paths that climb out of the workspace answer 400 on every route, while paths inside it
        // that don't exist answer 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/api/files/tree?path=../runtime")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/api/files/content?path=../runtime/users.json")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync("/api/files/content", new { path = "../fuera.txt", content = "x" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/files/run", new { path = "../../x.sh" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/files/tree?path=nada")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/files/content?path=nada.txt")).StatusCode);
        // Confirms the refused write left nothing beside the workspace folder.
        Assert.False(File.Exists(Path.Combine(factory.WorkspaceRoot, "..", "fuera.txt")));
    }

    [Fact]
    public async Task BinaryFileIsNotOpenedAsText()
    {
        // The zero byte is what makes this content non-text; the route answers 415.
        File.WriteAllBytes(Path.Combine(factory.WorkspaceRoot, "imagen.png"), new byte[] { 0x89, 0x50, 0x00, 0x01 });

        var response = await (await factory.SignedInClientAsync()).GetAsync("/api/files/content?path=imagen.png");

        Assert.Equal(HttpStatusCode.UnsupportedMediaType, response.StatusCode);
    }

    [Fact]
    public async Task OversizedWriteIsRefusedAndWritesNothing()
    {
        // One ASCII character past the limit, so the byte count is also one over.
        var content = new string('x', FileEditingLimits.MaxFileSizeBytes + 1);

        var response = await (await factory.SignedInClientAsync()).PutAsJsonAsync("/api/files/content", new { path = "grande.txt", content });

        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, response.StatusCode);
        Assert.False(File.Exists(Path.Combine(factory.WorkspaceRoot, "grande.txt")));
    }

    [Fact]
    public async Task PythonFileRunsInTheWorkspace()
    {
        WriteFile("scripts/hola.py", "import os\nprint(os.getcwd())\n");

        var result = await RunAsync("scripts/hola.py");

        Assert.True(result.GetProperty("isSuccess").GetBoolean());
        Assert.Equal("python3 scripts/hola.py", result.GetProperty("command").GetString());
        // The script prints its working directory, which must be the workspace root rather than
        // scripts/, even though the command names the relative path.
        Assert.Equal(Path.GetFullPath(factory.WorkspaceRoot), result.GetProperty("stdout").GetString()!.Trim());
        Assert.Equal(0, result.GetProperty("exitCode").GetInt32());
    }

    [Fact]
    public async Task ScriptThatExitsNonZeroIsNotASuccess()
    {
        WriteFile("falla.sh", "echo malo >&2\nexit 3\n");

        var result = await RunAsync("falla.sh");

        Assert.False(result.GetProperty("isSuccess").GetBoolean());
        Assert.Equal(3, result.GetProperty("exitCode").GetInt32());
        // Standard error is captured apart from standard output, and exit code 3 comes back
        // unchanged.
        Assert.Equal("malo\n", result.GetProperty("stderr").GetString());
    }

    [Fact]
    public async Task FileWithNoRunnerAnswersTheAdviceLine()
    {
        WriteFile("notas.txt", "hola");

        var result = await RunAsync("notas.txt");

        Assert.False(result.GetProperty("isSuccess").GetBoolean());
        // A file type with no runner gets an advice line in the command field instead of a
        // command.
        Assert.Equal("# revisa manualmente como correr notas.txt", result.GetProperty("command").GetString());
    }

    [Fact]
    public async Task RunPastTheTimeLimitIsKilled()
    {
        // sleep 60 has to outlast the route's time limit, so this test takes as long as that
        // limit.
        WriteFile("lento.sh", "sleep 60\n");

        var result = await RunAsync("lento.sh");

        Assert.True(result.GetProperty("timedOut").GetBoolean());
        Assert.False(result.GetProperty("isSuccess").GetBoolean());
    }
}
