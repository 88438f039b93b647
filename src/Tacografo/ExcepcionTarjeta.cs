/*
 * Carries a card error. One constructor formats the operation name, the status word as four hex
 * digits and its meaning from Describir into the message; the other takes a ready-made message and
 * leaves the status word unset.
 */
using System;

namespace PelnoVan.Tacografo;

/// <summary>
/// Error de la tarjeta con la palabra de estado recibida y el significado que le da el Apéndice 2.
/// </summary>
public sealed class ExcepcionTarjeta : Exception
{
    /// <summary>
    /// Stays 0 when the exception is built from a plain message, so 0 here means no status word was
    /// received.
    /// </summary>
    public ushort PalabraEstado { get; }

    public ExcepcionTarjeta(string operacion, ushort palabraEstado)
        : base($"{operacion}: la tarjeta respondió SW={palabraEstado:X4} ({Describir(palabraEstado)})")
    {
        PalabraEstado = palabraEstado;
    }

    public ExcepcionTarjeta(string mensaje) : base(mensaje) { }

    /// <summary>
    /// Families that carry a number in their low bits are matched with masks before the exact table
    /// is consulted. 0x6300 masked with 0xFFF0 is not 0x63C0, so it still reaches its own exact
    /// case.
    /// </summary>
    private static string Describir(ushort palabraEstado)
    {
        if ((palabraEstado & 0xFF00) == 0x6100) return "procesamiento normal, hay bytes de respuesta disponibles";
        // The low byte is the exact length the card wants, so 0x6C80 reports 128.
        if ((palabraEstado & 0xFF00) == 0x6C00) return $"longitud incorrecta, la exacta es {palabraEstado & 0xFF}";
        // The low nibble is the number of remaining tries, so 0x63C2 reports 2.
        if ((palabraEstado & 0xFFF0) == 0x63C0) return $"PIN incorrecto, quedan {palabraEstado & 0xF} intentos";
        return palabraEstado switch
        {
            0x6281 => "parte de los datos devueltos puede estar dañada",
            0x6300 => "ha fallado la autenticación",
            0x6400 => "error de ejecución, error de integridad",
            0x6500 => "error de ejecución, ha variado la memoria permanente",
            0x6581 => "error de ejecución, fallo de memoria",
            0x6688 => "error de seguridad",
            0x6700 => "longitud incorrecta (Lc o Le)",
            0x6883 => "se esperaba el último comando de la cadena",
            0x6900 => "comando prohibido, no hay respuesta disponible en T=0",
            0x6982 => "estado de seguridad no satisfecho",
            0x6983 => "método de autenticación bloqueado",
            0x6985 => "condiciones de uso no satisfechas",
            0x6986 => "comando no autorizado, falta el EF actual",
            0x6987 => "faltan objetos de datos de mensajería segura",
            0x6988 => "objetos de datos de mensajería segura incorrectos",
            0x6A80 => "parámetros incorrectos en el campo de datos",
            0x6A82 => "archivo no encontrado",
            0x6A86 => "parámetros P1-P2 incorrectos",
            0x6A88 => "datos referenciados no encontrados",
            0x6B00 => "desviación fuera del EF",
            0x6D00 => "código de instrucción no admitido",
            0x6E00 => "clase no admitida",
            0x6F00 => "otros errores de comprobación",
            _ => "significado no documentado en el Apéndice 2",
        };
    }
}
