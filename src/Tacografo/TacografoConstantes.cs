/*
 * Gathers the constants used to talk to tachograph cards. SondeadorTarjeta passes the file
 * identifiers and fixed sizes to LeerFichero, the AIDs to SeleccionarAplicacion, and compares the
 * version bytes against Application_Identification. Changing a value here changes what every probe
 * selects or reads.
 */
namespace PelnoVan.Tacografo;

/// <summary>
/// Constantes de las tarjetas del tacógrafo: identificadores de fichero, tamaños, palabras de
/// estado y AID de las aplicaciones.
/// </summary>
public static class TacografoConstantes
{
    public const ushort FidEfIcc = 0x0002;
    public const ushort FidEfIc = 0x0005;

    public const ushort FidEfExtendedLength = 0x0006;
    public const ushort FidEfDir = 0x2F00;

    public const int TamanoEfIcc = 25;
    public const int TamanoEfIc = 8;
    public const int TamanoEfExtendedLength = 3;

    public const ushort FidEfApplicationIdentification = 0x0501;
    public const ushort FidEfIdentification = 0x0520;
    public const ushort FidEfApplicationIdentificationV2 = 0x0525;

    public const ushort FidEfCardDownloadConductor = 0x050E;
    public const ushort FidEfCardDownloadTaller = 0x0509;

    public const int LongitudCardIdentification = 65;
    public const int DesplazamientoCardNumber = 1;
    public const int LongitudCardNumber = 16;

    /// <summary>Mínimo legible del Application_Identification en ambas generaciones.</summary>
    public const int LongitudMinimaApplicationIdentification = 3;

    /// <summary>
    /// DeducirVersion reads byte 2 only when byte 1 equals this value; otherwise the version is
    /// deduced from whether the EF Application_Identification_V2 can be selected.
    /// </summary>
    public const byte VersionEstructuraAlta = 0x01;

    /// <summary>
    /// In byte 2, 0x00 maps to Version1 and 0x01 to Version2; any other value falls back to the
    /// presence of that EF.
    /// </summary>
    public const byte VersionEstructuraBajaV1 = 0x00;

    public const byte VersionEstructuraBajaV2 = 0x01;

    public const byte TipoBloqueDatosG1 = 0x00;
    public const byte TipoBloqueFirmaG1 = 0x01;
    public const byte TipoBloqueDatosG2 = 0x02;
    public const byte TipoBloqueFirmaG2 = 0x03;

    public const int MaxLongitudBloque = 65534;

    public const ushort SwOk = 0x9000;

    public const ushort SwDatosPosiblementeCorruptos = 0x6281;

    public const ushort SwLongitudIncorrecta = 0x6700;

    public const ushort SwSeguridadNoSatisfecha = 0x6982;

    public const ushort SwCondicionesDeUsoNoSatisfechas = 0x6985;

    public const ushort SwFaltaEfActual = 0x6986;
    public const ushort SwArchivoNoEncontrado = 0x6A82;

    public const ushort SwDesviacionFueraDelEf = 0x6B00;

    public const ushort SwPrefijoLongitudExacta = 0x6C00;

    public const int DesviacionMaximaInsPar = 0x7FFF;

    public const int TamanoMaximoEf = 0x10000;

    public const int MaxBloqueCorto = 0xFF;
    public const int MaxBytesPorSesion = 1024 * 1024;
    public const int MaxLecturasPorFichero = 4096;

    /// <summary>
    /// These are expression-bodied properties, so each access returns a new array, and a caller
    /// that changes the bytes cannot alter later selections.
    /// </summary>
    public static byte[] AidGeneracion1 => new byte[] { 0xFF, 0x54, 0x41, 0x43, 0x48, 0x4F };
    public static byte[] AidGeneracion2 => new byte[] { 0xFF, 0x53, 0x4D, 0x52, 0x44, 0x54 };
}
