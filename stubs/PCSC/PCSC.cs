// Stands in for pcsc-sharp (namespaces PCSC and PCSC.Exceptions): only the members PelnoVan calls,
// doing the real work through the system PC/SC library, libpcsclite.so.1. On Linux 64-bit pcsclite's
// DWORD and LONG are unsigned long and long, hence nint in the signatures.
using System.Runtime.InteropServices;
using System.Text;
using PCSC.Exceptions;

namespace PCSC
{
    public enum SCardScope { System = 2 }

    public enum SCardShareMode { Exclusive = 1, Shared = 2 }

    [Flags]
    public enum SCardProtocol { T0 = 1, T1 = 2, Any = T0 | T1 }

    public enum SCardReaderDisposition { Leave = 0, Reset = 1 }

    public interface ISCardContext : IDisposable
    {
        string[] GetReaders();
    }

    public sealed class ContextFactory
    {
        public static ContextFactory Instance { get; } = new();

        public ISCardContext Establish(SCardScope scope)
        {
            PcscLite.Comprobar(PcscLite.SCardEstablishContext((nint)scope, 0, 0, out nint contexto));
            return new SCardContext(contexto);
        }
    }

    internal sealed class SCardContext(nint manejador) : ISCardContext
    {
        private const uint SinLectores = 0x8010002E;

        internal nint Manejador { get; private set; } = manejador;

        public string[] GetReaders()
        {
            nint longitud = 0;
            nint codigo = PcscLite.SCardListReaders(Manejador, null, null, ref longitud);
            if ((uint)codigo == SinLectores) return [];
            PcscLite.Comprobar(codigo);
            byte[] nombres = new byte[longitud];
            codigo = PcscLite.SCardListReaders(Manejador, null, nombres, ref longitud);
            if ((uint)codigo == SinLectores) return [];
            PcscLite.Comprobar(codigo);
            // A multi-string: names ended by NUL, the list by a second NUL.
            return Encoding.UTF8.GetString(nombres, 0, (int)longitud).Split('\0', StringSplitOptions.RemoveEmptyEntries);
        }

        public void Dispose()
        {
            if (Manejador == 0) return;
            PcscLite.SCardReleaseContext(Manejador);
            Manejador = 0;
        }
    }

    internal static class PcscLite
    {
        private const string Biblioteca = "libpcsclite.so.1";

        [StructLayout(LayoutKind.Sequential)]
        internal struct ScardIoRequest
        {
            public nint Protocolo;
            public nint Longitud;
        }

        [DllImport(Biblioteca)]
        internal static extern nint SCardEstablishContext(nint scope, nint reservado1, nint reservado2, out nint contexto);

        [DllImport(Biblioteca)]
        internal static extern nint SCardReleaseContext(nint contexto);

        [DllImport(Biblioteca)]
        internal static extern nint SCardListReaders(nint contexto, byte[] grupos, byte[] lectores, ref nint longitud);

        [DllImport(Biblioteca)]
        internal static extern nint SCardConnect(nint contexto, byte[] lector, nint modo, nint protocolos, out nint tarjeta, out nint protocoloActivo);

        [DllImport(Biblioteca)]
        internal static extern nint SCardDisconnect(nint tarjeta, nint disposicion);

        [DllImport(Biblioteca)]
        internal static extern nint SCardTransmit(nint tarjeta, ref ScardIoRequest envio, byte[] datos, nint longitud,
            nint recepcion, byte[] respuesta, ref nint longitudRespuesta);

        internal static void Comprobar(nint codigo)
        {
            uint error = (uint)codigo;
            switch (error)
            {
                case 0: return;
                case SharingViolationException.Codigo: throw new SharingViolationException();
                case UnresponsiveCardException.Codigo: throw new UnresponsiveCardException();
                default: throw new PCSCException(error);
            }
        }
    }
}

namespace PCSC.Exceptions
{
    public class PCSCException(uint error) : Exception($"PC/SC error 0x{error:X8}")
    {
        public uint Error { get; } = error;
    }

    public sealed class SharingViolationException() : PCSCException(Codigo)
    {
        internal const uint Codigo = 0x8010000B;
    }

    public sealed class UnresponsiveCardException() : PCSCException(Codigo)
    {
        internal const uint Codigo = 0x80100066;
    }
}
