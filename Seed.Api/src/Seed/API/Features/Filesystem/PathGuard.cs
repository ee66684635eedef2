namespace Seed.API.Features.Filesystem;

/// <summary>
/// Defensa contra path traversal: toda ruta recibida del cliente se valida en el servidor.
/// </summary>
internal static class PathGuard
{
    /// <summary>
    /// Resuelve una ruta relativa recibida del cliente contra la raiz.
    /// Devuelve false si escapa de la raiz.
    /// </summary>
    public static bool TryResolveWithinRoot(string root, string clientPath, out string resolvedPath)
    {
        // Trimmed so that rootWithSeparator ends in exactly one separator.
        var fullRoot = Path.GetFullPath(root)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var rootWithSeparator = fullRoot + Path.DirectorySeparatorChar;

        // Leading slashes are stripped; otherwise Path.Combine would treat the path as rooted and
        // drop the root.
        var normalized = (clientPath ?? string.Empty).Trim().TrimStart('/', '\\');
        var combined = normalized.Length == 0
            ? fullRoot
            : Path.Combine(fullRoot, normalized);
        var full = Path.GetFullPath(combined);

        // The separator suffix rejects siblings such as /data2 for root /data; the comparison is
        // case-sensitive.
        if (full.Equals(fullRoot, StringComparison.Ordinal)
            || full.StartsWith(rootWithSeparator, StringComparison.Ordinal))
        {
            resolvedPath = full;
            return true;
        }

        resolvedPath = string.Empty;
        return false;
    }
}
