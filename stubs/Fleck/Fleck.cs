// Stands in for Fleck: only the members PelnoVan calls. A real WebSocket server over TCP, built on the
// framework's HttpListener, so that a browser or any WebSocket client can connect.
using System.Net;
using System.Net.WebSockets;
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
    private readonly HttpListener _listener = new();

    /// <summary>For each new connection runs <paramref name="config"/>, then OnOpen.</summary>
    public void Start(Action<IWebSocketConnection> config)
    {
        // ws://host:port becomes the prefix http://host:port/.
        _listener.Prefixes.Add("http" + location[location.IndexOf(':')..].TrimEnd('/') + "/");
        _listener.Start();
        _ = Aceptar(config);
    }

    private async Task Aceptar(Action<IWebSocketConnection> config)
    {
        while (_listener.IsListening)
        {
            HttpListenerContext contexto;
            try
            {
                contexto = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            _ = Atender(contexto, config);
        }
    }

    private static async Task Atender(HttpListenerContext contexto, Action<IWebSocketConnection> config)
    {
        if (!contexto.Request.IsWebSocketRequest)
        {
            contexto.Response.StatusCode = 400;
            contexto.Response.Close();
            return;
        }
        string origen = contexto.Request.Headers["Origin"];
        WebSocket socket = (await contexto.AcceptWebSocketAsync(null)).WebSocket;
        var conexion = new WebSocketConnection(socket, new WebSocketConnectionInfo(Guid.NewGuid(), origen));
        config(conexion);
        await conexion.Servir();
    }

    public void Dispose()
    {
        if (_listener.IsListening) _listener.Stop();
        _listener.Close();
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
