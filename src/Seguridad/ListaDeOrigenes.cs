using System;
using System.Collections.Generic;
using System.Linq;

namespace PelnoVan.Seguridad;

/// <summary>
/// Orígenes que pueden hablar con el servicio.
///
/// Cada entrada se normaliza como esquema://anfitrión[:puerto], sin ruta ni barra
/// final, y la comparación con el origen recibido es exacta.
/// </summary>
public sealed class ListaDeOrigenes
{
    private readonly List<Patron> _patrones = [];

    public ListaDeOrigenes(IEnumerable<string> patrones)
    {
        var rechazados = new List<string>();

        // A null list is treated as empty, and invalid entries go to Descartados instead of
        // stopping construction.
        foreach (var bruto in patrones ?? [])
        {
            var patron = Interpretar(bruto);
            if (patron is null)
            {
                rechazados.Add(bruto);
                continue;
            }

            _patrones.Add(patron);
        }

        Descartados = rechazados;
    }

    /// <summary>Entradas que no supieron interpretarse como origen.</summary>
    public IReadOnlyList<string> Descartados { get; }

    public int Admitidos => _patrones.Count;

    /// <summary>
    /// Patrones tal y como se han entendido, para mostrarlos por consola y que se
    /// pueda comprobar de un vistazo qué acepta el servicio.
    /// </summary>
    public IEnumerable<string> Normalizados =>
        _patrones.Select(p => $"{p.Esquema}://{(p.Comodin ? "*." : string.Empty)}{p.Anfitrion}:{p.Puerto}");

    /// <summary>
    /// Comprueba un origen real. Sin cabecera Origin no hay origen que valorar, así
    /// que la decisión sobre esas conexiones se toma en otro sitio, no aquí.
    /// </summary>
    public bool Admite(string? origen)
    {
        if (string.IsNullOrWhiteSpace(origen))
        {
            return false;
        }

        // Un cliente que envía "Origin: null" desde una página aislada no puede
        // acreditar nada; se trata igual que si no hubiera cabecera.
        if (string.Equals(origen, "null", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!Uri.TryCreate(origen, UriKind.Absolute, out var uri))
        {
            return false;
        }

        foreach (var patron in _patrones)
        {
            if (!string.Equals(uri.Scheme, patron.Esquema, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (uri.Port != patron.Puerto)
            {
                continue;
            }

            if (Encaja(uri.Host, patron))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// For "*.brirenex.example", "a.b.brirenex.example" matches, but "brirenex.example" and "eviltms.example" do
    /// not.
    /// </summary>
    private static bool Encaja(string anfitrion, Patron patron)
    {
        if (!patron.Comodin)
        {
            return string.Equals(anfitrion, patron.Anfitrion, StringComparison.OrdinalIgnoreCase);
        }

        // Un comodín acepta cualquier subdominio, por profundo que sea, pero no la
        // raíz ni un sufijo engañoso que no acabe en "." seguido del dominio.
        return anfitrion.Length > patron.Anfitrion.Length + 1
            && anfitrion.EndsWith("." + patron.Anfitrion, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Interpreta una entrada de configuración. Devuelve null si no es un origen
    /// válido, y quien llama decide qué hacer con ella, en vez de aceptar en
    /// silencio algo mal escrito.
    /// </summary>
    private static Patron? Interpretar(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return null;
        }

        var t = texto.Trim().TrimEnd('/');

        var separador = t.IndexOf("://", StringComparison.Ordinal);
        if (separador <= 0)
        {
            return null;
        }

        var esquema = t[..separador];
        if (!string.Equals(esquema, "http", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(esquema, "https", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var resto = t[(separador + 3)..];
        // A path, query, fragment, user info or backslash means the entry is not a bare origin.
        if (resto.Length == 0 || resto.IndexOfAny(['/', '?', '#', '@', '\\']) >= 0)
        {
            return null;
        }

        var puertoPorDefecto = string.Equals(esquema, "https", StringComparison.OrdinalIgnoreCase) ? 443 : 80;
        var puerto = puertoPorDefecto;

        var dosPuntos = resto.LastIndexOf(':');
        if (dosPuntos >= 0)
        {
            if (!int.TryParse(resto[(dosPuntos + 1)..], out puerto) || puerto is < 1 or > 65535)
            {
                return null;
            }

            resto = resto[..dosPuntos];
        }

        var comodin = resto.StartsWith("*.", StringComparison.Ordinal);
        if (comodin)
        {
            resto = resto[2..];
        }

        // A "*" anywhere other than a leading "*." label is rejected.
        if (resto.Length == 0 || resto.Contains('*'))
        {
            return null;
        }

        // Only the scheme is lowercased; host comparison is case-insensitive anyway.
        return new Patron(esquema.ToLowerInvariant(), resto, puerto, comodin);
    }

    private sealed record Patron(string Esquema, string Anfitrion, int Puerto, bool Comodin);
}
