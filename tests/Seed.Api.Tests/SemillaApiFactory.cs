using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Seed.Api.Tests;

/// <summary>
/// Starts the API as Program.cs joins it, on a temporary copy of the sample runtime and an empty
/// temporary workspace; the bridge stays pointed at the stand-in terminal of appsettings.json.
/// </summary>
internal sealed class SemillaApiFactory : WebApplicationFactory<Program>
{
    private readonly string root = Directory.CreateTempSubdirectory("semilla-tests-").FullName;

    public SemillaApiFactory()
    {
        Directory.CreateDirectory(RuntimeRoot);
        Directory.CreateDirectory(WorkspaceRoot);
        var sampleRuntime = Path.GetFullPath("../../../../../stubs/runtime", AppContext.BaseDirectory);
        foreach (var file in Directory.GetFiles(sampleRuntime))
        {
            File.Copy(file, Path.Combine(RuntimeRoot, Path.GetFileName(file)));
        }
    }

    public string RuntimeRoot => Path.Combine(root, "runtime");

    public string WorkspaceRoot => Path.Combine(root, "workspace");

    /// <summary>
    /// A client signed in as the sample user of stubs/runtime/users.json.
    /// </summary>
    public async Task<HttpClient> SignedInClientAsync()
    {
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("/api/auth/login", new { username = "ana", password = "semilla-demo" });
        response.EnsureSuccessStatusCode();
        return client;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("SemillaApi:RuntimeRoot", RuntimeRoot);
        builder.UseSetting("SemillaApi:WorkspaceRoot", WorkspaceRoot);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (Directory.Exists(root))
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
