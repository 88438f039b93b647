namespace PelnoVan.Tacografo;

/// <summary>
/// Tipo de tarjeta o equipo de un tacógrafo digital.
/// </summary>
public enum TipoTarjeta
{
    Reservado = 0,
    Conductor = 1,
    Taller = 2,
    Control = 3,
    Empresa = 4,
    Fabricacion = 5,
    UnidadVehiculo = 6,
    SensorMovimiento = 7,
    /// <summary>
    /// Desconocido uses 0xff, well outside the contiguous 0–7 values above.
    /// </summary>
    Desconocido = 0xff,
}
