namespace PelnoVan.Tacografo;

public sealed class OpcionesTacografo
{
    /// <summary>
    /// Name of the configuration section these options bind from.
    /// </summary>
    public const string Seccion = "Tacografo";

    /// <summary>
    /// Por defecto la descarga de una tarjeta de taller no está permitida.
    /// </summary>
    public bool PermitirTarjetaTaller { get; set; }

    /// <summary>
    /// Si se deja constancia de la descarga en la propia tarjeta.
    /// </summary>
    public bool RegistrarDescargaEnTarjeta { get; set; } = true;
}
