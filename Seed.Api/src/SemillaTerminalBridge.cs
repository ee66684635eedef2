/*
 * Runs the configured external Semilla terminal program as a child process and turns what it
 * writes to the console into a SemillaExecutionResult. Chat calls put the question on the command
 * line after the ask-api or ask-api-external subcommand. The interactive call instead writes a
 * command line to standard input, followed by exit. Both paths check the enabled flag first, then
 * share the same timeout, cancellation and exit-status rules. Both pass standard output through
 * ExtractUsefulResponse, which drops prompts, banner and noise lines and keeps the text after the
 * last answer marker. Exceptions inside a run come back as a failed result instead of escaping.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

internal sealed class SemillaTerminalBridge : ISemillaTerminalBridge
{
    /// <summary>
    /// Holds the TerminalBridge settings that every run reads: the enabled flag, command, base
    /// arguments, working directory and timeout.
    /// </summary>
    private readonly SemillaApiOptions options;

    public SemillaTerminalBridge(SemillaApiOptions options)
    {
        this.options = options;
    }

    /// <summary>
    /// Sends the question with the ask-api subcommand; BuildApiChatArguments does the quoting.
    /// </summary>
    public Task<SemillaExecutionResult> ExecuteChatAsync(string question, CancellationToken cancellationToken)
    {
        return ExecuteApiChatAsync(question, useExternalFallback: false, cancellationToken);
    }

    /// <summary>
    /// Same as ExecuteChatAsync, except that it selects the ask-api-external subcommand.
    /// </summary>
    public Task<SemillaExecutionResult> ExecuteExternalChatAsync(string question, CancellationToken cancellationToken)
    {
        return ExecuteApiChatAsync(question, useExternalFallback: true, cancellationToken);
    }

    /// <summary>
    /// Passes the command line through standard input rather than as arguments.
    /// </summary>
    public async Task<SemillaExecutionResult> ExecuteInteractiveAsync(string commandLine, CancellationToken cancellationToken)
    {
        return await ExecuteAsync(commandLine, autoDeclineExternalSearch: false, cancellationToken);
    }

    /// <summary>
    /// Starts one process per question, waits for it to exit or for the timer, and maps the exit
    /// code and stderr to the result status.
    /// </summary>
    private async Task<SemillaExecutionResult> ExecuteApiChatAsync(string question, bool useExternalFallback, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        // A disabled bridge returns a "disabled" result without starting any process.
        if (!options.TerminalBridge.Enabled)
        {
            return new SemillaExecutionResult(false, "disabled", "El puente de terminal esta deshabilitado.", null, null, stopwatch.Elapsed);
        }

        try
        {
            using var process = new Process();
            // Only stdout and stderr are redirected because the question travels in the arguments;
            // redirection requires UseShellExecute to be false.
            process.StartInfo = new ProcessStartInfo
            {
                FileName = options.TerminalBridge.Command,
                Arguments = BuildApiChatArguments(options.TerminalBridge.Arguments, question, useExternalFallback),
                WorkingDirectory = options.TerminalBridge.WorkingDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            process.Start();
            // Cancelling kills the program with its children, however the waits below end.
            using var cancellation = cancellationToken.Register(() => { try { process.Kill(entireProcessTree: true); } catch { } });
            // The limit comes from ExecutionTimeoutSeconds; for example, 30 gives the child 30
            // seconds to finish writing and exit.
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(options.TerminalBridge.ExecutionTimeoutSeconds), cancellationToken);
            // Both streams are drained at the same time as the exit wait, so a child that fills
            // one pipe cannot stall while the other is being read.
            var outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
            var exitTask = process.WaitForExitAsync(cancellationToken);
            // Whichever finishes first wins: the three tasks together, or the timer.
            var completed = await Task.WhenAny(Task.WhenAll(outputTask, errorTask, exitTask), timeoutTask);
            if (completed == timeoutTask)
            {
                // The child can exit between the check and Kill, so errors are swallowed; any
                // partial output is discarded.
                try { if (!process.HasExited) { process.Kill(entireProcessTree: true); } } catch { }
                return new SemillaExecutionResult(false, "timeout", "La Semilla tardo demasiado en responder.", null, null, stopwatch.Elapsed);
            }

            // These awaits rethrow if a read was cancelled or faulted, and the catch below turns
            // that into a failed result.
            var rawOutput = await outputTask;
            var errorOutput = await errorTask;
            var cleanOutput = ExtractUsefulResponse(rawOutput);
            // Any text on stderr counts as failure, even with exit code 0; exit 0 plus one warning
            // line gives "failed" with that warning as the message.
            var success = process.ExitCode == 0 && string.IsNullOrWhiteSpace(errorOutput);
            return new SemillaExecutionResult(
                success,
                success ? "completed" : "failed",
                success ? "Respuesta recibida." : string.IsNullOrWhiteSpace(errorOutput) ? "La Semilla devolvio un estado no exitoso." : errorOutput.Trim(),
                cleanOutput,
                rawOutput.Trim(),
                stopwatch.Elapsed);
        }
        catch (Exception exception)
        {
            // Catches, among others, a command that cannot be started and cancellation, and
            // reports the exception message with the elapsed time.
            return new SemillaExecutionResult(false, "failed", exception.Message, null, null, stopwatch.Elapsed);
        }
    }

    /// <summary>
    /// Mirrors ExecuteApiChatAsync, but launches with the base arguments alone and drives the
    /// terminal through its input.
    /// </summary>
    private async Task<SemillaExecutionResult> ExecuteAsync(string commandLine, bool autoDeclineExternalSearch, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        if (!options.TerminalBridge.Enabled)
        {
            return new SemillaExecutionResult(false, "disabled", "El puente de terminal esta deshabilitado.", null, null, stopwatch.Elapsed);
        }

        try
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = options.TerminalBridge.Command,
                Arguments = options.TerminalBridge.Arguments,
                WorkingDirectory = options.TerminalBridge.WorkingDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            process.Start();
            using var cancellation = cancellationToken.Register(() => { try { process.Kill(entireProcessTree: true); } catch { } });
            // The command is written before exit, so the terminal handles it before ending its
            // session; closing stdin afterwards gives end of input to a program that keeps
            // reading.
            await process.StandardInput.WriteLineAsync(commandLine);
            if (autoDeclineExternalSearch)
            {
                await process.StandardInput.WriteLineAsync("N");
            }
            await process.StandardInput.WriteLineAsync("exit");
            await process.StandardInput.FlushAsync();
            process.StandardInput.Close();

            // The timer starts only after the input is written, so time spent writing is not
            // counted against the limit.
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(options.TerminalBridge.ExecutionTimeoutSeconds), cancellationToken);
            var outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
            var exitTask = process.WaitForExitAsync(cancellationToken);
            var completed = await Task.WhenAny(Task.WhenAll(outputTask, errorTask, exitTask), timeoutTask);
            if (completed == timeoutTask)
            {
                try { if (!process.HasExited) { process.Kill(entireProcessTree: true); } } catch { }
                return new SemillaExecutionResult(false, "timeout", "La Semilla tardo demasiado en responder.", null, null, stopwatch.Elapsed);
            }

            var rawOutput = await outputTask;
            var errorOutput = await errorTask;
            var cleanOutput = ExtractUsefulResponse(rawOutput);
            // Same success rule as the chat path: exit code 0 and empty stderr.
            var success = process.ExitCode == 0 && string.IsNullOrWhiteSpace(errorOutput);
            return new SemillaExecutionResult(
                success,
                success ? "completed" : "failed",
                success ? "Respuesta recibida." : string.IsNullOrWhiteSpace(errorOutput) ? "La Semilla devolvio un estado no exitoso." : errorOutput.Trim(),
                cleanOutput,
                rawOutput.Trim(),
                stopwatch.Elapsed);
        }
        catch (Exception exception)
        {
            return new SemillaExecutionResult(false, "failed", exception.Message, null, null, stopwatch.Elapsed);
        }
    }

    /// <summary>
    /// Doubles only the backslashes before a quote or at the end, the ones the argument parser reads
    /// as escapes, then escapes the quotes; a question `say "hi"` becomes `"say \"hi\""`.
    /// </summary>
    private static string BuildApiChatArguments(string baseArguments, string question, bool useExternalFallback)
    {
        // A trailing backslash matters here: `a\` becomes `"a\\"`, so the closing quote stays a
        // real quote and is not escaped.
        var quotedQuestion = "\"" + Regex.Replace(question, @"(\\*)(?=""|\z)", "$1$1").Replace("\"", "\\\"") + "\"";
        // Blank base arguments add nothing; otherwise they come first, followed by one space. For
        // example, base "run" with question hi and no fallback gives `run ask-api "hi"`.
        var prefix = string.IsNullOrWhiteSpace(baseArguments) ? string.Empty : baseArguments + " ";
        var command = useExternalFallback ? "ask-api-external" : "ask-api";
        // Trim removes surrounding whitespace carried in from the base arguments.
        return (prefix + command + " " + quotedQuestion).Trim();
    }

    /// <summary>
    /// Returns only the reply text from terminal output, or an empty string when nothing survives
    /// filtering.
    /// </summary>
    private static string ExtractUsefulResponse(string rawOutput)
    {
        if (string.IsNullOrWhiteSpace(rawOutput))
        {
            return string.Empty;
        }

        // Line endings are normalized so that splitting on '\n' handles both Windows and Unix
        // output.
        var normalized = rawOutput.Replace("\r\n", "\n");
        var lines = new List<string>();
        var insideCodeBlock = false;

        foreach (var rawLine in normalized.Split('\n'))
        {
            // The prompt prefix is removed, ignoring case, only when the raw line starts with it,
            // and before any other check.
            var line = rawLine.StartsWith("semilla>", StringComparison.OrdinalIgnoreCase)
                ? rawLine["semilla>".Length..]
                : rawLine;

            var trimmed = line.Trim();
            // A fence line toggles the code-block state and is kept trimmed, whether it opens or
            // closes the block.
            if (trimmed.StartsWith("```", StringComparison.Ordinal))
            {
                insideCodeBlock = !insideCodeBlock;
                lines.Add(trimmed);
                continue;
            }

            // Lines inside a fence keep their indentation and blank lines and skip the noise
            // filter.
            if (insideCodeBlock)
            {
                lines.Add(line.TrimEnd('\r'));
                continue;
            }

            // Outside fences, blank and banner lines are dropped and the rest are kept trimmed.
            if (string.IsNullOrWhiteSpace(trimmed) || IsTerminalNoiseLine(trimmed))
            {
                continue;
            }

            lines.Add(trimmed);
        }

        var contentLines = lines.ToArray();
        if (contentLines.Length == 0)
        {
            return string.Empty;
        }

        var markers = new[]
        {
            "Respuesta basada en memoria exacta:",
            "Respuesta generada por IA local sobre memoria:",
            "Respuesta generada por IA local:",
            "Respuesta recuperada desde cache cognitiva:",
            "Respuesta basada en memoria local:"
        };

        // The last marker is used, so earlier answers in the same output are skipped; matching is
        // a case-insensitive line start and includes lines from code blocks.
        var lastMarkerIndex = Array.FindLastIndex(contentLines, line => markers.Any(marker => line.StartsWith(marker, StringComparison.OrdinalIgnoreCase)));
        if (lastMarkerIndex >= 0)
        {
            var trimmedLines = contentLines.Skip(lastMarkerIndex).ToArray();
            // For lines [..., "Respuesta generada por IA local:", "Hola"], the result is "Hola".
            // When the marker is the final line, nothing follows it, so the whole filtered text,
            // marker included, is returned.
            if (trimmedLines.Length > 1)
            {
                return string.Join(Environment.NewLine, trimmedLines.Skip(1));
            }
        }

        // Lines are joined with the host's newline, so Windows gets CRLF.
        return string.Join(Environment.NewLine, contentLines);
    }

    /// <summary>
    /// Receives lines that are already trimmed. Most checks are case-insensitive prefixes, while
    /// the short face and mood lines must match exactly, case included.
    /// </summary>
    private static bool IsTerminalNoiseLine(string line)
    {
        return
            line.StartsWith("================================", StringComparison.OrdinalIgnoreCase) ||
            line.StartsWith("SEMILLA IA", StringComparison.OrdinalIgnoreCase) ||
            line.StartsWith("Iniciando nacimiento", StringComparison.OrdinalIgnoreCase) ||
            line.StartsWith("La inteligencia ha despertado", StringComparison.OrdinalIgnoreCase) ||
            line.StartsWith("Semilla reconocida", StringComparison.OrdinalIgnoreCase) ||
            line.StartsWith("Identidad activa:", StringComparison.OrdinalIgnoreCase) ||
            line.StartsWith("Administrador actual:", StringComparison.OrdinalIgnoreCase) ||
            line.StartsWith("Empresa:", StringComparison.OrdinalIgnoreCase) ||
            line.StartsWith("Origen de lectura:", StringComparison.OrdinalIgnoreCase) ||
            line.StartsWith("La Semilla ha retomado", StringComparison.OrdinalIgnoreCase) ||
            line.StartsWith("Terminal de desarrollo activa.", StringComparison.OrdinalIgnoreCase) ||
            line.StartsWith("Escribe 'help'", StringComparison.OrdinalIgnoreCase) ||
            line.StartsWith("¿Se requiere buscar externamente?", StringComparison.OrdinalIgnoreCase) ||
            line.StartsWith("Respuesta no valida. Usa S o N.", StringComparison.OrdinalIgnoreCase) ||
            line.StartsWith("Cerrando terminal de Semilla.", StringComparison.OrdinalIgnoreCase) ||
            line.Equals("-   -", StringComparison.Ordinal) ||
            line.StartsWith("\\___", StringComparison.Ordinal) ||
            line.StartsWith("\\_o_/", StringComparison.Ordinal) ||
            line.StartsWith("\\_._/", StringComparison.Ordinal) ||
            line.Equals("Semilla bebe", StringComparison.Ordinal) ||
            line.Equals("Semilla curiosa", StringComparison.Ordinal) ||
            line.Equals("Semilla atenta", StringComparison.Ordinal);
    }
}
