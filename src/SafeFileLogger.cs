using System.Text;

namespace PelnoVan;

/// <summary>
/// Escritura robusta en un fichero compartido: si no se puede escribir, se omite la entrada sin
/// romper el servicio. El fichero rota por tamaño y los archivados se purgan.
/// </summary>
public sealed class SafeFileLogger
{
    // Rotación por tamaño, al estilo de Serilog: cuando el log supera el umbral se archiva con la
    // hora de cierre y se crea uno nuevo.
    private const long TamanoMaximoBytes = 2 * 1024 * 1024; // rota al superar 2 MB
    /// <summary>
    /// Purging keeps at most this many matching files and also deletes any older than the retention
    /// days, whichever removes more.
    /// </summary>
    private const int MaximoFicherosArchivados = 10;        // service_*.log a lo sumo
    private const int DiasDeRetencion = 30;

    private readonly string _path;
    private readonly bool _escribirEnConsola;
    private readonly object _lock = new();

    public SafeFileLogger(string path, bool escribirEnConsola = false)
    {
        _path = path;
        _escribirEnConsola = escribirEnConsola;
        // Purging at construction applies retention even when the log never reaches the rotation
        // size.
        Purgar();
    }

    public void Info(string message) => Write("INFO", message);
    public void Warn(string message) => Write("WARN", message);
    public void Error(string message) => Write("ERROR", message);
    public void Error(Exception ex, string message) => Write("ERROR", $"{message} | {ex}");

    // BOM explícito: PowerShell 5.1 solo lee los .log del servicio como UTF-8 si llevan BOM; sin
    // él cae a la codificación ANSI del sistema y mete mojibake.
    private static readonly UTF8Encoding Utf8ConBom = new(encoderShouldEmitUTF8Identifier: true);

    private void Write(string level, string message)
    {
        // The lock keeps rotation and append atomic across threads, so two writers cannot both
        // move the file.
        lock (_lock)
        {
            string linea = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}";
            try
            {
                // Rotation runs before the append, so a file may exceed 2 MB by one line before
                // the next write archives it.
                ArchivarSiHaceFalta();
                File.AppendAllText(_path, linea + Environment.NewLine, Utf8ConBom);
            }
            catch
            {
                // No se puede escribir: se omite la línea en lugar de crear otro fichero.
            }
            if (_escribirEnConsola)
            {
                WriteConsole(level, linea);
            }
        }
    }

    private void ArchivarSiHaceFalta()
    {
        var fichero = new FileInfo(_path);
        if (!fichero.Exists || fichero.Length < TamanoMaximoBytes)
        {
            return;
        }
        string archivado = Path.Combine(
            fichero.DirectoryName!,
            $"{Path.GetFileNameWithoutExtension(_path)}.{DateTime.Now:yyyyMMdd_HHmmss}{fichero.Extension}");
        // Overwrite covers two rotations within the same second, which produce the same archive
        // name; the earlier archive is lost.
        File.Move(_path, archivado, overwrite: true);
        Purgar();
    }

    private void Purgar()
    {
        try
        {
            string directorio = Path.GetDirectoryName(_path)!;
            // For "service.log" the pattern is "service.*.log", matching archives but not the live
            // file.
            string patron = Path.GetFileNameWithoutExtension(_path) + ".*" + Path.GetExtension(_path);
            FileInfo[] ficheros = new DirectoryInfo(directorio)
                .GetFiles(patron)
                .OrderByDescending(fichero => fichero.LastWriteTimeUtc)
                .ToArray();
            var corte = DateTime.UtcNow.AddDays(-DiasDeRetencion);
            for (int i = 0; i < ficheros.Length; i++)
            {
                // Files are newest first, so index 10 onward is beyond the count limit even when
                // recent.
                if (i < MaximoFicherosArchivados && ficheros[i].LastWriteTimeUtc >= corte)
                {
                    continue;
                }
                try { ficheros[i].Delete(); } catch { }
            }
        }
        catch
        {
            // Si no se puede purgar, se sigue sin romper nada.
        }
    }

    // Criterio único de colores de consola para todo el servicio.
    private static void WriteConsole(string level, string linea)
    {
        try
        {
            ConsoleColor anterior = Console.ForegroundColor;
            try
            {
                Console.ForegroundColor = level switch
                {
                    "WARN" => ConsoleColor.Yellow,
                    "ERROR" => ConsoleColor.Red,
                    _ => ConsoleColor.Gray,
                };
                Console.WriteLine(linea);
            }
            finally
            {
                // The previous colour is restored even if WriteLine throws, so other console
                // output keeps its colour.
                Console.ForegroundColor = anterior;
            }
        }
        catch
        {
            // Consola no disponible o redirigida sin terminal: se ignora.
        }
    }
}
