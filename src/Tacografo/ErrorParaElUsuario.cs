namespace PelnoVan.Tacografo;

/// <summary>
/// Error cuyo mensaje está pensado para mostrarse tal cual al usuario.
/// </summary>
public sealed class ErrorParaElUsuario : Exception
{
    /// <summary>
    /// The message is passed unchanged to the base exception.
    /// </summary>
    public ErrorParaElUsuario(string mensaje) : base(mensaje) { }
}
