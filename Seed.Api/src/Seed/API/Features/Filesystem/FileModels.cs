namespace Seed.API.Features.Filesystem;

/// <summary>Una entrada de un archivo o carpeta</summary>
internal sealed record FileTreeEntry(
    string Name,
    string Path,
    bool IsDirectory,
    long? SizeBytes);

/// <summary>Respuesta con el listado de una ruta</summary>
internal sealed record FileTreeResponse(
    string Path,
    IReadOnlyCollection<FileTreeEntry> Entries);

/// <summary>Respuesta al leer el contenido de un archivo</summary>
internal sealed record FileContentResponse(
    string Path,
    string Content);

/// <summary>Peticion para escribir un archivo</summary>
internal sealed record FileContentRequest(
    string Path,
    string Content);

/// <summary>Respuesta tras escribir un archivo</summary>
internal sealed record FileWriteResponse(
    string Path,
    long SizeBytes);
