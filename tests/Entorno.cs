using System.Diagnostics;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using PCSC;
using PCSC.Iso7816;
using PelnoVan.Tacografo;

// Every test that reads a card shares the one virtual reader.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelnoVan.Tests;

/// <summary>
/// Starts the built service and the stand-ins of stubs/ as the README starts them.
/// </summary>
internal static class Entorno
{
    public static readonly string Raiz = BuscarRaiz();
    public static readonly SafeFileLogger Log = new(Path.Combine(Path.GetTempPath(), "pelnovan-pruebas.log"));

    /// <summary>The service built in the same configuration as the tests.</summary>
    public static string Ejecutable => Path.Combine(Raiz, "src", "bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0", "PelnoVan");

    private static string BuscarRaiz()
    {
        var carpeta = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(carpeta.FullName, "PelnoVan.slnx"))) carpeta = carpeta.Parent!;
        return carpeta.FullName;
    }

    public static Proceso Iniciar(string programa, IEnumerable<string> argumentos, params (string Nombre, string Valor)[] entorno)
    {
        var inicio = new ProcessStartInfo(programa, argumentos) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var (nombre, valor) in entorno) inicio.Environment[nombre] = valor;
        return new Proceso(Process.Start(inicio)!);
    }

    public static Proceso Servicio(params string[] ajustes)
    {
        int puerto = int.Parse(ajustes.First(a => a.StartsWith("--Seguridad:Puerto=")).Split('=')[1]);
        var servicio = Iniciar(Ejecutable, ajustes);
        EsperarPuerto(puerto);
        return servicio;
    }

    public static Proceso ApiVales(int puerto, params string[] vales)
    {
        var api = Iniciar("python3", [Path.Combine(Raiz, "stubs", "api_vales.py"), puerto.ToString(), .. vales]);
        EsperarPuerto(puerto);
        return api;
    }

    /// <summary>The virtual card with a description file, or with a description written for the test.</summary>
    public static Proceso Tarjeta(object descripcion)
    {
        string fichero = descripcion as string;
        if (fichero == null)
        {
            fichero = Path.GetTempFileName();
            File.WriteAllText(fichero, JsonSerializer.Serialize(descripcion));
        }
        var tarjeta = Iniciar("python3", [Path.Combine(Raiz, "stubs", "tarjeta_virtual.py"), fichero]);
        EsperarTarjeta();
        return tarjeta;
    }

    public static Proceso TarjetaConductor() => Tarjeta(Path.Combine(Raiz, "stubs", "tarjetas", "conductor.json"));

    public static JsonElement Conductor => JsonDocument.Parse(File.ReadAllText(Path.Combine(Raiz, "stubs", "tarjetas", "conductor.json"))).RootElement;

    /// <summary>A card description: MF files and, per application, AID, signature length and files.</summary>
    public static object Descripcion(Dictionary<string, string> mf, params (string Aid, int Firma, Dictionary<string, string> Ficheros)[] aplicaciones) =>
        new { ficheros = mf, aplicaciones = aplicaciones.Select(a => new { aid = a.Aid, longitudFirma = a.Firma, ficheros = a.Ficheros }) };

    public static T ConSesion<T>(Func<SesionTarjeta, T> uso)
    {
        using ISCardContext contexto = ContextFactory.Instance.Establish(SCardScope.System);
        using var sesion = new SesionTarjeta(contexto, contexto.GetReaders()[0], Log);
        return uso(sesion);
    }

    public static int PuertoLibre()
    {
        var escucha = new TcpListener(System.Net.IPAddress.Loopback, 0);
        escucha.Start();
        int puerto = ((System.Net.IPEndPoint)escucha.LocalEndpoint).Port;
        escucha.Stop();
        return puerto;
    }

    private static void EsperarPuerto(int puerto) => Esperar(() =>
    {
        using var cliente = new TcpClient();
        cliente.Connect("127.0.0.1", puerto);
    });

    /// <summary>pcscd takes a moment to see a card: waits until the card answers a SELECT of the MF.</summary>
    private static void EsperarTarjeta() => Esperar(() =>
    {
        using ISCardContext contexto = ContextFactory.Instance.Establish(SCardScope.System);
        using var lector = new IsoReader(contexto, contexto.GetReaders()[0], SCardShareMode.Shared, SCardProtocol.Any, false);
        var seleccion = new CommandApdu(IsoCase.Case1, lector.ActiveProtocol) { Instruction = InstructionCode.SelectFile };
        if (lector.Transmit(seleccion).SW1 != 0x90) throw new InvalidOperationException("La tarjeta aún no responde");
    });

    public static void Esperar(Action intento)
    {
        var reloj = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                intento();
                return;
            }
            catch (Exception) when (reloj.Elapsed < TimeSpan.FromSeconds(30))
            {
                Thread.Sleep(100);
            }
        }
    }

    public static async Task<ClientWebSocket> Conectar(int puerto, string origen = "http://localhost:3000")
    {
        var cliente = new ClientWebSocket();
        cliente.Options.SetRequestHeader("Origin", origen);
        await cliente.ConnectAsync(new Uri($"ws://127.0.0.1:{puerto}"), new CancellationTokenSource(10000).Token);
        return cliente;
    }

    public static Task Enviar(ClientWebSocket cliente, string texto) =>
        cliente.SendAsync(Encoding.UTF8.GetBytes(texto), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>The next reply, or null when the service closed the connection.</summary>
    public static async Task<JsonElement?> Recibir(ClientWebSocket cliente)
    {
        var mensaje = new MemoryStream();
        var bufer = new byte[65536];
        WebSocketReceiveResult recibido;
        do
        {
            recibido = await cliente.ReceiveAsync(bufer, new CancellationTokenSource(30000).Token);
            if (recibido.MessageType == WebSocketMessageType.Close) return null;
            mensaje.Write(bufer, 0, recibido.Count);
        } while (!recibido.EndOfMessage);
        return JsonDocument.Parse(mensaje.ToArray()).RootElement;
    }

    /// <summary>Sends a read request and gives the replies up to completado or an error.</summary>
    public static async Task<List<JsonElement>> Lectura(ClientWebSocket cliente, string vale, int puertoApi)
    {
        await Enviar(cliente, JsonSerializer.Serialize(new { vale, direccionApi = $"http://localhost:{puertoApi}" }));
        var respuestas = new List<JsonElement>();
        do respuestas.Add((await Recibir(cliente))!.Value);
        while (Fase(respuestas[^1]) is not ("completado" or "error"));
        return respuestas;
    }

    /// <summary>The fase of a progress message, else its tipo.</summary>
    public static string Fase(JsonElement respuesta) =>
        respuesta.TryGetProperty("fase", out JsonElement fase) ? fase.GetString() : respuesta.GetProperty("tipo").GetString();

    /// <summary>The blocks of a .TGD: three-byte tag, big-endian length and data.</summary>
    public static List<BloqueTarjeta> Bloques(byte[] tgd)
    {
        var bloques = new List<BloqueTarjeta>();
        for (int i = 0; i < tgd.Length;)
        {
            int longitud = tgd[i + 3] << 8 | tgd[i + 4];
            bloques.Add(new BloqueTarjeta((ushort)(tgd[i] << 8 | tgd[i + 1]), tgd[i + 2], tgd[(i + 5)..(i + 5 + longitud)]));
            i += 5 + longitud;
        }
        return bloques;
    }
}

/// <summary>A started program whose output is collected, so that a full pipe never blocks it.</summary>
internal sealed class Proceso : IDisposable
{
    private readonly Process _proceso;
    private readonly StringBuilder _salida = new();

    public Proceso(Process proceso)
    {
        _proceso = proceso;
        proceso.OutputDataReceived += (_, e) => { lock (_salida) _salida.AppendLine(e.Data); };
        proceso.ErrorDataReceived += (_, e) => { lock (_salida) _salida.AppendLine(e.Data); };
        proceso.BeginOutputReadLine();
        proceso.BeginErrorReadLine();
    }

    /// <summary>What the program has written so far.</summary>
    public string Salida
    {
        get { lock (_salida) return _salida.ToString(); }
    }

    /// <summary>Waits for the program to end and gives its exit code and output.</summary>
    public (int Codigo, string Salida) Terminar()
    {
        _proceso.WaitForExit();
        lock (_salida) return (_proceso.ExitCode, _salida.ToString());
    }

    public void Dispose()
    {
        if (!_proceso.HasExited) _proceso.Kill(true);
        _proceso.WaitForExit();
        _proceso.Dispose();
    }
}
