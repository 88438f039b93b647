/*
 * Holds two fixed tables of elementary-file descriptors, one per card generation. Each entry pairs
 * a file identifier with a name, a signed flag and the card types it applies to, and some
 * second-generation entries are also marked as version-2-only. Aplicables takes one of these
 * tables, plus the card type and structure version read from the card, and lazily yields the
 * subset to process in table order. The tables are static lists created once, so callers only
 * enumerate them.
 */
using System.Collections.Generic;

namespace PelnoVan.Tacografo;

/// <summary>
/// Ficheros elementales de la aplicación de tacógrafo de cada generación, filtrados según el tipo de
/// tarjeta y la versión de estructura que declara.
/// </summary>
public static class EstructuraTarjeta
{
    /// <summary>
    /// Filtering runs only when the result is enumerated, and again on each enumeration. The
    /// descriptors come back in the same order as in the table passed in.
    /// </summary>
    public static IEnumerable<DescriptorEf> Aplicables(IReadOnlyList<DescriptorEf> estructura,
        TipoTarjeta tipo, VersionEstructura version)
    {
        // Only a workshop card selects the workshop flag; every other type, including
        // TipoTarjeta.Desconocido, is filtered as a driver card. This is how the two Card_Download
        // entries, 0x050E and 0x0509, resolve to the one that matches the card.
        var donde = tipo == TipoTarjeta.Taller ? AplicaA.Taller : AplicaA.Conductor;
        foreach (var ef in estructura)
        {
            // Bitwise test: an entry survives only when its Tarjetas flags share at least one bit
            // with the chosen card type, so an entry marked for the other card type alone is
            // skipped.
            if ((ef.Tarjetas & donde) == 0) continue;
            // Version-2-only entries need an exact Version2 match, so both Version1 and an
            // unrecognised version drop them. For example, 0x0531 Calibration_Add_Data on a
            // version-1 workshop card passes the type check above and is still skipped here.
            // Generacion1 has no such entries, so this line never removes anything from it.
            if (ef.SoloVersion2 && version != VersionEstructura.Version2) continue;
            yield return ef;
        }
    }

    /// <summary>
    /// Primera generación. El permiso de conducción solo está en las tarjetas de conductor y la
    /// calibración solo en las de taller, y cada una lleva su propio fichero de descarga.
    /// </summary>
    public static IReadOnlyList<DescriptorEf> Generacion1 { get; } =
    [
        new(0x0501, "Application_Identification", Firmado: true, AplicaA.Ambas),
        new(0xC100, "Card_Certificate", Firmado: false, AplicaA.Ambas),
        new(0xC108, "CA_Certificate", Firmado: false, AplicaA.Ambas),
        new(0x0520, "Identification", Firmado: true, AplicaA.Ambas),
        new(0x050E, "Card_Download", Firmado: true, AplicaA.Conductor),
        new(0x0509, "Card_Download", Firmado: true, AplicaA.Taller),
        new(0x0521, "Driving_Licence_Info", Firmado: true, AplicaA.Conductor),
        new(0x050A, "Calibration", Firmado: true, AplicaA.Taller),
        new(0x0502, "Events_Data", Firmado: true, AplicaA.Ambas),
        new(0x0503, "Faults_Data", Firmado: true, AplicaA.Ambas),
        new(0x0504, "Driver_Activity_Data", Firmado: true, AplicaA.Ambas),
        new(0x0505, "Vehicles_Used", Firmado: true, AplicaA.Ambas),
        new(0x0506, "Places", Firmado: true, AplicaA.Ambas),
        new(0x0507, "Current_Usage", Firmado: true, AplicaA.Ambas),
        new(0x0508, "Control_Activity_Data", Firmado: true, AplicaA.Ambas),
        new(0x0522, "Specific_Conditions", Firmado: true, AplicaA.Ambas),
    ];

    /// <summary>
    /// Segunda generación. Los ficheros marcados como solo de la versión 2 se omiten en las tarjetas
    /// de versión 1.
    /// </summary>
    public static IReadOnlyList<DescriptorEf> Generacion2 { get; } =
    [
        new(0x0501, "Application_Identification", Firmado: true, AplicaA.Ambas),
        new(0xC101, "CardSignCertificate", Firmado: false, AplicaA.Ambas),
        new(0xC108, "CA_Certificate", Firmado: false, AplicaA.Ambas),
        new(0xC109, "Link_Certificate", Firmado: false, AplicaA.Ambas),
        new(0x0520, "Identification", Firmado: true, AplicaA.Ambas),
        new(0x050E, "Card_Download", Firmado: true, AplicaA.Conductor),
        new(0x0509, "Card_Download", Firmado: true, AplicaA.Taller),
        new(0x0521, "Driving_Licence_Info", Firmado: true, AplicaA.Conductor),
        new(0x050A, "Calibration", Firmado: true, AplicaA.Taller),
        new(0x0502, "Events_Data", Firmado: true, AplicaA.Ambas),
        new(0x0503, "Faults_Data", Firmado: true, AplicaA.Ambas),
        new(0x0504, "Driver_Activity_Data", Firmado: true, AplicaA.Ambas),
        new(0x0505, "Vehicles_Used", Firmado: true, AplicaA.Ambas),
        new(0x0506, "Places", Firmado: true, AplicaA.Ambas),
        new(0x0507, "Current_Usage", Firmado: true, AplicaA.Ambas),
        new(0x0508, "Control_Activity_Data", Firmado: true, AplicaA.Ambas),
        new(0x0522, "Specific_Conditions", Firmado: true, AplicaA.Ambas),
        new(0x0523, "VehicleUnits_Used", Firmado: true, AplicaA.Ambas),
        new(0x0524, "GNSS_Places", Firmado: true, AplicaA.Ambas),
        new(0x0525, "Application_Identification_V2", Firmado: true, AplicaA.Ambas, SoloVersion2: true),
        new(0x0526, "Places_Authentication", Firmado: true, AplicaA.Ambas, SoloVersion2: true),
        new(0x0527, "GNSS_Places_Authentication", Firmado: true, AplicaA.Ambas, SoloVersion2: true),
        new(0x0528, "Border_Crossings", Firmado: true, AplicaA.Ambas, SoloVersion2: true),
        new(0x0529, "Load_Unload_Operations", Firmado: true, AplicaA.Ambas, SoloVersion2: true),
        new(0x0530, "Load_Type_Entries", Firmado: true, AplicaA.Ambas, SoloVersion2: true),
        new(0x0531, "Calibration_Add_Data", Firmado: true, AplicaA.Taller, SoloVersion2: true),
    ];
}
