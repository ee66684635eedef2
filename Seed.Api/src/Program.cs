using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;

var builder = WebApplication.CreateBuilder(args);

var options = builder.Configuration.GetSection("SemillaApi").Get<SemillaApiOptions>() ?? new SemillaApiOptions();
// Relative folders in the settings are taken from the content root, the Seed.Api folder.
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
builder.Services.AddAuthorization();
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(cookie =>
    {
        // An API answers 401 where a signed-in user is missing, not a redirect to a login page.
        cookie.Events.OnRedirectToLogin = context =>
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return Task.CompletedTask;
        };
    });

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

app.MapPost("/api/auth/login", async (LoginRequest request, SemillaApiOptions options, HttpContext context) =>
{
    if (string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrEmpty(request.Password))
    {
        return Results.BadRequest("Usuario y contrasena son obligatorios.");
    }

    // users.json is the store that the Semilla shares with the ecosystem's apps.
    var store = await SharedUserStore.LoadAsync(Path.Combine(options.RuntimeRoot, "users.json"), context.RequestAborted);
    var username = SharedUserStore.NormalizeUsername(request.Username);
    var user = store.Users.FirstOrDefault(candidate => candidate.IsActive && SharedUserStore.NormalizeUsername(candidate.Username) == username);
    if (user is null || !SharedUserStore.VerifyPassword(request.Password, user.PasswordSalt, user.PasswordHash))
    {
        return Results.Unauthorized();
    }

    var identity = new ClaimsIdentity(
        new[]
        {
            new Claim(ClaimTypes.NameIdentifier, user.UserId),
            new Claim(ClaimTypes.Name, user.Username),
            new Claim("DisplayName", user.DisplayName),
            new Claim(ClaimTypes.Role, user.Role)
        },
        CookieAuthenticationDefaults.AuthenticationScheme);
    await context.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity));
    return Results.Ok(new LoginResponse(user.UserId, user.Username, user.DisplayName, user.Role));
});

app.MapFilesystemEndpoints().RequireAuthorization();
app.MapEditorChatEndpoints().RequireAuthorization();

app.Run();

static IResult EmptyMessage() => Results.BadRequest("El mensaje no puede estar vacio.");

static IResult Accepted(SemillaAsyncChatAccepted accepted) => Results.Accepted($"/api/chat/requests/{accepted.RequestId}", accepted);
