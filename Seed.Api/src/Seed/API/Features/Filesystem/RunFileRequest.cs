namespace Seed.API.Features.Filesystem;

/// <summary>Peticion para ejecutar el script de un archivo del disco compartido</summary>
internal sealed record RunFileRequest(
    string Path);
