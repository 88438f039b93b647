namespace PelnoVan.Tacografo;

/// <summary>
/// Un bloque del fichero .TGD: los datos o la firma de un EF leído de la tarjeta.
/// </summary>
/// <param name="Fid">File identifier del EF del que salen los datos.</param>
/// <param name="Tipo">Tipo de bloque: datos o firma de la generación 1 o de la 2.</param>
/// <param name="Datos">Contenido del bloque.</param>
public sealed record BloqueTarjeta(ushort Fid, byte Tipo, byte[] Datos)
{
    /// <summary>Etiqueta de tres bytes que precede al bloque: el FID big-endian y el tipo.</summary>
    public byte[] Etiqueta => [(byte)(Fid >> 8), (byte)Fid, Tipo];
}
