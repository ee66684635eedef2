namespace Seed.Core;

/// <summary>
/// Clases de memoria que Seed debe distinguir para no mezclar hechos,
/// opiniones, datos sensibles y experiencias temporales.
/// </summary>
public enum MemoryKind
{
    /// <summary>
    /// Temporal is value 0, so an unset kind reads as Temporal.
    /// </summary>
    Temporal,
    Official,
    Suggested,
    Confidential,
    Company,
    User,
    Process,
    Experience
}
