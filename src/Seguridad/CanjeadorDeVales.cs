using System.Net.Http.Json;
using System.Text.Json;

namespace PelnoVan.Seguridad;

/// <summary>
/// Comprueba que una lectura de tarjeta viene pedida por BRIRENEX y canjea el vale contra la misma API
/// que lo ha emitido. La petición trae el vale junto a la dirección de la API.
/// </summary>
public sealed class CanjeadorDeVales : IDisposable
{
    /// <summary>Ruta del canje en la API de BRIRENEX.</summary>
    private const string RutaDelCanje = "F000000/CanjearValeLectorTarjetas";

    /// <summary>Longitud máxima, en caracteres, que se acepta para un vale.</summary>
    private const int MaximaLongitudDelVale = 128;

    private readonly OpcionesSeguridad _opciones;
    private readonly ListaDeOrigenes _apis;
    private readonly SafeFileLogger _log;
    private readonly HttpClient _http;

    public CanjeadorDeVales(OpcionesSeguridad opciones, SafeFileLogger log)
    {
        _opciones = opciones;
        _log = log;
        _apis = new ListaDeOrigenes(opciones.ApisPermitidas);

        // El canje se hace siempre a la dirección literal de la API, nunca a lo que devuelva la
        // respuesta, pero se cierran también las redirecciones: así la configuración es la única
        // voz de quién recibe el vale.
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            // The configured timeout is clamped to between 1 and 60 seconds. For example, 0
            // becomes 1 second and 300 becomes 60 seconds.
            Timeout = TimeSpan.FromSeconds(Math.Clamp(opciones.SegundosDeEsperaDelCanje, 1, 60))
        };

        foreach (string descartado in _apis.Descartados)
        {
            _log.Warn($"Dirección de API mal escrita, no se aplicará: {descartado}");
        }

        if (!opciones.ExigirVale)
        {
            _log.Warn("ExigirVale está desactivado: se atenderán lecturas sin comprobar que las pide un usuario de BRIRENEX. No dejarlo así en producción");
            return;
        }

        if (_apis.Admitidos == 0)
        {
            _log.Warn("No hay ninguna dirección de API configurada: no se podrá canjear ningún vale y las lecturas se rechazarán");
            return;
        }

        _log.Info($"Direcciones de API admitidas: {string.Join(", ", _apis.Normalizados)}");
    }

    /// <summary>
    /// Devuelve <c>null</c> si la lectura viene autorizada por BRIRENEX, o el motivo para rechazarla.
    /// </summary>
    public string MotivoParaNoAutorizar(string vale, string direccionApi)
    {
        // With ExigirVale off, every read is authorised without looking at the voucher or the API
        // address.
        if (!_opciones.ExigirVale)
        {
            return null;
        }

        if (!EsValeConFormaValida(vale))
        {
            _log.Warn("Lectura rechazada: la petición no trae un vale con la forma esperada");
            return "La lectura no viene autorizada por BRIRENEX";
        }

        // The exchange always goes to an address built from the allowed list, never to the raw
        // address in the request.
        Uri destino = DireccionDeCanje(direccionApi);
        if (destino == null)
        {
            _log.Warn("Lectura rechazada: la dirección de API de la petición no está entre las admitidas");
            return "La lectura no viene autorizada por BRIRENEX";
        }

        if (!Canjear(destino, vale))
        {
            return "BRIRENEX no ha dado por buena la autorización de la lectura. Vuelva a intentarlo";
        }

        _log.Info("Vale canjeado correctamente: la lectura viene autorizada por BRIRENEX");
        return null;
    }

    private static bool EsValeConFormaValida(string vale)
    {
        // Only non-blank vouchers of at most 128 ASCII letters, digits, '-' or '_' pass. Anything
        // else is refused before any network call.
        if (string.IsNullOrWhiteSpace(vale) || vale.Length > MaximaLongitudDelVale)
        {
            return false;
        }

        foreach (char caracter in vale)
        {
            if (!char.IsAsciiLetterOrDigit(caracter) && caracter != '-' && caracter != '_')
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Convierte la dirección de API de la petición en la ruta de canje, validándola contra la
    /// lista permitida. Se toman solo esquema, host y puerto; cualquier camino que llegara en la
    /// URL se queda sin usar.
    /// </summary>
    private Uri DireccionDeCanje(string direccionApi)
    {
        if (string.IsNullOrWhiteSpace(direccionApi)
            || !Uri.TryCreate(direccionApi, UriKind.Absolute, out Uri destino)
            || destino.Scheme != Uri.UriSchemeHttps && destino.Scheme != Uri.UriSchemeHttp)
        {
            return null;
        }

        string apiNormalizada = $"{destino.Scheme}://{destino.Host}:{destino.Port}";
        if (!_apis.Admite(apiNormalizada))
        {
            return null;
        }

        // Any path, query or fragment in the request's address is dropped, and only the fixed
        // exchange path is appended.
        return new Uri(apiNormalizada + "/" + RutaDelCanje);
    }

    private bool Canjear(Uri direccion, string vale)
    {
        try
        {
            using HttpResponseMessage respuesta = _http.PostAsJsonAsync(direccion, new { vale })
                .GetAwaiter().GetResult();

            if (!respuesta.IsSuccessStatusCode)
            {
                _log.Warn($"El canje del vale no ha salido bien: la API ha contestado {(int)respuesta.StatusCode}");
                return false;
            }

            string cuerpo = respuesta.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            using JsonDocument documento = JsonDocument.Parse(cuerpo);
            // Only a JSON boolean true in "data" is accepted. The string "true", the number 1 or a
            // missing property all count as a refusal.
            bool aceptado = documento.RootElement.TryGetProperty("data", out JsonElement data)
                && data.ValueKind == JsonValueKind.True;
            if (!aceptado)
            {
                _log.Warn("El canje del vale no ha salido bien: la API no lo ha dado por bueno. Puede haber caducado o haberse usado ya");
            }

            return aceptado;
        }
        catch (Exception error)
        {
            _log.Error(error, "No se ha podido canjear el vale contra la API");
            return false;
        }
    }

    public void Dispose() => _http.Dispose();
}
