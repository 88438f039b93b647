/*
 * Holds what card detection found: the generations present, the card type, the structure version
 * and the raw bytes read. From these it derives a short version label and a readable description.
 */
namespace PelnoVan.Tacografo;

/// <summary>
/// Qué aplicaciones de tacógrafo declara la tarjeta y cuál es el perfil del titular.
/// </summary>
public sealed class PerfilTarjeta
{
    public bool TieneGeneracion1 { get; init; }
    public bool TieneGeneracion2 { get; init; }
    public TipoTarjeta Tipo { get; init; } = TipoTarjeta.Desconocido;
    public VersionEstructura Version { get; init; }
    public bool EsConductor => Tipo == TipoTarjeta.Conductor;
    public bool EsTaller => Tipo == TipoTarjeta.Taller;

    public bool ContieneDatosDeConductor => EsConductor || EsTaller;

    public byte[] EfIcc { get; init; }
    public byte[] EfIc { get; init; }
    public byte[] ApplicationIdentificationG1 { get; init; }
    public byte[] ApplicationIdentificationG2 { get; init; }

    /// <summary>
    /// Generation 2 takes precedence: a card with both generations and Version2 gives "G2V2", and a
    /// card with neither gives null.
    /// </summary>
    public string EtiquetaVersion => TieneGeneracion2
        ? Version switch
        {
            VersionEstructura.Version1 => "G2V1",
            VersionEstructura.Version2 => "G2V2",
            _ => "G2",
        }
        : TieneGeneracion1 ? "G1" : null;

    public string Descripcion()
    {
        string generaciones = (TieneGeneracion1, TieneGeneracion2) switch
        {
            (true, true) => "G1+G2",
            (true, false) => "solo G1",
            (false, true) => "solo G2",
            _ => "ninguna aplicación de tacógrafo",
        };
        // Only Desconocida adds an explanation, and any value not listed adds nothing. The result
        // reads, for example, "tarjeta de Conductor, G1+G2 V2".
        string version = Version switch
        {
            VersionEstructura.Version1 => " V1",
            VersionEstructura.Version2 => " V2",
            VersionEstructura.Desconocida => " (versión de estructura no reconocida)",
            _ => string.Empty,
        };
        return $"tarjeta de {Tipo}, {generaciones}{version}";
    }
}
