using System.Text;
using Fleck;

namespace PelnoVan.Seguridad;

/// <summary>
/// Decide qué conexiones y qué peticiones se atienden: origen, número de conexiones, tamaño y
/// cadencia de los mensajes, y espera entre lecturas de tarjeta.
/// </summary>
public sealed class ControlDeAcceso
{
    /// <summary>Cuántos caracteres de un origen no reconocido se escriben en el log.</summary>
    private const int MaximoCaracteresEnLog = 120;

    private const long MilisegundosPorMinuto = 60 * 1000;

    private readonly OpcionesSeguridad _opciones;
    private readonly ListaDeOrigenes _origenes;
    private readonly SafeFileLogger _log;
    private readonly Dictionary<Guid, EstadoCliente> _clientes = new();
    private readonly object _sync = new();
    private int _lecturaEnCurso;

    public ControlDeAcceso(OpcionesSeguridad opciones, SafeFileLogger log)
    {
        _opciones = opciones;
        _log = log;
        _origenes = new ListaDeOrigenes(opciones.OrigenesPermitidos);

        foreach (string descartado in _origenes.Descartados)
        {
            _log.Warn($"Origen permitido mal escrito, no se aplicará: {Sanear(descartado)}");
        }

        if (_origenes.Admitidos == 0)
        {
            _log.Warn("No hay ningún origen permitido configurado: se rechazarán todas las conexiones de navegador");
        }
        else
        {
            _log.Info($"Orígenes permitidos: {string.Join(", ", _origenes.Normalizados)}");
        }

        if (_opciones.PermitirClientesSinOrigen)
        {
            _log.Warn("PermitirClientesSinOrigen está activado: se atenderá a clientes que no sean navegadores. No dejarlo así en producción");
        }
    }

    /// <summary>
    /// Acepta o rechaza una conexión según su origen y el número de conexiones abiertas, y
    /// registra al cliente si se admite.
    /// </summary>
    /// <returns>Motivo de rechazo, o <c>null</c> si se admite.</returns>
    public string MotivoParaRechazar(IWebSocketConnection socket)
    {
        IWebSocketConnectionInfo info = socket.ConnectionInfo;
        if (info == null)
        {
            return "la conexión no trae los datos del saludo";
        }

        string origen = info.Origin;
        // A blank origin counts the same as a missing one.
        if (string.IsNullOrWhiteSpace(origen))
        {
            // Una conexión sin origen solo se admite si la configuración lo permite expresamente.
            if (!_opciones.PermitirClientesSinOrigen)
            {
                return "la conexión no declara origen";
            }
        }
        else if (!_origenes.Admite(origen))
        {
            return $"origen no autorizado ({Sanear(origen)})";
        }

        // The count check and the registration happen under one lock, so two connections arriving
        // together cannot both take the last free slot.
        lock (_sync)
        {
            if (_clientes.Count >= _opciones.MaximoClientes)
            {
                return $"se ha alcanzado el máximo de conexiones simultáneas ({_opciones.MaximoClientes})";
            }

            // The message window starts when the connection is admitted, not when its first
            // message arrives.
            _clientes[info.Id] = new EstadoCliente { InicioVentana = Environment.TickCount64 };
        }

        return null;
    }

    /// <summary>
    /// Olvida a un cliente ya atendido. Se llama al cerrarse su conexión.
    /// </summary>
    public void Olvidar(IWebSocketConnection socket)
    {
        Guid? id = socket.ConnectionInfo?.Id;
        if (id == null)
        {
            return;
        }

        lock (_sync)
        {
            _clientes.Remove(id.Value);
        }
    }

    /// <summary>
    /// Aplica el tamaño máximo y la cadencia a un mensaje recibido. Va antes del
    /// deserializador: deserializar ya es parte del trabajo que se está intentando limitar.
    /// </summary>
    public bool AdmiteMensaje(IWebSocketConnection socket, string mensaje, out string motivo)
    {
        // The size is measured in UTF-8 bytes, not characters, so a message of multibyte
        // characters reaches the limit with fewer characters.
        int bytes = Encoding.UTF8.GetByteCount(mensaje);
        if (bytes > _opciones.MaximoBytesPorMensaje)
        {
            motivo = $"mensaje de {bytes} bytes, por encima del máximo de {_opciones.MaximoBytesPorMensaje}";
            return false;
        }

        EstadoCliente cliente = Buscar(socket);
        // A connection that was never admitted, or has already been forgotten, gets refused with
        // an empty reason.
        if (cliente == null)
        {
            motivo = string.Empty;
            return false;
        }

        long ahora = Environment.TickCount64;
        lock (cliente)
        {
            // This is a fixed one-minute window, not a sliding one. With a maximum of 30, the 31st
            // message inside the window is refused until 60000 ms have passed since the window
            // started.
            if (ahora - cliente.InicioVentana >= MilisegundosPorMinuto)
            {
                cliente.InicioVentana = ahora;
                cliente.MensajesEnVentana = 0;
            }

            // The count goes up even for refused messages. A client that keeps sending stays
            // refused until the window resets.
            cliente.MensajesEnVentana++;
            if (cliente.MensajesEnVentana > _opciones.MaximoMensajesPorMinuto)
            {
                motivo = $"más de {_opciones.MaximoMensajesPorMinuto} mensajes en un minuto";
                return false;
            }
        }

        motivo = string.Empty;
        return true;
    }

    /// <summary>
    /// Control propio de la lectura de tarjetas: impone la espera entre lecturas de un mismo
    /// cliente y admite una sola lectura a la vez.
    /// </summary>
    /// <returns>Motivo, o <c>null</c> si se puede empezar una lectura.</returns>
    public string MotivoParaNoLeer(IWebSocketConnection socket)
    {
        EstadoCliente cliente = Buscar(socket);
        if (cliente == null)
        {
            return "La conexión con el servicio no está admitida";
        }

        long ahora = Environment.TickCount64;
        long enfriamiento = _opciones.SegundosEntreLecturas * 1000L;

        lock (cliente)
        {
            // long.MinValue marks a client that has never read, so its first read skips the wait.
            // For example, with 10 seconds between reads, a second request after 4 seconds is
            // refused.
            if (cliente.UltimaLectura != long.MinValue && ahora - cliente.UltimaLectura < enfriamiento)
            {
                return "Espere unos segundos antes de volver a leer la tarjeta";
            }

            // The wait restarts here, even if the read is then refused below because another read
            // is in progress.
            cliente.UltimaLectura = ahora;
        }

        // A single flag shared by all clients, so at most one read runs at a time across the whole
        // service. Whoever gets null must call LiberarLectura, or no further read will ever start.
        if (Interlocked.CompareExchange(ref _lecturaEnCurso, 1, 0) != 0)
        {
            return "Ya hay una lectura de tarjeta en curso";
        }

        return null;
    }

    /// <summary>Cierra la lectura abierta con <see cref="MotivoParaNoLeer"/>.</summary>
    public void LiberarLectura()
    {
        Interlocked.Exchange(ref _lecturaEnCurso, 0);
    }

    private EstadoCliente Buscar(IWebSocketConnection socket)
    {
        Guid? id = socket.ConnectionInfo?.Id;
        if (id == null)
        {
            return null;
        }

        lock (_sync)
        {
            return _clientes.TryGetValue(id.Value, out EstadoCliente cliente) ? cliente : null;
        }
    }

    /// <summary>
    /// El origen y la dirección entran sin validar y llegan a un archivo de log: se quitan los
    /// caracteres de control y se acota su longitud para no poder escribir líneas falsas ni
    /// inflar el archivo.
    /// </summary>
    private static string Sanear(string texto)
    {
        if (string.IsNullOrEmpty(texto))
        {
            return string.Empty;
        }

        StringBuilder saneado = new(Math.Min(texto.Length, MaximoCaracteresEnLog));
        foreach (char caracter in texto)
        {
            // The text is cut at 120 characters and an ellipsis is added, so the result can be 121
            // characters long.
            if (saneado.Length >= MaximoCaracteresEnLog)
            {
                saneado.Append('…');
                break;
            }

            // Control characters such as CR and LF become spaces, so one value cannot open a new
            // log line.
            saneado.Append(char.IsControl(caracter) ? ' ' : caracter);
        }

        return saneado.ToString();
    }

    private sealed class EstadoCliente
    {
        public long InicioVentana;
        public int MensajesEnVentana;
        /// <summary>
        /// Starts at long.MinValue to mean "no read yet", because 0 could be a real tick count.
        /// </summary>
        public long UltimaLectura = long.MinValue;
    }
}
