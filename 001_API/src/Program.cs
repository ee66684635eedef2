var builder = WebApplication.CreateBuilder(args);

var options = builder.Configuration.GetSection("SemillaApi").Get<SemillaApiOptions>() ?? new SemillaApiOptions();
// Relative folders in the settings are taken from the content root, the 001_API folder.
options.RuntimeRoot = Path.GetFullPath(options.RuntimeRoot, builder.Environment.ContentRootPath);
options.WorkspaceRoot = Path.GetFullPath(options.WorkspaceRoot, builder.Environment.ContentRootPath);
options.TerminalBridge.WorkingDirectory = Path.GetFullPath(options.TerminalBridge.WorkingDirectory, builder.Environment.ContentRootPath);
Directory.CreateDirectory(options.WorkspaceRoot);

builder.WebHost.UseUrls(options.BaseUrl);
builder.Services.AddSingleton(options);
builder.Services.AddSingleton<SemillaApiManifestBuilder>();
builder.Services.AddSingleton<ISemillaRuntimeInspector, SemillaRuntimeInspector>();
builder.Services.AddSingleton<ISemillaTerminalBridge, SemillaTerminalBridge>();
// One queue serves the routes and runs as the hosted worker, so both see the same requests.
builder.Services.AddSingleton<SemillaAsyncChatQueue>();
builder.Services.AddSingleton<ISemillaAsyncChatQueue>(services => services.GetRequiredService<SemillaAsyncChatQueue>());
builder.Services.AddHostedService(services => services.GetRequiredService<SemillaAsyncChatQueue>());

var app = builder.Build();

app.MapGet("/api/manifest", (SemillaApiManifestBuilder manifest) => manifest.BuildManifest());
app.MapGet("/api/guide", (SemillaApiManifestBuilder manifest) => Results.Text(manifest.BuildGuide(), "text/markdown"));
app.MapGet("/api/actions", (SemillaApiManifestBuilder manifest) => manifest.BuildActionContracts());
app.MapGet("/api/status", (ISemillaRuntimeInspector inspector, CancellationToken cancellationToken) => inspector.ReadStatusAsync(cancellationToken));

app.MapPost("/api/chat", async (SemillaChatRequest request, ISemillaTerminalBridge bridge, CancellationToken cancellationToken) =>
    string.IsNullOrWhiteSpace(request.Message)
        ? EmptyMessage()
        : Results.Ok(await bridge.ExecuteChatAsync(request.Message, cancellationToken)));

app.MapPost("/api/chat/requests", async (SemillaChatRequest request, ISemillaAsyncChatQueue queue, CancellationToken cancellationToken) =>
    string.IsNullOrWhiteSpace(request.Message)
        ? EmptyMessage()
        : Accepted(await queue.EnqueueAsync(request.Message, cancellationToken)));

app.MapPost("/api/chat/requests/external", async (SemillaChatRequest request, ISemillaAsyncChatQueue queue, CancellationToken cancellationToken) =>
    string.IsNullOrWhiteSpace(request.Message)
        ? EmptyMessage()
        : Accepted(await queue.EnqueueExternalAsync(request.Message, cancellationToken)));

app.MapGet("/api/chat/requests/{requestId}", (string requestId, ISemillaAsyncChatQueue queue) =>
    queue.GetResult(requestId) is { } result ? Results.Ok(result) : Results.NotFound());

app.MapPost("/api/commands/run", async (SemillaCommandRequest request, SemillaApiManifestBuilder manifest, ISemillaTerminalBridge bridge, CancellationToken cancellationToken) =>
    manifest.IsAllowedCommand(request.Command)
        ? Results.Ok(await bridge.ExecuteInteractiveAsync($"{request.Command!.Trim()} {request.Arguments}".Trim(), cancellationToken))
        : Results.BadRequest("Comando no permitido."));

app.MapFilesystemEndpoints();

app.Run();

static IResult EmptyMessage() => Results.BadRequest("El mensaje no puede estar vacio.");

static IResult Accepted(SemillaAsyncChatAccepted accepted) => Results.Accepted($"/api/chat/requests/{accepted.RequestId}", accepted);
