using System.Text.RegularExpressions;

namespace Seed.Api;

internal static class EditorCodeResponseBuilder
{
    /// <summary>
    /// Lazy match stops at the first closing fence, so each block is matched separately; the
    /// language tag may be empty.
    /// </summary>
    private static readonly Regex CodeBlockRegex =
        new("```(?<lang>[a-zA-Z0-9_+-]*)\\s*\\r?\\n?(?<code>.*?)```", RegexOptions.Compiled | RegexOptions.Singleline);

    private static readonly Regex CreationVerbPrefixRegex =
        new("^\\s*(python\\s+)?\\b(crea|creame|hazme|programa|programame|desarrolla|desarrollame|construye|construyeme|dame|genera|escribe|escr[ií]beme)\\b\\s*(?:un|una|el|la|los|las)?\\b\\s*", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex ModificationVerbRegex =
        new("\\b(corrige|corrigel[ao]|arregla|arregl[ae]l[ao]|soluciona|solucional[ao]|repara|reparal[ao]|agrega|agregal[eo]|a[ñn]ade|a[ñn]adel[eo]|cambia|cambial[eo]|modifica|modifical[eo]|mejora|mejoral[eo]|actualiza|actualizal[eo]|quita|quital[eo]|elimina|eliminal[eo])\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Singleline lets ".*?" cross lines, so the first fenced block after "Archivo abierto:" is
    /// skipped and everything after "Pregunta:" to the end is captured.
    /// </summary>
    private static readonly Regex ComposedContextRegex =
        new("^Archivo abierto:.*?```.*?```\\s*\\r?\\n\\r?\\nPregunta:\\s*(?<question>.*)$", RegexOptions.Compiled | RegexOptions.Singleline);

    private static readonly string[] ExcludedDirectoryNames = { ".git", "node_modules", "venv", ".venv", "__pycache__", "bin", "obj", ".idea", ".vs" };

    /// <summary>
    /// Detecta si la peticion pide modificar/corregir el archivo abierto, en vez de crear uno nuevo.
    /// </summary>
    public static bool LooksLikeModificationRequest(string message)
    {
        return !string.IsNullOrWhiteSpace(message) && ModificationVerbRegex.IsMatch(message);
    }

    /// <summary>
    /// Si el mensaje viene armado con el archivo abierto como contexto ("Archivo abierto: ...\n\nPregunta: ..."),
    /// devuelve solo la pregunta real del usuario. Si no, devuelve el mensaje sin cambios.
    /// </summary>
    public static string ExtractUserQuestion(string message)
    {
        Match match = ComposedContextRegex.Match(message);
        return match.Success ? match.Groups["question"].Value.Trim() : message;
    }

    /// <summary>
    /// Si hay un unico archivo del mismo tipo cuyo nombre empieza igual
    /// (ej: piden "cuadro_de_resultados.py" pero antes se creo "cuadro_de_resultados_consolidado.py"),
    /// devuelve la ruta de ese archivo existente para editarlo en vez de crear uno nuevo paralelo.
    /// Devuelve null si no hay coincidencia clara. La coincidencia se exige EXACTA por token inicial del
    /// nombre (antes del primer guion bajo), no por prefijo cualquiera: asi "utf.py" no se resuelve a
    /// "convertir_textos_aleatorios_utf8.py".
    /// </summary>
    public static string? FindExistingFileByLeadingKeyword(string projectRoot, string desiredRelativePath)
    {
        string extension = Path.GetExtension(desiredRelativePath);
        string desiredBaseName = Path.GetFileNameWithoutExtension(desiredRelativePath);
        string desiredLeading = desiredBaseName.Split('_', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
        // Leading tokens shorter than 4 characters are too generic to identify a file, and without
        // an extension the glob below would match every file.
        if (desiredLeading.Length < 4 || string.IsNullOrEmpty(extension))
        {
            return null;
        }

        if (!Directory.Exists(projectRoot))
        {
            return null;
        }

        string? match = null;
        int matchCount = 0;

        foreach (string candidateFull in Directory.EnumerateFiles(projectRoot, "*" + extension, SearchOption.AllDirectories))
        {
            string candidateRelative = Path.GetRelativePath(projectRoot, candidateFull).Replace('\\', '/');
            // Files under tool, build or dependency folders are skipped at any depth, compared
            // without regard to case.
            if (candidateRelative.Split('/').Any(segment => ExcludedDirectoryNames.Contains(segment, StringComparer.OrdinalIgnoreCase)))
            {
                continue;
            }

            string baseName = Path.GetFileNameWithoutExtension(candidateFull);
            string leading = baseName.Split('_', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
            if (string.Equals(leading, desiredLeading, StringComparison.OrdinalIgnoreCase))
            {
                matchCount++;
                match = candidateRelative;
                // A second file with the same leading token makes the choice ambiguous, so the
                // search stops at once and returns null rather than guessing.
                if (matchCount > 1)
                {
                    return null;
                }
            }
        }

        return matchCount == 1 ? match : null;
    }

    /// <summary>
    /// Arma el mensaje que recibe el modelo en un follow-up de reparacion/edicion, incluyendo el codigo
    /// actual para que pueda corregirlo en vez de inventar el archivo desde cero.
    /// </summary>
    public static string BuildEditMessage(string originalMessage, string existingContent, string extension)
    {
        // Only .html, .css and .js are treated as web files; every other extension is framed as
        // Python.
        string language = extension is ".html" or ".css" or ".js" ? "html" : "python";
        string expectedVerb = extension is ".html" or ".css" or ".js"
            ? "Genera la pagina web corregida con este cambio aplicado"
            : "Genera la funcion Python corregida con este cambio aplicado";
        return $"Archivo actual:\n```{language}\n{existingContent}\n```\n\nCambio pedido: {originalMessage}\n\n{expectedVerb}. Responde con el archivo COMPLETO actualizado (no solo el fragmento que cambia), seguido de una explicacion breve de que corregiste.";
    }

    public static bool TryExtractPrimaryCodeBlock(string response, out string language, out string code)
    {
        Match match = CodeBlockRegex.Match(response);
        // A fence with only whitespace inside counts as no code, so callers never get an empty
        // file body.
        if (!match.Success || string.IsNullOrWhiteSpace(match.Groups["code"].Value))
        {
            language = string.Empty;
            code = string.Empty;
            return false;
        }

        language = match.Groups["lang"].Value.Trim().ToLowerInvariant();
        code = match.Groups["code"].Value.Trim();
        return true;
    }

    /// <summary>
    /// Texto explicativo de la respuesta: lo que queda fuera de los bloques de codigo, sin vacios.
    /// </summary>
    public static string ExtractExplanationText(string response)
    {
        string withoutCode = CodeBlockRegex.Replace(response, string.Empty);
        string[] lines = withoutCode.Split('\n');
        // Lines are joined with the platform newline, and blank lines left where code blocks were
        // removed are dropped.
        return string.Join(Environment.NewLine, lines.Select(line => line.Trim()).Where(line => !string.IsNullOrWhiteSpace(line)));
    }

    /// <summary>
    /// Unknown or empty language tags default to Python.
    /// </summary>
    private static string ExtensionForLanguage(string language)
    {
        return language switch
        {
            "javascript" or "js" => ".js",
            "typescript" or "ts" => ".ts",
            "html" => ".html",
            "css" => ".css",
            "json" => ".json",
            "sql" => ".sql",
            "sh" or "bash" or "shell" => ".sh",
            _ => ".py"
        };
    }

    /// <summary>
    /// Languages without a known runner get a shell comment line instead of a command.
    /// </summary>
    public static string RunCommandForExtension(string extension, string fileName)
    {
        return extension switch
        {
            ".py" => $"python3 {fileName}",
            ".js" => $"node {fileName}",
            ".ts" => $"npx ts-node {fileName}",
            ".sh" => $"bash {fileName}",
            ".html" => $"# abri {fileName} en tu navegador",
            _ => $"# revisa manualmente como correr {fileName}"
        };
    }

    /// <summary>
    /// Deriva un nombre de archivo en snake_case a partir del pedido del usuario: quita el verbo de
    /// creacion inicial, reemplaza lo que no sea letra o digito por guion bajo, recorta a 40 caracteres
    /// y agrega la extension del lenguaje.
    /// </summary>
    public static string DeriveFileName(string userMessage, string language)
    {
        // Only one leading creation verb and optional article are removed, e.g. "crea una
        // calculadora" leaves "calculadora".
        string cleaned = CreationVerbPrefixRegex.Replace(userMessage.Trim(), string.Empty).Trim();
        string baseName = string.IsNullOrWhiteSpace(cleaned) ? "programa" : cleaned;

        char[] sanitized = baseName.ToLowerInvariant()
            .Select(c => char.IsLetterOrDigit(c) ? c : '_')
            .ToArray();
        string underscored = new string(sanitized);
        // Collapses runs of underscores left by spaces and punctuation, e.g. "hola,  mundo"
        // becomes "hola_mundo" after the trim below.
        while (underscored.Contains("__"))
        {
            underscored = underscored.Replace("__", "_");
        }

        underscored = underscored.Trim('_');
        // A message made only of symbols sanitizes to nothing, so it falls back to the same
        // default name as an empty request.
        if (underscored.Length == 0)
        {
            underscored = "programa";
        }
        else if (underscored.Length > 40)
        {
            // Cut at 40 characters, then back off to the last underscore so the name ends on a
            // whole word; with no underscore past index 0 the raw 40-character slice is kept.
            string truncated = underscored[..40];
            int lastUnderscore = truncated.LastIndexOf('_');
            underscored = (lastUnderscore > 0 ? truncated[..lastUnderscore] : truncated).Trim('_');
        }

        return underscored + ExtensionForLanguage(language);
    }

    /// <summary>
    /// Si el archivo ya existe, busca una variante unica guardando la nomenclatura original:
    /// nombre_2.ext, nombre_3.ext, etc.
    /// No se agregan datetimes tipo seed_20260430153000.
    /// </summary>
    public static string ResolveNonConflictingRelativePath(string projectRoot, string desiredRelativePath)
    {
        // A path that does not resolve inside the root, or a file that does not exist yet, is
        // returned unchanged.
        if (!PathGuard.TryResolveWithinRoot(projectRoot, desiredRelativePath, out string fullPath) || !File.Exists(fullPath))
        {
            return desiredRelativePath;
        }

        string directory = Path.GetDirectoryName(desiredRelativePath)?.Replace('\\', '/') ?? string.Empty;
        string baseName = Path.GetFileNameWithoutExtension(desiredRelativePath);
        string extension = Path.GetExtension(desiredRelativePath);

        // Numbering starts at 2 so the unsuffixed name reads as the first copy: "x.py", "x_2.py",
        // "x_3.py".
        for (int suffix = 2; suffix < 1000; suffix++)
        {
            string candidateName = $"{baseName}_{suffix}{extension}";
            string candidateRelative = string.IsNullOrEmpty(directory) ? candidateName : $"{directory}/{candidateName}";

            if (!PathGuard.TryResolveWithinRoot(projectRoot, candidateRelative, out string candidateFull))
            {
                continue;
            }

            if (!File.Exists(candidateFull))
            {
                return candidateRelative;
            }
        }

        // After 998 taken variants the name gets a 32-hex-digit GUID instead; this path drops the
        // original directory and is not checked against the root.
        return $"{baseName}_{Guid.NewGuid():N}{extension}";
    }

    public static string BuildDeveloperReply(string relativePath, string explanation, string language)
    {
        string extension = Path.GetExtension(relativePath);
        string howToRun = RunCommandForExtension(extension, relativePath);

        List<string> parts = new()
        {
            $"Cree `{relativePath}` en tu carpeta de trabajo.",
            string.Empty,
            "Para ejecutarlo:",
            $"```{(string.IsNullOrEmpty(extension) ? string.Empty : extension.TrimStart('.'))}",
            howToRun,
            "```"
        };

        if (!string.IsNullOrWhiteSpace(explanation))
        {
            parts.Add(string.Empty);
            parts.Add("Como funciona:");
            parts.Add(explanation);
        }

        return string.Join(Environment.NewLine, parts);
    }

    public static string BuildUpdateReply(string relativePath, string explanation)
    {
        List<string> parts = new() { $"Actualice `{relativePath}` en tu carpeta de trabajo." };

        if (!string.IsNullOrWhiteSpace(explanation))
        {
            parts.Add(string.Empty);
            parts.Add("Que corregi:");
            parts.Add(explanation);
        }

        return string.Join(Environment.NewLine, parts);
    }
}
