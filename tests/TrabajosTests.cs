/*
 * Runs each job end to end, through the built program or the parts it joins. The jobs are startup
 * from command-line settings and its log, refusal of a disallowed origin, service install with a
 * stub sc.exe, voucher redemption against a local API, and a full card download into a TGD. Leer
 * checks the order of one read's progress replies and returns the TGD parsed into blocks.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using PelnoVan.Seguridad;
using PelnoVan.Tacografo;
using static PelnoVan.Tests.Entorno;

namespace PelnoVan.Tests;

/// <summary>One test a job, through the built program or its parts as Program.cs joins them.</summary>
public class TrabajosTests
{
    [Fact]
    public async Task ArrancaConLosAjustesDeLaLineaDeOrdenesYEscucha()
    {
        int puerto = PuertoLibre();
        // Settings are passed as command-line arguments in configuration-key form, and the client
        // connects with the one origin this run allows.
        using var servicio = Servicio($"--Seguridad:Puerto={puerto}", "--Seguridad:OrigenesPermitidos:0=http://pagina.example:8080");
        using var cliente = await Conectar(puerto, "http://pagina.example:8080");
        await Enviar(cliente, "no es una petición");

        Assert.Equal("La petición no es válida", (await Recibir(cliente))!.Value.GetProperty("mensaje").GetString());
        // The log sits at the path Program.RutaDeLog derives from the executable's folder.
        string log = Program.RutaDeLog(Path.GetDirectoryName(Ejecutable));
        Assert.Contains($"Escuchando en ws://127.0.0.1:{puerto}", File.ReadAllText(log));

        // With the port held by another program the service runs on and says it could not listen.
        int ocupado = PuertoLibre();
        using var ocupante = new TcpListener(IPAddress.Loopback, ocupado);
        ocupante.Start();
        using var sinPuerto = Servicio($"--Seguridad:Puerto={ocupado}");
        Esperar(() => Assert.Contains($"[ERROR] No se ha podido escuchar en ws://127.0.0.1:{ocupado}", sinPuerto.Salida));
    }

    [Fact]
    public async Task CierraLaConexionDeUnOrigenNoPermitido()
    {
        int puerto = PuertoLibre();
        using var servicio = Servicio($"--Seguridad:Puerto={puerto}");
        using var cliente = await Conectar(puerto, "https://eviltms.example");

        // A null reply means the socket was closed without an answer.
        Assert.Null(await Recibir(cliente));
    }

    [Fact]
    public void InstalaYDesinstalaElServicio()
    {
        string estado = Path.GetTempFileName();
        // Puts the stub directory first on PATH, joined with ':', so the program finds the stub
        // sc.exe. SC_ESTADO points the stub at a temporary file, which is expected to be empty
        // after uninstall.
        var entorno = new[] { ("PATH", Path.Combine(Raiz, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH")), ("SC_ESTADO", estado) };
        int Ejecutar(params string[] argumentos) => Iniciar(Ejecutable, argumentos, entorno).Terminar().Codigo;

        Assert.Equal(0, Ejecutar("--install"));
        Assert.NotEqual(0, Ejecutar("--install"));
        string consulta = Iniciar(Path.Combine(Raiz, "stubs", "sc.exe"), ["query", "PelnoVan"], entorno).Terminar().Salida;
        Assert.Equal(0, Ejecutar("--uninstall"));

        Assert.Contains("RUNNING", consulta);
        Assert.Contains($"BINARY_PATH_NAME   : {Ejecutable}", consulta);
        Assert.Equal(string.Empty, File.ReadAllText(estado));
    }

    [Fact]
    public void CanjeaCadaValeUnaSolaVezContraUnaApiPermitida()
    {
        int puertoApi = PuertoLibre();
        // The 129-character voucher is known to the API, yet its form alone gets it refused.
        using var api = ApiVales(puertoApi, "vale-1", "vale-2", new string('v', 129));
        using var canjeador = new CanjeadorDeVales(new OpcionesSeguridad { ApisPermitidas = [$"http://localhost:{puertoApi}"] }, Log);
        string permitida = $"http://localhost:{puertoApi}";

        Assert.Null(canjeador.MotivoParaNoAutorizar("vale-1", permitida));
        Assert.NotNull(canjeador.MotivoParaNoAutorizar("vale-1", permitida));
        // Refused before any call: the voucher of the wrong form, and a known voucher sent to an API
        // that is not allowed, which is then still there to redeem.
        Assert.NotNull(canjeador.MotivoParaNoAutorizar(new string('v', 129), permitida));
        Assert.NotNull(canjeador.MotivoParaNoAutorizar("vale-2", $"http://127.0.0.1:{puertoApi}"));
        Assert.Null(canjeador.MotivoParaNoAutorizar("vale-2", permitida + "/otra/ruta"));
    }

    [Fact]
    public async Task DescargaLaTarjetaEnUnTgdYRegistraLaDescarga()
    {
        int puerto = PuertoLibre(), puertoApi = PuertoLibre();
        using var tarjeta = TarjetaConductor();
        using var api = ApiVales(puertoApi, "vale-1", "vale-2");
        using var servicio = Servicio($"--Seguridad:Puerto={puerto}", $"--Seguridad:ApisPermitidas:0=http://localhost:{puertoApi}",
            "--Seguridad:SegundosEntreLecturas=0");
        using var cliente = await Conectar(puerto);

        List<BloqueTarjeta> primera = await Leer(cliente, "vale-1", puertoApi);
        List<BloqueTarjeta> segunda = await Leer(cliente, "vale-2", puertoApi);

        // The .TGD holds exactly the card's files, in the order of its structure, each signed one
        // followed by its signature.
        JsonElement conductor = Conductor;
        var esperados = new List<(ushort, byte, string, int)>();
        // Generation 1 blocks use types 0 and 1, generation 2 types 2 and 3. Each application
        // lists MF 0002 and 0005 first, then every applicable file. Each signed file is followed
        // by a block of type tipo + 1 whose length, the only thing checked, is the application's
        // signature length.
        foreach (var (aplicacion, estructura, tipo) in new[] { (0, EstructuraTarjeta.Generacion1, 0), (1, EstructuraTarjeta.Generacion2, 2) })
        {
            JsonElement app = conductor.GetProperty("aplicaciones")[aplicacion];
            JsonElement ficheros = app.GetProperty("ficheros");
            esperados.Add((0x0002, (byte)tipo, conductor.GetProperty("ficheros").GetProperty("0002").GetString(), 0));
            esperados.Add((0x0005, (byte)tipo, conductor.GetProperty("ficheros").GetProperty("0005").GetString(), 0));
            foreach (DescriptorEf ef in EstructuraTarjeta.Aplicables(estructura, TipoTarjeta.Conductor, VersionEstructura.Version2))
            {
                esperados.Add((ef.Fid, (byte)tipo, ficheros.GetProperty(ef.Fid.ToString("X4")).GetString(), 0));
                if (ef.Firmado) esperados.Add((ef.Fid, (byte)(tipo + 1), null, app.GetProperty("longitudFirma").GetInt32()));
            }
        }
        Assert.Equal(esperados.Count, primera.Count);
        for (int i = 0; i < esperados.Count; i++)
        {
            var (fid, tipo, datos, firma) = esperados[i];
            Assert.Equal((fid, tipo), (primera[i].Fid, primera[i].Tipo));
            if (datos != null) Assert.Equal(datos, Convert.ToHexString(primera[i].Datos));
            else Assert.Equal(firma, primera[i].Datos.Length);
        }

        // The second read shows, in 050E of each generation, the date the first one wrote.
        long ahora = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        foreach (var bloque in segunda.Where(b => b.Fid == 0x050E && b.Tipo is 0 or 2))
        {
            // The first four bytes of 050E are read as a big-endian Unix time in seconds, which
            // the first read must have written within the last minute.
            long fecha = (long)bloque.Datos[0] << 24 | (long)bloque.Datos[1] << 16 | (long)bloque.Datos[2] << 8 | bloque.Datos[3];
            Assert.InRange(fecha, ahora - 60, ahora);
        }
        // Ensures the loop above checked something: exactly one such block per generation.
        Assert.Equal(2, segunda.Count(b => b.Fid == 0x050E && b.Tipo is 0 or 2));
    }

    /// <summary>One read: the replies run identificando, descargando 1…N of N, tgd, registrando, completado.</summary>
    private static async Task<List<BloqueTarjeta>> Leer(System.Net.WebSockets.ClientWebSocket cliente, string vale, int puertoApi)
    {
        // The four fixed phases leave respuestas.Count - 4 descargando steps. For example, 20
        // replies give steps 1 to 16 of 16.
        List<JsonElement> respuestas = await Lectura(cliente, vale, puertoApi);
        Assert.Equal("identificando", Fase(respuestas[0]));
        int total = respuestas.Count - 4;
        for (int paso = 1; paso <= total; paso++)
        {
            Assert.Equal("descargando", Fase(respuestas[paso]));
            Assert.Equal((paso, total), (respuestas[paso].GetProperty("paso").GetInt32(), respuestas[paso].GetProperty("total").GetInt32()));
        }
        Assert.Equal(["tgd", "registrando", "completado"], respuestas[^3..].Select(Fase));
        // The TGD reply is third from the end, and its base64 datos are parsed back into blocks by
        // Bloques.
        JsonElement tgd = respuestas[^3];
        Assert.Equal("D000000123456701", tgd.GetProperty("numeroTarjeta").GetString());
        Assert.Equal("G2V2", tgd.GetProperty("version").GetString());
        return Bloques(tgd.GetProperty("datos").GetBytesFromBase64());
    }
}
