using System;

namespace PelnoVan.Tacografo;

/// <summary>
/// A qué descargas se aplica algo: de conductor, de taller o de las dos.
/// Cada valor es una sola posición de bit, de modo que la combinación de los dos
/// da exactamente <see cref="Ambas"/>.
/// </summary>
[Flags]
public enum AplicaA
{
    /// <summary>Descarga de tarjeta de conductor.</summary>
    Conductor = 1,

    /// <summary>Descarga de tarjeta de taller.</summary>
    Taller = 2,

    /// <summary>Las dos descargas.</summary>
    Ambas = Conductor | Taller,
}
