using PelnoVan.Seguridad;

namespace PelnoVan.Tacografo;

/// <summary>
/// Detecta qué información hay en la tarjeta que se acaba de abrir y con qué estructura de
/// ficheros trabaja, sin necesidad de leerla por completo. Se apoya en los ficheros que cualquier
/// tarjeta del tacógrafo debe aportar (EF_ICC, EF_IC y Application_Identification).
/// </summary>
public sealed class SondeadorTarjeta
{
    private readonly SesionTarjeta _sesion;
    private readonly SafeFileLogger _fileLogger;

    public SondeadorTarjeta(SesionTarjeta sesion, SafeFileLogger fileLogger)
    {
        _sesion = sesion;
        _fileLogger = fileLogger;
    }

    /// <summary>
    /// Lee lo imprescindible para saber la composición de la tarjeta: EF_ICC, EF_IC y el
    /// Application_Identification de cada aplicación presente.
    /// </summary>
    public PerfilTarjeta Sondear()
    {
        // Selecting the MF and detecting the length mode come first, so every read below runs from
        // a known starting point and with the length mode already settled.
        _sesion.SeleccionarMf();
        _sesion.DetectarLongitudAmpliada();

        byte[] eficc = _sesion.LeerFichero(TacografoConstantes.FidEfIcc, TacografoConstantes.TamanoEfIcc);
        byte[] efic = _sesion.LeerFichero(TacografoConstantes.FidEfIc, TacografoConstantes.TamanoEfIc);

        // Stays null when the card has no generation 1 application. DeducirTipo then falls back to
        // generation 2, and the profile keeps null for this field.
        byte[] idG1 = null;

        bool tieneG1 = _sesion.SeleccionarAplicacion(TacografoConstantes.AidGeneracion1);
        if (tieneG1)
        {
            idG1 = _sesion.LeerFichero(TacografoConstantes.FidEfApplicationIdentification, 0);
        }

        byte[] idG2 = null;
        bool existeEfAppIdentificationV2 = false;

        // Selecting the generation 2 application replaces the generation 1 selection, so idG2 and
        // the V2 file check below apply only to the generation 2 application.
        bool tieneG2 = _sesion.SeleccionarAplicacion(TacografoConstantes.AidGeneracion2);
        if (tieneG2)
        {
            idG2 = _sesion.LeerFichero(TacografoConstantes.FidEfApplicationIdentification, 0);
            // Only whether this file can be selected matters here; its content is not read.
            // DeducirVersion uses its presence as the real structure.
            existeEfAppIdentificationV2 = _sesion.SeleccionarFichero(TacografoConstantes.FidEfApplicationIdentificationV2);
        }

        PerfilTarjeta perfil = new PerfilTarjeta
        {
            TieneGeneracion1 = tieneG1,
            TieneGeneracion2 = tieneG2,
            Tipo = DeducirTipo(idG2 ?? idG1),
            Version = DeducirVersion(tieneG2, idG2, existeEfAppIdentificationV2),
            EfIcc = eficc,
            EfIc = efic,
            ApplicationIdentificationG1 = idG1,
            ApplicationIdentificationG2 = idG2
        };

        _fileLogger.Info($"Sondeo completado: {perfil.Descripcion()}");

        return perfil;
    }

    /// <summary>
    /// El tipo de tarjeta se toma del primer byte del Application_Identification: el de la
    /// aplicación de generación 2 si existe y, si no, el de la de generación 1.
    /// </summary>
    private TipoTarjeta DeducirTipo(byte[] applicationIdentification)
    {
        // A length of at least 3 also makes indexes 1 and 2 safe in DeducirVersion, which applies
        // the same check.
        if (applicationIdentification == null || applicationIdentification.Length < TacografoConstantes.LongitudMinimaApplicationIdentification)
        {
            _fileLogger.Warn("No se ha podido leer el EF Application_Identification: el tipo de tarjeta queda sin determinar");
            return TipoTarjeta.Desconocido;
        }

        byte tipo = applicationIdentification[0];

        if (tipo > 7)
        {
            _fileLogger.Warn($"typeOfTachographCardId con valor no reconocido: {tipo:X2}");
            return TipoTarjeta.Desconocido;
        }

        // Any value from 0 to 7 is cast straight to TipoTarjeta, so the enum values must match the
        // byte values on the card.
        return (TipoTarjeta)tipo;
    }

    /// <summary>
    /// Se usa la versión declarada en el Application_Identification de generación 2. Si no se
    /// reconoce, o no coincide con la presencia del EF Application_Identification_V2, manda la
    /// presencia de ese EF.
    /// </summary>
    private VersionEstructura DeducirVersion(bool tieneGeneracion2, byte[] applicationIdentificationG2, bool existeEfV2)
    {
        if (!tieneGeneracion2)
        {
            return VersionEstructura.NoAplica;
        }

        VersionEstructura declarada = VersionEstructura.Desconocida;

        // Both structure version bytes must be read. A high byte other than VersionEstructuraAlta
        // leaves the declared version unknown. For example, 01 01 declares Version2 and 01 00
        // declares Version1.
        bool versionLegible = applicationIdentificationG2 != null
            && applicationIdentificationG2.Length >= TacografoConstantes.LongitudMinimaApplicationIdentification
            && applicationIdentificationG2[1] == TacografoConstantes.VersionEstructuraAlta;

        if (versionLegible)
        {
            declarada = applicationIdentificationG2[2] switch
            {
                TacografoConstantes.VersionEstructuraBajaV1 => VersionEstructura.Version1,
                TacografoConstantes.VersionEstructuraBajaV2 => VersionEstructura.Version2,
                _ => VersionEstructura.Desconocida
            };
        }

        bool declaraV2 = declarada == VersionEstructura.Version2;

        // When the declared version is unknown, the presence of the V2 file decides alone: present
        // gives Version2, absent gives Version1.
        if (declarada == VersionEstructura.Desconocida)
        {
            VersionEstructura deducida = existeEfV2 ? VersionEstructura.Version2 : VersionEstructura.Version1;
            _fileLogger.Warn($"cardStructureVersion no reconocido en la aplicación de generación 2. Se deduce {deducida} por la presencia del EF Application_Identification_V2");
            return deducida;
        }

        // When the declaration and the file disagree, the file wins. A card that declares Version2
        // without the V2 file is treated as Version1.
        if (declaraV2 != existeEfV2)
        {
            _fileLogger.Warn($"La tarjeta declara {declarada} pero el EF Application_Identification_V2 {(existeEfV2 ? "sí" : "no")} está presente. Se hace caso a la estructura real");
            return existeEfV2 ? VersionEstructura.Version2 : VersionEstructura.Version1;
        }

        return declarada;
    }
}
