// Stands in for Fleck: only the members PelnoVan calls. A real WebSocket server over TCP, built on the
// framework's TcpListener, with the opening handshake of RFC 6455 made here and the framing left to the
// framework's WebSocket, so that a browser or any WebSocket client can connect.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;

namespace Fleck;

public interface IWebSocketConnectionInfo
{
    Guid Id { get; }
    /// <summary>The handshake's Origin header; null when the client sent none.</summary>
    string Origin { get; }
}

public interface IWebSocketConnection
{
    IWebSocketConnectionInfo ConnectionInfo { get; }
    Action OnOpen { get; set; }
    Action OnClose { get; set; }
    Action<string> OnMessage { get; set; }
    Task Send(string message);
    void Close();
}

public sealed class WebSocketServer(string location) : IDisposable
{
    private const string GuidWebSocket = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

    private readonly Uri _direccion = new(location);
    private TcpListener _listener;
    private volatile bool _detenido;

    /// <summary>For each new connection runs <paramref name="config"/>, then OnOpen.</summary>
    public void Start(Action<IWebSocketConnection> config)
    {
        _listener = new TcpListener(IPAddress.Parse(_direccion.Host), _direccion.Port);
        _listener.Start();
        _ = Aceptar(config);
    }

    private async Task Aceptar(Action<IWebSocketConnection> config)
    {
        while (true)
        {
            TcpClient cliente;
            try
            {
                cliente = await _listener.AcceptTcpClientAsync();
            }
            catch (Exception) when (_detenido)
            {
                return;
            }
            _ = Atender(cliente, config);
        }
    }

    private static async Task Atender(TcpClient cliente, Action<IWebSocketConnection> config)
    {
        using TcpClient conexionTcp = cliente;
        NetworkStream flujo = conexionTcp.GetStream();
        Dictionary<string, string> cabeceras = await LeerCabeceras(flujo);
        if (cabeceras == null || !cabeceras.TryGetValue("Sec-WebSocket-Key", out string clave))
        {
            await flujo.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\n\r\n"));
            return;
        }
        string aceptacion = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(clave + GuidWebSocket)));
        await flujo.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\n"
            + $"Connection: Upgrade\r\nSec-WebSocket-Accept: {aceptacion}\r\n\r\n"));
        string origen = cabeceras.GetValueOrDefault("Origin");
        WebSocket socket = WebSocket.CreateFromStream(flujo, new WebSocketCreationOptions { IsServer = true });
        var conexion = new WebSocketConnection(socket, new WebSocketConnectionInfo(Guid.NewGuid(), origen));
        config(conexion);
        await conexion.Servir();
    }

    /// <summary>
    /// The request's header lines up to the empty line, read a byte at a time so that nothing after
    /// them is taken from the stream; null when the client closes first.
    /// </summary>
    private static async Task<Dictionary<string, string>> LeerCabeceras(NetworkStream flujo)
    {
        var cabeceras = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var linea = new StringBuilder();
        byte[] octeto = new byte[1];
        bool primera = true;
        while (await flujo.ReadAsync(octeto) == 1)
        {
            if (octeto[0] != '\n')
            {
                if (octeto[0] != '\r') linea.Append((char)octeto[0]);
                continue;
            }
            if (linea.Length == 0) return cabeceras;
            string texto = linea.ToString();
            int dosPuntos = texto.IndexOf(':');
            // The first line is the request line, not a header.
            if (!primera && dosPuntos > 0) cabeceras[texto[..dosPuntos].Trim()] = texto[(dosPuntos + 1)..].Trim();
            primera = false;
            linea.Clear();
        }
        return null;
    }

    public void Dispose()
    {
        _detenido = true;
        _listener?.Stop();
    }
}

internal sealed record WebSocketConnectionInfo(Guid Id, string Origin) : IWebSocketConnectionInfo;

internal sealed class WebSocketConnection(WebSocket socket, IWebSocketConnectionInfo info) : IWebSocketConnection
{
    private readonly object _sync = new();
    // Each send is chained after the previous one, so sends never overlap and keep their order.
    private Task _ultimoEnvio = Task.CompletedTask;

    public IWebSocketConnectionInfo ConnectionInfo => info;
    public Action OnOpen { get; set; } = () => { };
    public Action OnClose { get; set; } = () => { };
    public Action<string> OnMessage { get; set; } = _ => { };

    public Task Send(string message)
    {
        byte[] datos = Encoding.UTF8.GetBytes(message);
        return Encadenar(() => socket.SendAsync(datos, WebSocketMessageType.Text, true, CancellationToken.None));
    }

    public void Close() => Encadenar(() => socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None));

    private Task Encadenar(Func<Task> paso)
    {
        lock (_sync)
        {
            _ultimoEnvio = _ultimoEnvio.ContinueWith(_ => paso(), TaskScheduler.Default).Unwrap();
            return _ultimoEnvio;
        }
    }

    internal async Task Servir()
    {
        OnOpen();
        var mensaje = new MemoryStream();
        byte[] bufer = new byte[4096];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult recibido = await socket.ReceiveAsync(bufer, CancellationToken.None);
                if (recibido.MessageType == WebSocketMessageType.Close)
                {
                    if (socket.State == WebSocketState.CloseReceived)
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    break;
                }
                mensaje.Write(bufer, 0, recibido.Count);
                if (!recibido.EndOfMessage) continue;
                if (recibido.MessageType == WebSocketMessageType.Text)
                    OnMessage(Encoding.UTF8.GetString(mensaje.GetBuffer(), 0, (int)mensaje.Length));
                mensaje.SetLength(0);
            }
        }
        catch (WebSocketException)
        {
            // The client went away without a close handshake.
        }
        finally
        {
            socket.Dispose();
            OnClose();
        }
    }
}
