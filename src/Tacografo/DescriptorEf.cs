namespace PelnoVan.Tacografo;

/// <summary>
/// Una entrada de la estructura de ficheros de la aplicación de tacógrafo en la tarjeta.
/// </summary>
/// <param name="Fid">File identifier del EF en la tarjeta.</param>
/// <param name="Nombre">Nombre del EF, para los logs.</param>
/// <param name="Firmado">Si el fichero va firmado y, por tanto, se pide su resumen y su firma.</param>
/// <param name="Tarjetas">Tipos de tarjeta en los que se descarga el fichero.</param>
/// <param name="SoloVersion2">Si el fichero solo existe en tarjetas de versión 2.</param>
public sealed record DescriptorEf(
    ushort Fid,
    string Nombre,
    bool Firmado,
    AplicaA Tarjetas,
    bool SoloVersion2 = false);
