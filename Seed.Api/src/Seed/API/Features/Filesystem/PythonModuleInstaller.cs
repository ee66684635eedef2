/*
 * Installs missing PyPI packages for the modules a Python script imports, by running python3 as a
 * child process. InstallMissingModulesAsync pulls distinct top-level module names from the source
 * with ImportRegex and keeps the first six. For each one not in SkipModuleNames, it probes with
 * "python3 -c import X". If that probe fails, it runs pip install --user, retrying once with
 * --break-system-packages. Each child process is killed on its own timeout. A timeout or start
 * failure counts as a failure, but cancellation by the caller propagates.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Seed.API.Features.Filesystem;

/// <summary>
/// Instala modulos de PyPI que el script importa y aun no estan disponibles.
/// Instala siempre en el directorio de usuario (--user). Requiere python3/pip en el servidor.
/// </summary>
internal static class PythonModuleInstaller
{
    /// <summary>
    /// Multiline makes ^ match at every line start, and only the first identifier is captured. For
    /// example, "import numpy.linalg" yields "numpy", "import a, b" yields only "a", and "from .
    /// import x" does not match.
    /// </summary>
    private static readonly Regex ImportRegex = new(
        @"^\s*(?:import\s+(?<mod1>[a-zA-Z_][\w]*)|from\s+(?<mod2>[a-zA-Z_][\w]*)\s+import\b)",
        RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// Names here are never probed or installed, and they do not appear in either result list.
    /// </summary>
    private static readonly HashSet<string> SkipModuleNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "__future__"
    };

    /// <summary>Nombre de import -> nombre del paquete en PyPI cuando difieren</summary>
    private static readonly Dictionary<string, string> PipPackageOverrides = new(StringComparer.OrdinalIgnoreCase)
    {
        ["cv2"] = "opencv-python",
        ["PIL"] = "Pillow",
        ["Image"] = "Pillow",
        ["sklearn"] = "scikit-learn",
        ["yaml"] = "PyYAML",
        ["bs4"] = "beautifulsoup4",
        ["dotenv"] = "python-dotenv",
        ["dateutil"] = "python-dateutil"
    };

    /// <summary>
    /// This cap applies to distinct names before skipping and probing, so skipped or
    /// already-importable modules still use up slots.
    /// </summary>
    private const int MaxModulesPerRequest = 6;
    private const int CheckTimeoutSeconds = 10;
    private const int InstallTimeoutSeconds = 90;

    /// <summary>
    /// Source is treated as Python if the language is "python" or "py" (any case), or if the
    /// language is blank and at least one line looks like an import.
    /// </summary>
    public static bool LooksLikePython(string language, string code)
    {
        return
            string.Equals(language, "python", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(language, "py", StringComparison.OrdinalIgnoreCase) ||
            (string.IsNullOrWhiteSpace(language) && ImportRegex.IsMatch(code));
    }

    /// <summary>
    /// Instala modulos faltantes importados por el script.
    /// Devuelve los modulos instalados y los que fallaron.
    /// </summary>
    public static async Task<(IReadOnlyList<string> Installed, IReadOnlyList<string> Failed)>
        InstallMissingModulesAsync(string code, CancellationToken cancellationToken)
    {
        var installed = new List<string>();
        var failed = new List<string>();

        // Take runs on the lazy extractor, so only the first six distinct names in source order
        // are ever considered.
        foreach (var moduleName in ExtractTopLevelImports(code).Take(MaxModulesPerRequest))
        {
            if (SkipModuleNames.Contains(moduleName))
            {
                continue;
            }

            if (await IsImportableAsync(moduleName, cancellationToken))
            {
                continue;
            }

            // Mapped names such as "cv2" install "opencv-python"; any other name is passed to pip
            // unchanged as the package name.
            var packageName = PipPackageOverrides.TryGetValue(moduleName, out var overridePackage)
                ? overridePackage
                : moduleName;

            if (await TryPipInstallAsync(packageName, cancellationToken))
            {
                // Results are reported by module name, not by the pip package name.
                installed.Add(moduleName);
            }
            else
            {
                failed.Add(moduleName);
            }
        }

        return (installed, failed);
    }

    private static IEnumerable<string> ExtractTopLevelImports(string code)
    {
        // Deduplication ignores case, so "Image" and "image" count once, and the first spelling
        // seen is kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in ImportRegex.Matches(code))
        {
            // Exactly one of the two groups succeeds per match, depending on whether the line used
            // the import or the from form.
            var name = match.Groups["mod1"].Success ? match.Groups["mod1"].Value : match.Groups["mod2"].Value;
            if (seen.Add(name))
            {
                yield return name;
            }
        }
    }

    private static async Task<bool> IsImportableAsync(string moduleName, CancellationToken cancellationToken)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "python3",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            startInfo.ArgumentList.Add("-c");
            // ArgumentList passes the whole statement as one argument, and the regex limits the
            // name to identifier characters.
            startInfo.ArgumentList.Add($"import {moduleName}");

            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return false;
            }

            // The timeout token is linked to the caller's token, so either one firing kills the
            // whole process tree through the registration. WaitForExitAsync then throws.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(CheckTimeoutSeconds));
            using var kill = timeoutCts.Token.Register(() => { try { process.Kill(entireProcessTree: true); } catch { } });
            await process.WaitForExitAsync(timeoutCts.Token);
            return process.ExitCode == 0;
        }
        catch when (!cancellationToken.IsCancellationRequested)
        {
            // The filter turns timeouts and start failures into false, but rethrows when the
            // caller cancelled.
            return false;
        }
    }

    private static async Task<bool> TryPipInstallAsync(string packageName, CancellationToken cancellationToken)
    {
        // 1) intento normal --user
        if (await RunPipInstallAsync(packageName, useBreakSystemPackages: false, cancellationToken))
        {
            return true;
        }

        // 2) reintento con --break-system-packages (necesario en entornos PEP 668 de Debian/Ubuntu)
        return await RunPipInstallAsync(packageName, useBreakSystemPackages: true, cancellationToken);
    }

    /// <summary>
    /// This method returns true only if pip exits with code 0 within InstallTimeoutSeconds.
    /// </summary>
    private static async Task<bool> RunPipInstallAsync(
        string packageName,
        bool useBreakSystemPackages,
        CancellationToken cancellationToken)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "python3",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };

            startInfo.ArgumentList.Add("-m");
            startInfo.ArgumentList.Add("pip");
            startInfo.ArgumentList.Add("install");
            startInfo.ArgumentList.Add("--quiet");
            startInfo.ArgumentList.Add("--user");
            if (useBreakSystemPackages)
            {
                // This flag is added only on the retry from TryPipInstallAsync, after the plain
                // --user attempt has failed.
                startInfo.ArgumentList.Add("--break-system-packages");
            }

            startInfo.ArgumentList.Add(packageName);

            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return false;
            }

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(InstallTimeoutSeconds));
            using var kill = timeoutCts.Token.Register(() => { try { process.Kill(entireProcessTree: true); } catch { } });
            await process.WaitForExitAsync(timeoutCts.Token);
            return process.ExitCode == 0;
        }
        catch when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }
}
