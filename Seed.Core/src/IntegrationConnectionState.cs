namespace Seed.Core;

/// <summary>
/// Flujo de vida de una integracion: Instalado -> Registrado -> Conectado
/// -> Sincronizado -> Actualizando -> Suspendido -> Error -> Deshabilitado.
/// </summary>
public enum IntegrationConnectionState
{
    /// <summary>
    /// Numbering starts at 1, so default(IntegrationConnectionState) is 0 and matches no named
    /// state.
    /// </summary>
    Installed = 1,
    Registered,
    Connected,
    Synchronized,
    Updating,
    Suspended,
    Error,
    Disabled
}
