namespace PelnoVan.Tacografo;

/// <summary>
/// Progreso de la descarga: fase, paso actual sobre el total y detalle opcional.
/// </summary>
public sealed record ProgresoDescarga(
    string Fase,
    int Paso,
    int Total,
    string? Detalle = null,
    string? Descripcion = null);
