namespace Seed.API.Features.Filesystem;

/// <summary>Limites para ejecuciones con captura de salida</summary>
internal static class CapturedRunLimits
{
    /// <summary>Tiempo maximo de ejecucion en segundos</summary>
    public const int TimeoutSeconds = 15;

    private const int MaxOutputChars = 20000;

    /// <summary>
    /// Keeps the first 20000 chars plus a marker, so output can exceed the cap by the marker's
    /// length.
    /// </summary>
    public static string Truncate(string text) => text.Length <= MaxOutputChars
        ? text
        : text[..MaxOutputChars] + "\n... (salida cortada)";
}

/// <summary>Limites para escritura de archivos</summary>
internal static class FileEditingLimits
{
    /// <summary>Tamano maximo permitido al escribir un archivo</summary>
    public const int MaxFileSizeBytes = 2 * 1024 * 1024;

    private const char ByteOrderMarkChar = '\uFEFF';

    public static string DecodeUtf8WithoutBom(byte[] bytes)
    {
        var text = System.Text.Encoding.UTF8.GetString(bytes);
        // GetString keeps a leading BOM as U+FEFF.
        return text.Length > 0 && text[0] == ByteOrderMarkChar ? text[1..] : text;
    }

    public static bool LooksBinary(byte[] bytes)
    {
        // Any zero byte in the first 8000 bytes marks the data as binary; empty input counts as
        // text.
        var sample = Math.Min(bytes.Length, 8000);
        for (var i = 0; i < sample; i++)
        {
            if (bytes[i] == 0)
            {
                return true;
            }
        }

        return false;
    }

    public static readonly System.Text.UTF8Encoding Utf8NoBom = new(false);
}
