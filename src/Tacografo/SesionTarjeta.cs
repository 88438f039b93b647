using PCSC;
using PCSC.Exceptions;
using PCSC.Iso7816;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace PelnoVan.Tacografo;

/// <summary>
/// Transporte con la tarjeta por encima de PC/SC. Cada comando se envía tal cual está formado y se
/// lee la respuesta literal.
/// </summary>
public sealed class SesionTarjeta : IDisposable
{
    private readonly SafeFileLogger _fileLogger;
    private readonly IsoReader? _isoReader;
    /// <summary>
    /// This counter keeps growing for the life of the session. It is never reset between files.
    /// </summary>
    private int _bytesLeidosEnSesion;
    /// <summary>
    /// The signature length the card accepted, cached per generation. Zero means it is not known
    /// yet.
    /// </summary>
    private int _longitudFirmaG1;
    private int _longitudFirmaG2;
    private bool _liberada;

    /// <summary>
    /// Si la tarjeta declara campos de longitud ampliada aplicables al protocolo activo.
    /// </summary>
    public bool LongitudAmpliada { get; private set; }
    public bool ModoCompartido { get; }

    /// <summary>
    /// The constructor first asks for exclusive access. If another process holds the reader, it
    /// falls back to shared mode, and ModoCompartido records which mode was used.
    /// </summary>
    public SesionTarjeta(ISCardContext contexto, string lector, SafeFileLogger fileLogger)
    {
        _fileLogger = fileLogger;
        try
        {
            _isoReader = Conectar(contexto, lector, SCardShareMode.Exclusive);
            ModoCompartido = false;
        }
        catch (SharingViolationException)
        {
            _fileLogger.Warn("Otro proceso tiene tomado el lector. Se continúa en modo compartido.");
            _isoReader = Conectar(contexto, lector, SCardShareMode.Shared);
            ModoCompartido = true;
        }
    }

    /// <summary>
    /// A card that does not answer the first reset gets exactly one more attempt after 500 ms. A
    /// second failure propagates to the caller.
    /// </summary>
    private IsoReader Conectar(ISCardContext contexto, string lector, SCardShareMode modo)
    {
        try
        {
            // releaseContextOnDispose is false because the context belongs to the caller.
            // Disposing this session must not release it.
            return new IsoReader(contexto, lector, modo, SCardProtocol.Any, releaseContextOnDispose: false);
        }
        catch (UnresponsiveCardException)
        {
            // Se reintenta una vez tras medio segundo.
            _fileLogger.Warn("La tarjeta no ha respondido al primer reset. Se reintenta una vez.");
            Thread.Sleep(500);
            return new IsoReader(contexto, lector, modo, SCardProtocol.Any, releaseContextOnDispose: false);
        }
    }

    /// <returns>Si la tarjeta tiene la aplicación.</returns>
    public bool SeleccionarAplicacion(byte[] aid)
    {
        // P1 04 selects by AID. P2 0C asks for no FCI in the reply, so only the status word
        // matters.
        CommandApdu apdu = new(IsoCase.Case3Short, _isoReader!.ActiveProtocol)
        {
            CLA = 0x00,
            Instruction = InstructionCode.SelectFile,
            P1 = 0x04,
            P2 = 0x0C,
            Data = aid,
        };
        ushort sw = Transmitir(apdu, out _);
        if (sw == TacografoConstantes.SwOk) return true;
        // 6A82 means the application is absent. It is reported as false, and every other non-9000
        // word throws.
        if (sw == TacografoConstantes.SwArchivoNoEncontrado) return false;
        throw new ExcepcionTarjeta("SELECT de aplicación por AID", sw);
    }

    /// <summary>
    /// Selecciona el archivo maestro de forma explícita, primero con su identificador y después sin
    /// datos. Si la tarjeta no lo admite se confía en el reinicio de la sesión.
    /// </summary>
    public bool SeleccionarMf()
    {
        // The first attempt sends the MF identifier 3F00 as data. The second sends no data at all.
        // Some cards accept only one of the two forms.
        CommandApdu porIdentificador = new(IsoCase.Case3Short, _isoReader!.ActiveProtocol)
        {
            CLA = 0x00,
            Instruction = InstructionCode.SelectFile,
            P1 = 0x00,
            P2 = 0x0C,
            Data = [0x3F, 0x00],
        };
        if (Transmitir(porIdentificador, out _) == TacografoConstantes.SwOk) return true;

        CommandApdu sinDatos = new(IsoCase.Case1, _isoReader.ActiveProtocol)
        {
            CLA = 0x00,
            Instruction = InstructionCode.SelectFile,
            P1 = 0x00,
            P2 = 0x0C,
        };
        ushort sw = Transmitir(sinDatos, out _);
        if (sw == TacografoConstantes.SwOk) return true;

        // A false result here does not stop the caller. Selection then relies on the reset done at
        // the start of the session.
        _fileLogger.Info($"La tarjeta no admite seleccionar el archivo maestro de forma explícita (SW={sw:X4}); se confía en el reinicio de la sesión");
        return false;
    }

    public bool SeleccionarFichero(ushort fid)
    {
        // P1 02 selects an EF under the current DF. The identifier is sent big-endian, so 0x0501
        // becomes the bytes 05 01.
        CommandApdu apdu = new(IsoCase.Case3Short, _isoReader!.ActiveProtocol)
        {
            CLA = 0x00,
            Instruction = InstructionCode.SelectFile,
            P1 = 0x02,
            P2 = 0x0C,
            Data = [(byte)(fid >> 8), (byte)fid],
        };
        ushort sw = Transmitir(apdu, out _);
        if (sw == TacografoConstantes.SwOk) return true;
        if (sw == TacografoConstantes.SwArchivoNoEncontrado) return false;
        throw new ExcepcionTarjeta($"SELECT del EF {fid:X4}", sw);
    }

    /// <summary>
    /// Lectura en bloques que reacciona a la señalización de longitud del Apéndice 2: ajusta el
    /// bloque a la longitud exacta que indica la tarjeta (6Cxx) y lo divide en mitades cuando la
    /// tarjeta no admite el bloque entero (6700). El 6B00 al llegar al final de los datos solo detiene
    /// la lectura, y las desviaciones que no caben en P1-P2 se leen con la instrucción impar.
    /// </summary>
    /// <returns>Los bytes leídos, o null si el EF no está presente.</returns>
    public byte[] LeerFichero(ushort fid, int longitudEsperada = 0)
    {
        if (!SeleccionarFichero(fid))
        {
            _fileLogger.Info($"EF {fid:X4} no presente en la tarjeta, se omite");
            return null;
        }
        return LeerFicheroSeleccionado(fid, longitudEsperada);
    }

    /// <summary>
    /// Lectura del EF ya seleccionado.
    /// </summary>
    public byte[] LeerFicheroSeleccionado(ushort fid, int longitudEsperada = 0)
    {
        byte[] datos = LeerBinarioCompleto(fid, longitudEsperada);
        _fileLogger.Info($"EF {fid:X4} leído, {datos.Length} bytes");
        return datos;
    }

    /// <summary>
    /// Reads in blocks of up to 255 bytes. Reading stops on a short block, an empty block, 6B00, or
    /// once longitudEsperada is reached when that value is positive.
    /// </summary>
    private byte[] LeerBinarioCompleto(ushort fid, int longitudEsperada)
    {
        using MemoryStream acumulado = new();
        int desviacion = 0;
        int pedido = TacografoConstantes.MaxBloqueCorto;
        int lecturas = 0;
        bool seguir = true;
        while (seguir)
        {
            // This cap bounds the loop if the card keeps answering 6700 or 6Cxx without returning
            // data.
            if (++lecturas > TacografoConstantes.MaxLecturasPorFichero)
                throw new ExcepcionTarjeta($"EF {fid:X4}: se superó el máximo de {TacografoConstantes.MaxLecturasPorFichero} lecturas sin alcanzar el fin de archivo");
            // READ BINARY with the offset in P1-P2 or in object '54' can only address two bytes of
            // offset, so 65536 is the limit.
            if (desviacion >= TacografoConstantes.TamanoMaximoEf)
                throw new ExcepcionTarjeta($"EF {fid:X4}: el archivo supera los {TacografoConstantes.TamanoMaximoEf} bytes direccionables por READ BINARY");
            if (longitudEsperada > 0)
            {
                int faltan = longitudEsperada - desviacion;
                if (faltan <= 0) break;
                // When the expected length is known, the last request is trimmed to what is
                // missing. For example, with 300 expected, the reads are 255 and then 45.
                pedido = Math.Min(pedido, faltan);
            }

            // Offsets from 0x8000 up do not fit in P1-P2 with the high bit clear, so the odd
            // instruction is used and the offset travels as data.
            bool insImpar = desviacion > TacografoConstantes.DesviacionMaximaInsPar;
            CommandApdu comando = ConstruirLectura(desviacion, pedido, insImpar);
            ushort sw = Transmitir(comando, out byte[] rta);
            if (sw == TacografoConstantes.SwOk || sw == TacografoConstantes.SwDatosPosiblementeCorruptos)
            {
                if (sw == TacografoConstantes.SwDatosPosiblementeCorruptos)
                    _fileLogger.Warn($"EF {fid:X4}: la tarjeta señala datos posiblemente dañados (6281) en la desviación {desviacion}");
                byte[] fragmento = insImpar ? DesenvolverObjetoDatos53(rta) : rta;
                if (fragmento.Length == 0) break;
                AcumularBytes(fragmento.Length);
                acumulado.Write(fragmento);
                desviacion += fragmento.Length;
                // A response shorter than requested is taken as the end of the file. With the odd
                // instruction the '53' tag and length count in it too.
                if (rta.Length < pedido) break;
                continue;
            }

            switch (sw)
            {
                // Desviación fuera del archivo, el final normal de la lectura secuencial (6B00).
                case TacografoConstantes.SwDesviacionFueraDelEf:
                    seguir = false;
                    break;
                case var _ when (sw & 0xFF00) == TacografoConstantes.SwPrefijoLongitudExacta:
                {
                    int exacta = sw & 0xFF;
                    // The loop stops when the card's exact length is zero or not smaller than the
                    // current request. Retrying with that length would not shrink the request, so
                    // the loop could repeat.
                    if (exacta == 0 || exacta >= pedido) seguir = false;
                    else pedido = exacta;
                    break;
                }
                // 6700: la tarjeta no admite el bloque pedido y se repite con la mitad, hasta un byte.
                case TacografoConstantes.SwLongitudIncorrecta:
                    // Halving goes 255, 127, 63 and so on down to 1. If the card still answers
                    // 6700 at one byte, the read ends with what it has.
                    if (pedido <= 1) seguir = false;
                    else pedido = Math.Max(1, pedido / 2);
                    break;
                default:
                    throw new ExcepcionTarjeta($"READ BINARY del EF {fid:X4} en la desviación {desviacion}", sw);
            }
        }
        return acumulado.ToArray();
    }

    /// <summary>
    /// READ BINARY con la desviación en P1-P2 o, con la instrucción impar, en el objeto de datos '54'.
    /// </summary>
    private CommandApdu ConstruirLectura(int desviacion, int bloque, bool insImpar)
    {
        if (!insImpar)
        {
            return new CommandApdu(IsoCase.Case2Short, _isoReader!.ActiveProtocol)
            {
                CLA = 0x00,
                Instruction = InstructionCode.ReadBinary,
                P1 = (byte)(desviacion >> 8),
                P2 = (byte)(desviacion & 0xFF),
                Le = bloque,
            };
        }

        // Offset object: tag 54, length 2, then the offset big-endian. For example, 0x8123 becomes
        // 54 02 81 23.
        byte[] objetoDesviacion = [0x54, 0x02, (byte)(desviacion >> 8), (byte)(desviacion & 0xFF)];
        return new CommandApdu(IsoCase.Case4Short, _isoReader!.ActiveProtocol)
        {
            CLA = 0x00,
            INS = 0xB1,
            P1 = 0x00,
            P2 = 0x00,
            Data = objetoDesviacion,
            Le = bloque,
        };
    }

    /// <summary>
    /// Extrae el contenido del objeto de datos '53' con que responde el READ BINARY de instrucción impar.
    /// </summary>
    private static byte[] DesenvolverObjetoDatos53(byte[] respuesta)
    {
        if (respuesta.Length == 0) return [];
        if (respuesta.Length < 2 || respuesta[0] != 0x53)
            throw new ExcepcionTarjeta("La respuesta del READ BINARY con INS impar no viene envuelta en el objeto de datos '53'");

        int posicion = 1;
        // This is BER length. A single byte below 0x80 is the length itself, 81 means one more
        // byte follows, and 82 means two more bytes follow.
        int longitud = respuesta[posicion++];
        if (longitud == 0x81)
        {
            if (posicion >= respuesta.Length)
                throw new ExcepcionTarjeta("Objeto de datos '53' truncado en el byte de longitud");
            longitud = respuesta[posicion++];
        }
        else if (longitud == 0x82)
        {
            if (posicion + 1 >= respuesta.Length)
                throw new ExcepcionTarjeta("Objeto de datos '53' truncado en los bytes de longitud");
            longitud = respuesta[posicion] << 8 | respuesta[posicion + 1];
            posicion += 2;
        }
        else if (longitud > 0x82)
        {
            throw new ExcepcionTarjeta($"Longitud no admitida en el objeto de datos '53': {longitud:X2}");
        }

        // The declared length is clipped to the bytes actually received, so a short response
        // returns what it has instead of throwing.
        longitud = Math.Min(longitud, respuesta.Length - posicion);
        return longitud > 0 ? respuesta[posicion..(posicion + longitud)] : [];
    }

    /// <returns>Si el EF existe y se ha actualizado.</returns>
    public bool ActualizarFichero(ushort fid, byte[] datos)
    {
        // False means the EF is absent. Any other failure to select throws from
        // SeleccionarFichero.
        if (!SeleccionarFichero(fid)) return false;

        CommandApdu apdu = new(IsoCase.Case3Short, _isoReader!.ActiveProtocol)
        {
            CLA = 0x00,
            INS = 0xD6,
            P1 = 0x00,
            P2 = 0x00,
            Data = datos,
        };
        ushort sw = Transmitir(apdu, out _);
        if (sw != TacografoConstantes.SwOk)
            throw new ExcepcionTarjeta($"UPDATE BINARY del EF {fid:X4}", sw);
        return true;
    }

    public void CalcularResumenDelFicheroSeleccionado(ushort fid)
    {
        // The hash is computed over the EF selected at that moment. fid is only used in the error
        // message, so the caller must select the file first.
        CommandApdu apdu = new(IsoCase.Case1, _isoReader!.ActiveProtocol)
        {
            CLA = 0x80,
            INS = 0x2A,
            P1 = 0x90,
            P2 = 0x00,
        };
        ushort sw = Transmitir(apdu, out _);
        if (sw != TacografoConstantes.SwOk)
            throw new ExcepcionTarjeta($"PERFORM HASH OF FILE sobre el EF {fid:X4}", sw);
    }

    /// <summary>
    /// Firma el resumen calculado probando las longitudes de firma candidatas hasta que la tarjeta
    /// acepta una, que se recuerda para el resto de la sesión.
    /// </summary>
    public byte[] FirmarResumen(ushort fid, bool segundaGeneracion)
    {
        foreach (int longitud in LongitudesCandidatasDeFirma(segundaGeneracion))
        {
            ushort sw = Transmitir(ConstruirFirma(longitud), out byte[] firma);
            // If the card answers 6Cxx, the signature is asked for once more with the exact length
            // it gave.
            if ((sw & 0xFF00) == TacografoConstantes.SwPrefijoLongitudExacta)
                sw = Transmitir(ConstruirFirma(sw & 0xFF), out firma);
            if (sw == TacografoConstantes.SwOk && firma.Length != 0)
            {
                RecordarLongitudDeFirma(segundaGeneracion, firma.Length);
                return firma;
            }
            // Only 6700 moves on to the next candidate length. Any other failure throws straight
            // away.
            if (sw != TacografoConstantes.SwLongitudIncorrecta)
                throw new ExcepcionTarjeta($"PSO: COMPUTE DIGITAL SIGNATURE sobre el EF {fid:X4}", sw);
        }
        throw new ExcepcionTarjeta($"La tarjeta rechazó todas las longitudes de firma probadas para el EF {fid:X4}");
    }

    /// <summary>
    /// Once a length has been accepted, only that length is tried. G1 has a single candidate, 128.
    /// G2 tries 64, 96, 132 and 128, in that order.
    /// </summary>
    private IEnumerable<int> LongitudesCandidatasDeFirma(bool segundaGeneracion)
    {
        int conocida = segundaGeneracion ? _longitudFirmaG2 : _longitudFirmaG1;
        if (conocida > 0)
        {
            yield return conocida;
            yield break;
        }
        if (!segundaGeneracion)
        {
            yield return 128;
            yield break;
        }
        yield return 64;
        yield return 96;
        yield return 132;
        yield return 128;
    }

    private void RecordarLongitudDeFirma(bool segundaGeneracion, int longitud)
    {
        int conocida = segundaGeneracion ? _longitudFirmaG2 : _longitudFirmaG1;
        if (conocida == longitud) return;
        if (segundaGeneracion) _longitudFirmaG2 = longitud;
        else _longitudFirmaG1 = longitud;
        _fileLogger.Info($"Longitud de firma de {(segundaGeneracion ? "generación 2" : "generación 1")}: {longitud} bytes");
    }

    private CommandApdu ConstruirFirma(int longitudEsperada) =>
        new(IsoCase.Case2Short, _isoReader!.ActiveProtocol)
        {
            CLA = 0x00,
            INS = 0x2A,
            P1 = 0x9E,
            P2 = 0x9A,
            Le = longitudEsperada,
        };

    public void DetectarLongitudAmpliada()
    {
        LongitudAmpliada = false;
        try
        {
            // EF 0006 is read for three bytes. Only the form 02 01 followed by an indicator byte
            // counts as a declaration.
            byte[] datos = LeerFichero(TacografoConstantes.FidEfExtendedLength, TacografoConstantes.TamanoEfExtendedLength);
            if (datos == null || datos.Length < TacografoConstantes.TamanoEfExtendedLength || datos[0] != 0x02 || datos[1] != 0x01)
            {
                _fileLogger.Info("La tarjeta no declara campos de longitud ampliada");
                return;
            }
            byte indicador = datos[2];
            // Bit 0x01 marks support over T=1 and bit 0x10 marks support over T=0. Only the bit
            // for the protocol in use sets LongitudAmpliada.
            bool enT1 = (indicador & 0x01) != 0;
            bool enT0 = (indicador & 0x10) != 0;
            LongitudAmpliada = _isoReader!.ActiveProtocol == SCardProtocol.T1 && enT1
                || _isoReader.ActiveProtocol == SCardProtocol.T0 && enT0;
            _fileLogger.Info($"Longitud ampliada declarada por la tarjeta: T=0 {enT0}, T=1 {enT1}. Protocolo activo {_isoReader.ActiveProtocol}, aplicable {LongitudAmpliada}");
        }
        catch (ExcepcionTarjeta ex)
        {
            _fileLogger.Warn("No se pudo determinar si la tarjeta admite longitud ampliada: " + ex.Message);
        }
    }

    private ushort Transmitir(CommandApdu comando, out byte[] datos)
    {
        Response respuesta = _isoReader!.Transmit(comando);
        // A response with no data is turned into an empty array, so callers can test Length
        // without checking for null.
        datos = respuesta.GetData() ?? [];
        return (ushort)(respuesta.SW1 << 8 | respuesta.SW2);
    }

    /// <summary>
    /// Counts every read fragment against the session cap, so one session cannot read more than
    /// that across all files.
    /// </summary>
    private void AcumularBytes(int cantidad)
    {
        _bytesLeidosEnSesion += cantidad;
        if (_bytesLeidosEnSesion > TacografoConstantes.MaxBytesPorSesion)
            throw new ExcepcionTarjeta($"La sesión ha superado el tope de {TacografoConstantes.MaxBytesPorSesion} bytes leídos");
    }

    public void Dispose()
    {
        // Dispose is idempotent. The card is reset on disconnect and the reader is disposed, and
        // each step is attempted even if the other fails.
        if (_liberada) return;
        _liberada = true;
        try
        {
            _isoReader?.Disconnect(SCardReaderDisposition.Reset);
        }
        catch (Exception ex)
        {
            _fileLogger.Warn("No se pudo reiniciar la tarjeta al desconectar: " + ex.Message);
        }
        try
        {
            _isoReader?.Dispose();
        }
        catch (Exception ex)
        {
            _fileLogger.Error(ex, "Error liberando la sesión con la tarjeta");
        }
    }
}
