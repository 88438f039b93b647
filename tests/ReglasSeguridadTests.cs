/*
 * Exercises the security gate without a network. A fake connection stands in for a socket,
 * ListaDeOrigenes is checked on its own, and ControlDeAcceso is driven through admission, message
 * limits and the card-read lock on connections it has first admitted through Admitida.
 */
using Fleck;
using PelnoVan.Seguridad;
using static PelnoVan.Tests.Entorno;

namespace PelnoVan.Tests;

/// <summary>The rules that admit connections, messages and reads.</summary>
public class ReglasSeguridadTests
{
    /// <summary>
    /// Fake connection whose Origin is the one given and whose ConnectionInfo is itself. Send and
    /// Close do nothing, and each instance gets its own Guid, so two fakes with the same origin
    /// still count as two clients.
    /// </summary>
    private sealed class Conexion(string origen) : IWebSocketConnection, IWebSocketConnectionInfo
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Origin => origen;
        public IWebSocketConnectionInfo ConnectionInfo => this;
        public Action OnOpen { get; set; }
        public Action OnClose { get; set; }
        public Action<string> OnMessage { get; set; }
        public Task Send(string message) => Task.CompletedTask;
        public void Close() { }
    }

    private static Conexion Admitida(ControlDeAcceso control)
    {
        var conexion = new Conexion("http://localhost:3000");
        Assert.Null(control.MotivoParaRechazar(conexion));
        return conexion;
    }

    [Fact]
    public void ListaDeOrigenesComparaEsquemaAnfitrionYPuertoYDescartaLasEntradasMalEscritas()
    {
        // These are an entry with a path, one with another scheme, one with a wildcard not in
        // first place, and one with a port above 65535. The list is expected to drop each of them
        // and keep them, in this order, in Descartados.
        string[] malEscritas = ["https://pagina.example/ruta", "ftp://pagina.example", "https://a.*.example", "http://localhost:99999"];
        var lista = new ListaDeOrigenes(["https://pagina.example", "https://*.brirenex.example", "http://localhost:3000", .. malEscritas]);

        Assert.True(lista.Admite("https://PAGINA.example:443"));
        Assert.False(lista.Admite("http://pagina.example"));
        Assert.False(lista.Admite("https://pagina.example:8443"));
        // The wildcard needs at least one label before the base and a dot boundary. The bare base
        // and a name that merely ends in its text are both refused.
        Assert.True(lista.Admite("https://a.b.brirenex.example"));
        Assert.False(lista.Admite("https://brirenex.example"));
        Assert.False(lista.Admite("https://eviltmsbrirenex.example"));
        Assert.True(lista.Admite("http://localhost:3000"));
        Assert.False(lista.Admite("null"));
        Assert.Equal(malEscritas, lista.Descartados);
    }

    [Fact]
    public void AdmiteConexionesSinOrigenSoloSiSePermiteYHastaElMaximoDeClientes()
    {
        var control = new ControlDeAcceso(new OpcionesSeguridad { MaximoClientes = 2 }, Log);

        Assert.Equal("la conexión no declara origen", control.MotivoParaRechazar(new Conexion(null)));
        Assert.StartsWith("origen no autorizado", control.MotivoParaRechazar(new Conexion("https://eviltms.example")));
        Conexion primera = Admitida(control);
        Admitida(control);
        Assert.StartsWith("se ha alcanzado el máximo", control.MotivoParaRechazar(new Conexion("http://localhost:3000")));
        control.Olvidar(primera);
        Admitida(control);

        var sinOrigen = new ControlDeAcceso(new OpcionesSeguridad { PermitirClientesSinOrigen = true }, Log);
        // A blank origin counts as no origin, and this option lets that through.
        Assert.Null(sinOrigen.MotivoParaRechazar(new Conexion(" ")));
    }

    [Fact]
    public void LimitaLosMensajesPorBytesUtf8YPorMinuto()
    {
        var control = new ControlDeAcceso(new OpcionesSeguridad { MaximoBytesPorMensaje = 10, MaximoMensajesPorMinuto = 3 }, Log);
        Conexion conexion = Admitida(control);

        // Each ñ is two UTF-8 bytes: five make exactly the 10-byte limit, and six make 12 and are
        // refused. The refused message does not count toward the three a minute, because "2" and
        // "3" still pass before "4" is turned away.
        Assert.True(control.AdmiteMensaje(conexion, "ñññññ", out _));
        Assert.False(control.AdmiteMensaje(conexion, "ññññññ", out string motivo));
        Assert.StartsWith("mensaje de 12 bytes", motivo);
        Assert.True(control.AdmiteMensaje(conexion, "2", out _));
        Assert.True(control.AdmiteMensaje(conexion, "3", out _));
        Assert.False(control.AdmiteMensaje(conexion, "4", out motivo));
        Assert.Equal("más de 3 mensajes en un minuto", motivo);
        Assert.False(control.AdmiteMensaje(new Conexion("http://localhost:3000"), "x", out motivo));
        Assert.Equal(string.Empty, motivo);
    }

    [Fact]
    public void ImponeLaEsperaEntreLecturasYUnaSolaLecturaALaVez()
    {
        var control = new ControlDeAcceso(new OpcionesSeguridad { SegundosEntreLecturas = 60 }, Log);
        Conexion una = Admitida(control), otra = Admitida(control), tercera = Admitida(control);

        // Only one read runs at a time across all connections until LiberarLectura is called. The
        // 60-second wait then binds only the connection that read, so tercera may read while una
        // must wait.
        Assert.Null(control.MotivoParaNoLeer(una));
        Assert.Equal("Ya hay una lectura de tarjeta en curso", control.MotivoParaNoLeer(otra));
        control.LiberarLectura();
        Assert.Equal("Espere unos segundos antes de volver a leer la tarjeta", control.MotivoParaNoLeer(una));
        Assert.Null(control.MotivoParaNoLeer(tercera));
    }
}
