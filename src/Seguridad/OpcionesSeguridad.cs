namespace PelnoVan.Seguridad;

/// <summary>
/// Sección <c>Seguridad</c> de appsettings.json: el único sitio donde se decide
/// quién puede hablar con el servicio y con cuánto margen, sin tocar el código.
///
/// Los valores que declaran una inicialización son también el respaldo si la
/// sección no aparece en la configuración.
/// </summary>
public sealed class OpcionesSeguridad
{
    /// <summary>Nombre de la sección bajo la que se lee.</summary>
    public const string Seccion = "Seguridad";

    /// <summary>Puerto TCP por el que escucha el WebSocket.</summary>
    public int Puerto { get; set; } = 28080;

    /// <summary>
    /// Orígenes admitidos en la cabecera <c>Origin</c>, al estilo de CORS:
    /// <c>esquema://anfitrión[:puerto]</c>, sin ruta. Admite un comodín de
    /// subdominio con <c>*.</c> al principio del anfitrión.
    /// </summary>
    public string[] OrigenesPermitidos { get; set; } =
    [
        "http://localhost:3000",
        "http://127.0.0.1:3000",
        "https://brirenex.example",
        "https://*.brirenex.example",
    ];

    /// <summary>
    /// Permite que un cliente conecte <strong>sin</strong> cabecera Origin.
    /// <strong>Valor por defecto: false</strong>.
    /// </summary>
    public bool PermitirClientesSinOrigen { get; set; }

    /// <summary>Clientes que pueden estar conectados a la vez.</summary>
    public int MaximoClientes { get; set; } = 8;

    /// <summary>Longitud máxima de un mensaje entrante, en bytes.</summary>
    public int MaximoBytesPorMensaje { get; set; } = 4096;

    /// <summary>Mensajes aceptados por minuto y cliente.</summary>
    public int MaximoMensajesPorMinuto { get; set; } = 120;

    /// <summary>Tiempo máximo, en segundos, de espera al canjear el vale de lectura.</summary>
    public int SegundosDeEsperaDelCanje { get; set; } = 10;

    /// <summary>Pausa mínima entre dos lecturas de un mismo cliente.</summary>
    public int SegundosEntreLecturas { get; set; } = 3;

    /// <summary>
    /// Exige que cada lectura lleve un vale de un solo uso emitido por una de las
    /// <see cref="ApisPermitidas"/>. <strong>Valor por defecto: true.</strong>
    /// </summary>
    public bool ExigirVale { get; set; } = true;

    /// <summary>
    /// APIs de las que este servicio reconoce los vales de lectura. Admiten
    /// <c>*.</c> inicial, al estilo de <see cref="OrigenesPermitidos"/>.
    /// </summary>
    public string[] ApisPermitidas { get; set; } =
    [
        "https://localhost:44365",
        "https://api.brirenex.example",
        "https://*.brirenex.example",
    ];
}
