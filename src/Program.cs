using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PelnoVan;
using PelnoVan.Seguridad;
using PelnoVan.Tacografo;

internal class Program
{
    private static void Main(string[] args)
    {
        // BaseDirectory apunta al build del bin en compilado Y al directorio del csproj al pulsar
        // "Run" en el IDE. Usamos el ejecutable como fuente de verdad y directorio de trabajo para
        // que los appsettings*.json se resuelvan igual en ambos modos.
        string ficheroEjecutable = System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName;
        // Every later relative path, including appsettings lookup by the host builder, resolves
        // against this folder, so the working directory must be set before the builder is created.
        string dirEjecutable = Path.GetDirectoryName(ficheroEjecutable)!;
        Directory.SetCurrentDirectory(dirEjecutable);
        // The logger exists before the host so that install, uninstall and startup failures are
        // still recorded; console echo is only enabled outside the service control manager.
        var logger = new SafeFileLogger(RutaDeLog(dirEjecutable), escribirEnConsola: !Microsoft.Extensions.Hosting.WindowsServices.WindowsServiceHelpers.IsWindowsService());

        logger.Info($"Proceso iniciado | Exe: {ficheroEjecutable} | Args: {string.Join(" ", args)}");

        AppDomain.CurrentDomain.UnhandledException += (_, e) => logger.Error($"UnhandledException: {e.ExceptionObject}");
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            logger.Error($"UnobservedTaskException: {e.Exception}");
            // Marking the exception observed keeps it from being rethrown on the finalizer thread
            // after logging.
            e.SetObserved();
        };

        // Contains rather than equality, so any argument holding the flag in any case triggers it,
        // for example "/--INSTALL".
        if (args.Any(a => a.Contains("--install", StringComparison.OrdinalIgnoreCase)))
        {
            // Exit ends the process here, so install and uninstall never start the host; the
            // returned value becomes the process exit code.
            Environment.Exit(ServiceInstaller.Instalar(ficheroEjecutable, logger));
        }
        if (args.Any(a => a.Contains("--uninstall", StringComparison.OrdinalIgnoreCase)))
        {
            Environment.Exit(ServiceInstaller.Desinstalar(logger));
        }

        try
        {
            var builder = Host.CreateApplicationBuilder(args);

        // By default, BackgroundService exceptions stop the host. We want a failure in Worker
        // not to take it down — only log it.
        builder.Services.Configure<HostOptions>(options =>
        {
            options.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.Ignore;
        });

        // AddWindowsService enables the Windows service host lifetime when running as a service;
        // harmless when running as a console application.
        builder.Services.AddWindowsService(options =>
        {
            options.ServiceName = "PelnoVan";
        });

        // Framework logging is dropped entirely; only the shared file logger records anything.
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton(logger);

        var opcionesTacografo = new OpcionesTacografo();
        // Keys absent from the "Tacografo" section keep the class defaults.
        builder.Configuration.GetSection(OpcionesTacografo.Seccion).Bind(opcionesTacografo);
        builder.Services.AddSingleton(opcionesTacografo);

        // Si las secciones no vienen en appsettings se mantienen los valores por defecto de
        // la clase; si vienen, la lista se vacía antes de enlazar para no mezclarla con ellos.
        var seccionSeguridad = builder.Configuration.GetSection(OpcionesSeguridad.Seccion);
        var opcionesSeguridad = new OpcionesSeguridad();
        if (seccionSeguridad.GetSection("OrigenesPermitidos").Exists())
        {
            // Binding appends configured items to an existing list, so without clearing a
            // configured list of two origins would be added to the defaults instead of replacing
            // them.
            opcionesSeguridad.OrigenesPermitidos = [];
        }
        if (seccionSeguridad.GetSection("ApisPermitidas").Exists())
        {
            opcionesSeguridad.ApisPermitidas = [];
        }
        // Bind must come after the clearing above or the defaults would already be merged.
        seccionSeguridad.Bind(opcionesSeguridad);
        builder.Services.AddSingleton(opcionesSeguridad);
        builder.Services.AddSingleton<ControlDeAcceso>();
        builder.Services.AddSingleton<CanjeadorDeVales>();

            builder.Services.AddHostedService<Worker>();

            var host = builder.Build();
            host.Run();
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Error fatal arrancando el host");
            // Rethrowing after logging lets the process still end with the failure instead of
            // appearing to stop cleanly.
            throw;
        }
    }

    // %ProgramData%\Wortach\PelnoVan es escribible con permisos (al lado del .exe en
    // Program Files no). Si falla se prueba la carpeta temporal y, en último lugar, la del .exe.
    internal static string RutaDeLog(string exeDir)
    {
        // Order matters: the shared data folder first, then the temp folder, then the executable
        // folder.
        string[] candidatos =
        [
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Rallavia", "PelnoVan"),
            Path.GetTempPath(),
            exeDir,
        ];
        foreach (string candidato in candidatos)
        {
            try
            {
                Directory.CreateDirectory(candidato);
                string ruta = Path.Combine(candidato, "service.log");
                // Probar escritura real: algunos entornos permiten crear la carpeta pero no el fichero.
                File.AppendAllText(ruta, string.Empty);
                return ruta;
            }
            catch
            {
                // intentar el siguiente
            }
        }
        // Reached only when every candidate failed; the logger then drops lines silently.
        return Path.Combine(exeDir, "service.log"); // último recurso, aunque falle
    }
}
