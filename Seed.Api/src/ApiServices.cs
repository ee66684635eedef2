/*
 * Serves a local Semilla API. It describes the integration manifest, guide, action contracts and
 * command allowlist, reads install status from files under a runtime root folder, and runs chat
 * requests in the background. For a chat request, EnqueueAsync or EnqueueExternalAsync records a
 * "received" state under a new request id and writes a work item to a channel. The background loop
 * moves that state to "running", calls the terminal bridge, and stores "completed" or "failed"
 * with avatar signals. GetResult reads the shared state dictionary at any point in between. Each
 * new enqueue first drops states not updated for 30 minutes.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using System.Threading.Channels;
using Seed.Core;

internal sealed class SemillaApiManifestBuilder
{
    /// <summary>
    /// Matching ignores case, and IsAllowedCommand trims its input first, so " Status " is accepted
    /// as "status".
    /// </summary>
    private static readonly HashSet<string> AllowedCommands = new(StringComparer.OrdinalIgnoreCase)
    {
        "status",
        "ai-status",
        "learn-sync",
        "learn-sync-status",
        "memories",
        "device-mode",
        "help",
        "api-status"
    };

    private readonly SemillaApiOptions _options;

    public SemillaApiManifestBuilder(SemillaApiOptions options)
    {
        _options = options;
    }

    /// <summary>
    /// The manifest always reports Connected, whatever the runtime inspector would find. Each
    /// action's id appears in one capability's action list, and its permission string appears in
    /// that capability and in the final permission list.
    /// </summary>
    public IntegrationManifest BuildManifest()
    {
        return new IntegrationManifest(
            _options.ApplicationId,
            _options.ApplicationName,
            _options.Version,
            "API local y liviana de la Semilla para aplicaciones del ecosistema.",
            _options.BaseUrl,
            IntegrationConnectionState.Connected,
            new[]
            {
                new IntegrationCapability("seed-chat", "Chat con Semilla", "Permite consultar memoria y razonamiento local de la Semilla.", new[] { "chat_semilla" }, new[] { "semilla.chat.ask" }, new[] { "semilla", "chat" }),
                new IntegrationCapability("seed-commands", "Comandos operativos", "Permite ejecutar comandos controlados de la Semilla.", new[] { "run_seed_command" }, new[] { "semilla.command.run" }, new[] { "semilla", "commands" }),
                new IntegrationCapability("seed-status", "Estado local", "Permite consultar el estado de la instalacion local de Semilla.", new[] { "read_seed_status" }, new[] { "semilla.status.read" }, new[] { "semilla", "status" })
            },
            new[]
            {
                new IntegrationAction("chat_semilla", "chat_semilla", "Enviar una consulta a la Semilla.", "POST", "/api/chat", new[] { "semilla.chat.ask" }, new Dictionary<string, string>()),
                new IntegrationAction("run_seed_command", "run_seed_command", "Ejecutar un comando aprobado de Semilla.", "POST", "/api/commands/run", new[] { "semilla.command.run" }, new Dictionary<string, string>()),
                new IntegrationAction("read_seed_status", "read_seed_status", "Leer estado local de la Semilla instalada.", "GET", "/api/status", new[] { "semilla.status.read" }, new Dictionary<string, string>())
            },
            Array.Empty<IntegrationEventDefinition>(),
            new[] { "semilla.chat.ask", "semilla.command.run", "semilla.status.read" });
    }

    /// <summary>
    /// A raw string literal, so the markdown is returned exactly as written, including its line
    /// breaks and backticks.
    /// </summary>
    public string BuildGuide()
    {
        return """
# Semilla API Guide

La Semilla API es la superficie local estándar para conectar interfaces y aplicaciones del ecosistema.

## Principios

- Reutiliza la misma memoria local de Semilla.
- No crea otra base de datos separada.
- Mantiene la terminal como herramienta de administración.
- Expone endpoints livianos en localhost.

## Uso recomendado

- `chatia` debe consultar esta API por URL local.
- futuras aplicaciones deben preferir esta API frente al puente de terminal directo.
- la terminal sigue existiendo como fallback y modo administrador.
- para experiencias con avatar o UI reactiva, preferir el contrato asincrono de chat con `requestId`.
""";
    }

    /// <summary>
    /// Unlike the manifest, this list also describes the two asynchronous chat endpoints. The two
    /// string arrays give field names, and only the command contract lists `arguments` in the
    /// second one.
    /// </summary>
    public IReadOnlyCollection<SeedActionContract> BuildActionContracts()
    {
        return new[]
        {
            new SeedActionContract("chat_semilla", "Enviar una consulta a la Semilla", "POST", "/api/chat", new[] { "message" }, Array.Empty<string>(), "Usar para chat general y preguntas de negocio."),
            new SeedActionContract("chat_semilla_async", "Enviar consulta asincronica a la Semilla", "POST", "/api/chat/requests", new[] { "message" }, Array.Empty<string>(), "Devuelve `requestId`, estado inicial y señales de avatar para la interfaz."),
            new SeedActionContract("chat_semilla_result", "Consultar resultado asincronico de chat", "GET", "/api/chat/requests/{requestId}", new[] { "requestId" }, Array.Empty<string>(), "Permite conocer `received`, `running`, `completed` o `failed`."),
            new SeedActionContract("run_seed_command", "Ejecutar un comando aprobado de Semilla", "POST", "/api/commands/run", new[] { "command" }, new[] { "arguments" }, "Solo se permiten comandos de operación controlada."),
            new SeedActionContract("read_seed_status", "Leer el estado local de la Semilla", "GET", "/api/status", Array.Empty<string>(), Array.Empty<string>(), "Permite detectar si la instancia local está lista.")
        };
    }

    /// <summary>
    /// Null, empty and whitespace-only input returns false before any lookup; for example, " help "
    /// passes and "reset" does not.
    /// </summary>
    public bool IsAllowedCommand(string? command)
    {
        return !string.IsNullOrWhiteSpace(command) && AllowedCommands.Contains(command.Trim());
    }
}

internal sealed class SemillaRuntimeInspector : ISemillaRuntimeInspector
{
    private readonly SemillaApiOptions _options;

    public SemillaRuntimeInspector(SemillaApiOptions options)
    {
        _options = options;
    }

    /// <summary>
    /// All paths are built from the configured root. A missing DNA or birth-context file leaves the
    /// matching names null instead of failing. The existence flags are checked separately after
    /// loading, so the status can still be read before the install is complete.
    /// </summary>
    public async Task<SemillaStatusSnapshot> ReadStatusAsync(CancellationToken cancellationToken)
    {
        var runtimeRoot = _options.RuntimeRoot;
        var seedDnaPath = Path.Combine(runtimeRoot, "seed-dna.json");
        var birthContextPath = Path.Combine(runtimeRoot, "birth-context.json");
        var sqlitePath = Path.Combine(runtimeRoot, "semilla.db");
        var envPath = Path.Combine(runtimeRoot, "semilla.env");

        var seedDna = await LoadJsonAsync<SeedDnaSnapshot>(seedDnaPath, cancellationToken);
        var birthContext = await LoadJsonAsync<BirthContextSnapshot>(birthContextPath, cancellationToken);

        return new SemillaStatusSnapshot(
            runtimeRoot,
            seedDna?.Identity?.InstanceName,
            seedDna?.Identity?.SeedId,
            birthContext?.CompanyName,
            birthContext?.AdministratorName,
            Directory.Exists(runtimeRoot),
            File.Exists(seedDnaPath),
            File.Exists(birthContextPath),
            File.Exists(sqlitePath),
            File.Exists(envPath),
            _options.BaseUrl);
    }

    /// <summary>
    /// A missing file gives default, which is null for reference types. Malformed JSON or an
    /// unreadable file makes the deserializer or File.OpenRead throw, and that exception reaches
    /// ReadStatusAsync's caller.
    /// </summary>
    private static async Task<T?> LoadJsonAsync<T>(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return default;
        }

        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<T>(stream, cancellationToken: cancellationToken);
    }
}

internal sealed class SemillaAsyncChatQueue : BackgroundService, ISemillaAsyncChatQueue
{
    /// <summary>
    /// Unbounded, so WriteAsync never waits for space; a cancelled token is the only thing that
    /// stops a write.
    /// </summary>
    private readonly Channel<SemillaAsyncChatWorkItem> _channel = Channel.CreateUnbounded<SemillaAsyncChatWorkItem>();
    /// <summary>
    /// Shared by callers of EnqueueAsync and GetResult and by the background loop, and keyed by
    /// request id with ordinal comparison.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemillaAsyncChatState> _states = new(StringComparer.Ordinal);
    private readonly ISemillaTerminalBridge _bridge;

    public SemillaAsyncChatQueue(ISemillaTerminalBridge bridge)
    {
        _bridge = bridge;
    }

    public async Task<SemillaAsyncChatAccepted> EnqueueAsync(string message, CancellationToken cancellationToken)
    {
        return await EnqueueAsync(message, false, cancellationToken);
    }

    public async Task<SemillaAsyncChatAccepted> EnqueueExternalAsync(string message, CancellationToken cancellationToken)
    {
        return await EnqueueAsync(message, true, cancellationToken);
    }

    /// <summary>
    /// The state is stored before the work item is written, so GetResult can find the request even
    /// before the loop picks it up. The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    private async Task<SemillaAsyncChatAccepted> EnqueueAsync(string message, bool useExternalFallback, CancellationToken cancellationToken)
    {
        PurgeExpiredStates();

        var requestId = Guid.NewGuid().ToString("N");
        var now = DateTimeOffset.UtcNow;
        var state = new SemillaAsyncChatState(requestId, message, now, now, "received", true, null, null, null, "thinking", "receive_ack");
        _states[requestId] = state;

        await _channel.Writer.WriteAsync(new SemillaAsyncChatWorkItem(requestId, message, useExternalFallback), cancellationToken);

        return new SemillaAsyncChatAccepted(
            true,
            state.Status,
            "Solicitud recibida.",
            requestId,
            state.AvatarExpression,
            state.AvatarMotion,
            now);
    }

    /// <summary>
    /// Returns null for an unknown id and for one that has already been purged. The duration stays
    /// null until the bridge has returned, so the milliseconds field is null while the request is
    /// received or running.
    /// </summary>
    public SemillaAsyncChatResult? GetResult(string requestId)
    {
        if (!_states.TryGetValue(requestId, out var state))
        {
            return null;
        }

        return new SemillaAsyncChatResult(
            state.IsSuccess,
            state.Status,
            ResolveResultMessage(state),
            state.RequestId,
            state.Response,
            state.RawOutput,
            state.AvatarExpression,
            state.AvatarMotion,
            state.AcceptedAtUtc,
            state.UpdatedAtUtc,
            state.Duration?.TotalMilliseconds);
    }

    /// <summary>
    /// One consumer reads the channel, so requests run one at a time in the order they were queued.
    /// A work item whose state was purged before it was read is skipped. The loop ends when
    /// stoppingToken is cancelled.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await foreach (var item in _channel.Reader.ReadAllAsync(stoppingToken))
        {
            if (_states.TryGetValue(item.RequestId, out var current))
            {
                _states[item.RequestId] = current with
                {
                    Status = "running",
                    UpdatedAtUtc = DateTimeOffset.UtcNow,
                    AvatarExpression = "thinking",
                    AvatarMotion = "processing_loop"
                };

                // The flag set by EnqueueExternalAsync picks the external chat path, while
                // EnqueueAsync uses the local one. A bridge that throws fails this request alone,
                // and the loop goes on with the next one.
                SemillaExecutionResult result;
                try
                {
                    result = item.UseExternalFallback
                        ? await _bridge.ExecuteExternalChatAsync(item.Message, stoppingToken)
                        : await _bridge.ExecuteChatAsync(item.Message, stoppingToken);
                }
                catch (Exception exception)
                {
                    // The exception text goes into the result message with no response, so the
                    // avatar signals below fall back to that message.
                    result = new SemillaExecutionResult(false, "failed", exception.Message, null, null, TimeSpan.Zero);
                }
                // Only the bridge's IsSuccess decides the outcome: a successful result stores
                // "completed" even with a null response.
                var status = result.IsSuccess ? "completed" : "failed";
                // The entry is read again here instead of reusing current, so the "running" update
                // above is the base for the final state.
                _states[item.RequestId] = _states[item.RequestId] with
                {
                    IsSuccess = result.IsSuccess,
                    Status = status,
                    Response = result.Response,
                    RawOutput = result.RawOutput,
                    Duration = result.Duration,
                    UpdatedAtUtc = DateTimeOffset.UtcNow,
                    AvatarExpression = SemillaAsyncAvatarSignals.DetermineAvatarExpression(status, result.Response ?? result.Message),
                    AvatarMotion = SemillaAsyncAvatarSignals.DetermineAvatarMotion(status, result.Response ?? result.Message)
                };
            }
        }
    }

    /// <summary>
    /// Maps the stored status to Spanish text for the client. A status outside the four known
    /// values gets the generic "Estado actualizado.".
    /// </summary>
    private static string ResolveResultMessage(SemillaAsyncChatState state)
    {
        return state.Status switch
        {
            "received" => "Solicitud recibida.",
            "running" => "La Semilla está procesando la solicitud.",
            "completed" => "Respuesta completada.",
            "failed" => "La Semilla no pudo completar la solicitud.",
            _ => "Estado actualizado."
        };
    }

    /// <summary>
    /// The cutoff uses UpdatedAtUtc, so a request last updated at 10:00 is removed by an enqueue at
    /// 10:31. No timer runs this; while no new requests arrive, old states stay in memory.
    /// </summary>
    private void PurgeExpiredStates()
    {
        var threshold = DateTimeOffset.UtcNow.AddMinutes(-30);
        foreach (var key in _states.Keys)
        {
            // The worker can change the entry while this loop runs, so each key is looked up again
            // before its age is compared.
            if (_states.TryGetValue(key, out var state) && state.UpdatedAtUtc < threshold)
            {
                _states.TryRemove(key, out _);
            }
        }
    }
}
