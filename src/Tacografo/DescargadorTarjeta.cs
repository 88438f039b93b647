namespace PelnoVan.Tacografo;

/// <summary>
/// Descarga los ficheros de datos de conductor de una tarjeta de tacógrafo para generar un .TGD.
///
/// Recorre las aplicaciones de tacógrafo que el sondeo detectó en la tarjeta y lee las
/// EF de identificación — ICC (0002) e IC (0005), presentes en ambas aplicaciones — y, en
/// cada aplicación, todos los ficheros de su estructura. Los firmados van acompañados de
/// su firma.
///
/// La lectura está separada de la escritura del fichero: el llamador ensambla y guarda el
/// .TGD, y al terminar registra la descarga en la tarjeta con <see cref="RegistrarDescarga"/>.
/// </summary>
public sealed class DescargadorTarjeta
{
    private readonly SesionTarjeta _sesion;
    private readonly SafeFileLogger _fileLogger;

    // Avance de la descarga en curso.
    private Action<ProgresoDescarga>? _progreso;
    private int _pasosTotales;
    private int _pasosHechos;

    public DescargadorTarjeta(SesionTarjeta sesion, SafeFileLogger fileLogger)
    {
        _sesion = sesion;
        _fileLogger = fileLogger;
    }

    /// <summary>
    /// Lee todos los datos del conductor de la tarjeta y los devuelve como bloques listos
    /// para <see cref="EnsambladorTgd"/>.
    /// </summary>
    /// <param name="progreso">
    /// Se invoca al iniciar cada fichero del inventario. Los errores que produzca se tragan
    /// y se registran: no deben interrumpir la lectura de la tarjeta.
    /// </param>
    public List<BloqueTarjeta> Descargar(PerfilTarjeta perfil, Action<ProgresoDescarga>? progreso = null)
    {
        if (!perfil.ContieneDatosDeConductor)
        {
            throw new ExcepcionTarjeta(
                $"Una tarjeta de tipo {perfil.Tipo} no contiene datos de conductor");
        }

        _progreso = progreso;
        _pasosTotales = ContarPasos(perfil);
        _pasosHechos = 0;

        var bloques = new List<BloqueTarjeta>();

        if (perfil.TieneGeneracion1)
        {
            DescargarAplicacion(
                bloques,
                "generación 1",
                TacografoConstantes.AidGeneracion1,
                EstructuraTarjeta.Generacion1,
                TacografoConstantes.TipoBloqueDatosG1,
                TacografoConstantes.TipoBloqueFirmaG1,
                perfil);
        }
        if (perfil.TieneGeneracion2)
        {
            DescargarAplicacion(
                bloques,
                "generación 2",
                TacografoConstantes.AidGeneracion2,
                EstructuraTarjeta.Generacion2,
                TacografoConstantes.TipoBloqueDatosG2,
                TacografoConstantes.TipoBloqueFirmaG2,
                perfil);
        }

        var bytes = bloques.Sum(bloque => bloque.Datos.Length);
        _fileLogger.Info($"Descarga terminada: {bloques.Count} bloques, {bytes} bytes de datos");

        return bloques;
    }

    private static int ContarPasos(PerfilTarjeta perfil)
    {
        int pasos = 0;
        if (perfil.TieneGeneracion1)
            pasos += 2 + EstructuraTarjeta.Aplicables(EstructuraTarjeta.Generacion1, perfil.Tipo, perfil.Version).Count();
        if (perfil.TieneGeneracion2)
            pasos += 2 + EstructuraTarjeta.Aplicables(EstructuraTarjeta.Generacion2, perfil.Tipo, perfil.Version).Count();
        return pasos;
    }

    /// <summary>
    /// Registra un paso terminado y avisa al callback de progreso. Un fallo del callback se
    /// registra y no interrumpe la descarga.
    /// </summary>
    private void Avanzar(string fase, string? detalle = null)
    {
        if (_progreso is null)
        {
            return;
        }

        // The counter only moves when there is a callback, so with no callback the done count
        // stays at zero.
        _pasosHechos++;
        try
        {
            _progreso(new ProgresoDescarga(fase, _pasosHechos, _pasosTotales, detalle, null));
        }
        catch (Exception ex)
        {
            _fileLogger.Error(ex, "Error notificando el progreso de la descarga");
        }
    }

    /// <summary>
    /// Anota la descarga en la tarjeta: escribe la fecha de la última descarga del conductor
    /// en sus EF de aplicación, o, si es una tarjeta de taller, pone a cero el contador de
    /// calibrados.
    ///
    /// Que falle no invalida el fichero generado: el error queda registrado en el log.
    /// </summary>
    public void RegistrarDescarga(PerfilTarjeta perfil, Action<ProgresoDescarga>? progreso = null)
    {
        // Reports the final step count as done, reusing the total from the last Descargar; before
        // any Descargar it sends 0 of 0.
        progreso?.Invoke(new ProgresoDescarga(FaseDescarga.Registrando, _pasosTotales, _pasosTotales, null, null));

        bool esTaller = perfil.Tipo == TipoTarjeta.Taller;
        // Workshop cards get a two-byte zero value in 0509; other cards get the current UTC time
        // as a four-byte TimeReal in 050E. Both generations receive the same bytes.
        var (fid, valor, descripcion) = esTaller
            ? (Fid: TacografoConstantes.FidEfCardDownloadTaller, Valor: new byte[2], Descripcion: "contador de calibrados a cero")
            : (Fid: TacografoConstantes.FidEfCardDownloadConductor, Valor: CodificarTimeReal(DateTimeOffset.UtcNow), Descripcion: "fecha de última descarga");

        if (perfil.TieneGeneracion1)
        {
            RegistrarEnAplicacion(TacografoConstantes.AidGeneracion1, "generación 1", fid, valor, descripcion);
        }
        if (perfil.TieneGeneracion2)
        {
            RegistrarEnAplicacion(TacografoConstantes.AidGeneracion2, "generación 2", fid, valor, descripcion);
        }
    }

    private void RegistrarEnAplicacion(byte[] aid, string generacion, ushort fid, byte[] valor, string descripcion)
    {
        try
        {
            // Que la aplicación no se pueda seleccionar no es un fallo: ahí no hay nada
            // que registrar.
            if (!_sesion.SeleccionarAplicacion(aid))
            {
                return;
            }
            // A false result is logged as a missing EF and does not throw, so the other generation
            // is still attempted.
            if (!_sesion.ActualizarFichero(fid, valor))
            {
                _fileLogger.Warn($"El EF {fid:X4} no existe en la aplicación de {generacion}: no se pudo registrar la descarga");
                return;
            }

            _fileLogger.Info($"Registrada la descarga en la aplicación de {generacion}: {descripcion}");
        }
        catch (Exception ex)
        {
            // Any exception is caught here so one generation failing never stops the other or
            // invalidates the generated file.
            _fileLogger.Error(ex, $"No se pudo registrar la descarga en la aplicación de {generacion}. El fichero generado sigue siendo válido");
        }
    }

    // TimeReal: 32 bits sin signo, big-endian, con los segundos desde el 1-1-1970 UTC.
    private static byte[] CodificarTimeReal(DateTimeOffset instante)
    {
        // The cast keeps the low 32 bits; for example 1700000000 seconds encodes as 65 53 F1 00.
        var segundos = (uint)instante.ToUnixTimeSeconds();
        return
        [
            (byte)(segundos >> 24),
            (byte)(segundos >> 16),
            (byte)(segundos >> 8),
            (byte)segundos
        ];
    }

    private void DescargarAplicacion(
        List<BloqueTarjeta> bloques,
        string descripcion,
        byte[] aid,
        IReadOnlyList<DescriptorEf> estructura,
        byte tipoBloque,
        byte tipoFirma,
        PerfilTarjeta perfil)
    {
        // Si la aplicación detectada no se puede seleccionar, la descarga entera se aborta.
        if (!_sesion.SeleccionarAplicacion(aid))
        {
            throw new ExcepcionTarjeta(
                $"No se pudo seleccionar la aplicación de tacógrafo de {descripcion} tras haberla detectado en el sondeo");
        }

        _fileLogger.Info($"Descargando aplicación de {descripcion}");

        // ICC (0002) e IC (0005) se añaden en cada aplicación, etiquetados con su bloque
        // de generación.
        AgregarSiHayDatos(bloques, TacografoConstantes.FidEfIcc, tipoBloque, perfil.EfIcc);
        // Progress advances even when the EF was skipped, so the step count always reaches the
        // total computed by ContarPasos.
        Avanzar(FaseDescarga.Descargando, "0002");

        AgregarSiHayDatos(bloques, TacografoConstantes.FidEfIc, tipoBloque, perfil.EfIc);
        Avanzar(FaseDescarga.Descargando, "0005");

        foreach (var descriptor in EstructuraTarjeta.Aplicables(estructura, perfil.Tipo, perfil.Version))
        {
            // The step is counted before selection so absent or empty EFs still consume their
            // step.
            Avanzar(FaseDescarga.Descargando, $"{descriptor.Fid:X4}");
            if (!_sesion.SeleccionarFichero(descriptor.Fid))
            {
                _fileLogger.Info($"EF {descriptor.Fid:X4} ({descriptor.Nombre}) no presente en la tarjeta, se omite");
                continue;
            }

            // El resumen se pide justo después de seleccionar y antes de leer.
            if (descriptor.Firmado)
            {
                // The hash is computed on the selected file before reading, so another selection
                // in between would change which file is hashed.
                _sesion.CalcularResumenDelFicheroSeleccionado(descriptor.Fid);
            }

            byte[] datos = _sesion.LeerFicheroSeleccionado(descriptor.Fid, 0);
            // An empty EF adds no data block, and it also adds no signature block even if the hash
            // was already computed.
            if (datos.Length == 0)
            {
                _fileLogger.Warn($"EF {descriptor.Fid:X4} ({descriptor.Nombre}) está presente pero vacío, se omite");
                continue;
            }
            bloques.Add(new BloqueTarjeta(descriptor.Fid, tipoBloque, datos));

            if (descriptor.Firmado)
            {
                // El bloque de tipo 2 corresponde a la aplicación de generación 2.
                byte[] firma = _sesion.FirmarResumen(descriptor.Fid, tipoBloque == TacografoConstantes.TipoBloqueDatosG2);
                bloques.Add(new BloqueTarjeta(descriptor.Fid, tipoFirma, firma));
                _fileLogger.Info($"EF {descriptor.Fid:X4} firmado, {firma.Length} bytes");
            }
        }
    }

    private void AgregarSiHayDatos(List<BloqueTarjeta> bloques, ushort fid, byte tipo, byte[]? datos)
    {
        if (datos is null || datos.Length == 0)
        {
            _fileLogger.Warn($"EF {fid:X4} no disponible, el fichero se generará sin él");
            return;
        }
        bloques.Add(new BloqueTarjeta(fid, tipo, datos));
    }
}
