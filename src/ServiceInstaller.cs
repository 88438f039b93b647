using System.Diagnostics;

namespace PelnoVan;

/// <summary>
/// Registra y da de baja el servicio de Windows con sc.exe. Cada paso y su salida quedan en el log,
/// y el resultado es el código de salida del proceso.
/// </summary>
public static class ServiceInstaller
{
    /// <summary>El mismo nombre que Program.cs da al servicio en AddWindowsService.</summary>
    private const string NombreServicio = "PelnoVan";

    /// <summary>Código con el que sc.exe avisa de que el servicio no está en marcha.</summary>
    private const string ServicioNoIniciado = "1062";

    /// <returns>0, o el código de salida del paso que ha fallado.</returns>
    public static int Instalar(string ficheroEjecutable, SafeFileLogger logger)
    {
        int codigo = EjecutarSc(logger, out _, "create", NombreServicio, "binPath=", ficheroEjecutable, "start=", "auto");
        return codigo != 0 ? codigo : EjecutarSc(logger, out _, "start", NombreServicio);
    }

    /// <returns>0, o el código de salida del paso que ha fallado.</returns>
    public static int Desinstalar(SafeFileLogger logger)
    {
        int codigo = EjecutarSc(logger, out string salida, "stop", NombreServicio);
        // Un servicio que no está en marcha se puede borrar igualmente.
        if (codigo != 0 && !salida.Contains(ServicioNoIniciado))
        {
            return codigo;
        }
        return EjecutarSc(logger, out _, "delete", NombreServicio);
    }

    private static int EjecutarSc(SafeFileLogger logger, out string salida, params string[] argumentos)
    {
        logger.Info($"sc.exe {string.Join(" ", argumentos)}");
        var inicio = new ProcessStartInfo("sc.exe", argumentos)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        using Process proceso = Process.Start(inicio)!;
        Task<string> errores = proceso.StandardError.ReadToEndAsync();
        salida = proceso.StandardOutput.ReadToEnd() + errores.GetAwaiter().GetResult();
        proceso.WaitForExit();
        logger.Info($"sc.exe terminó con el código {proceso.ExitCode}: {salida.Trim()}");
        return proceso.ExitCode;
    }
}
