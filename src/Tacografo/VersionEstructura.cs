namespace PelnoVan.Tacografo;

/// <summary>
/// Versión de estructura de los datos de la tarjeta.
/// </summary>
public enum VersionEstructura
{
    NoAplica = 0,
    Version1 = 1,
    Version2 = 2,
    /// <summary>
    /// Desconocida uses 0xff, well outside the contiguous 0–2 values above.
    /// </summary>
    Desconocida = 0xff,
}
