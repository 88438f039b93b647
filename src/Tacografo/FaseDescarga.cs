namespace PelnoVan.Tacografo;

/// <summary>
/// Las etapas por las que pasa una descarga, tal y como se comunican al cliente.
/// </summary>
public static class FaseDescarga
{
    /// <summary>Se identifica la tarjeta antes de descargarla.</summary>
    public const string Identificando = "identificando";

    /// <summary>Se está bajando el fichero.</summary>
    public const string Descargando = "descargando";

    /// <summary>Descargado; ahora se registran los datos.</summary>
    public const string Registrando = "registrando";

    /// <summary>Terminado.</summary>
    public const string Completado = "completado";
}
