namespace PelnoVan.Tacografo;

/// <summary>
/// Ensambla los bloques leídos de la tarjeta en el fichero de descarga .TGD: por cada
/// bloque, su etiqueta, la longitud en 2 bytes big-endian y los datos.
/// </summary>
public static class EnsambladorTgd
{
    public static byte[] Ensamblar(IReadOnlyList<BloqueTarjeta> bloques)
    {
        int total = 0;
        foreach (var bloque in bloques)
        {
            // The limit rejects a length of exactly 65535 as well, so the largest block written
            // has 65534 bytes.
            if (bloque.Datos.Length >= ushort.MaxValue)
            {
                throw new ExcepcionTarjeta(
                    $"El bloque {bloque.Fid:X4}/{bloque.Tipo:X2} ocupa {bloque.Datos.Length} bytes y no cabe en el campo de longitud de 2 bytes");
            }
            // Each block takes 5 bytes of overhead, which assumes a three-byte tag plus a two-byte
            // length. For example, a 100-byte block adds 105 bytes.
            total += 5 + bloque.Datos.Length;
        }

        // The capacity is precomputed so the stream never needs to grow while writing.
        using var ms = new MemoryStream(total);
        foreach (var bloque in bloques)
        {
            int len = bloque.Datos.Length;
            ms.Write(bloque.Etiqueta);
            // The length is written big-endian: 300 bytes becomes 01 2C.
            ms.WriteByte((byte)(len >> 8));
            ms.WriteByte((byte)(len & 0xFF));
            ms.Write(bloque.Datos);
        }

        return ms.ToArray();
    }
}
