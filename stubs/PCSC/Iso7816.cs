// Stands in for pcsc-sharp's PCSC.Iso7816: only the members PelnoVan calls. IsoReader connects and
// transmits through libpcsclite.so.1; CommandApdu builds ISO 7816-4 short APDUs of cases 1 to 4.
using System.Text;

namespace PCSC.Iso7816;

public enum IsoCase { Case1, Case2Short, Case3Short, Case4Short }

public enum InstructionCode : byte { SelectFile = 0xA4, ReadBinary = 0xB0 }

public sealed class CommandApdu(IsoCase isoCase, SCardProtocol protocol)
{
    internal SCardProtocol Protocolo => protocol;
    public byte CLA { get; set; }
    public byte INS { get; set; }
    public InstructionCode Instruction { get => (InstructionCode)INS; set => INS = (byte)value; }
    public byte P1 { get; set; }
    public byte P2 { get; set; }
    public byte[] Data { get; set; } = [];
    /// <summary>Bytes expected in the answer, 1 to 256; 256 goes as 00.</summary>
    public int Le { get; set; }

    public byte[] ToArray()
    {
        List<byte> bytes = [CLA, INS, P1, P2];
        if (isoCase is IsoCase.Case3Short or IsoCase.Case4Short)
        {
            if (Data.Length is 0 or > 255) throw new ArgumentException($"Lc de {Data.Length} bytes no cabe en un APDU corto");
            bytes.Add((byte)Data.Length);
            bytes.AddRange(Data);
        }
        if (isoCase is IsoCase.Case2Short or IsoCase.Case4Short)
        {
            if (Le is < 1 or > 256) throw new ArgumentException($"Le de {Le} no cabe en un APDU corto");
            bytes.Add((byte)Le);
        }
        return bytes.ToArray();
    }
}

public sealed class Response(byte[] data, byte sw1, byte sw2)
{
    public byte SW1 { get; } = sw1;
    public byte SW2 { get; } = sw2;

    public byte[] GetData() => data;
}

public sealed class IsoReader : IDisposable
{
    private readonly ISCardContext _contexto;
    private readonly bool _liberarContexto;
    private nint _tarjeta;

    public SCardProtocol ActiveProtocol { get; }

    public IsoReader(ISCardContext context, string readerName, SCardShareMode mode, SCardProtocol protocol, bool releaseContextOnDispose)
    {
        _contexto = context;
        _liberarContexto = releaseContextOnDispose;
        PcscLite.Comprobar(PcscLite.SCardConnect(((SCardContext)context).Manejador, Encoding.UTF8.GetBytes(readerName + "\0"),
            (nint)mode, (nint)protocol, out _tarjeta, out nint activo));
        ActiveProtocol = (SCardProtocol)activo;
    }

    public Response Transmit(CommandApdu apdu)
    {
        byte[] comando = apdu.ToArray();
        var envio = new PcscLite.ScardIoRequest { Protocolo = (nint)apdu.Protocolo, Longitud = 2 * nint.Size };
        byte[] respuesta = new byte[65538];
        nint longitud = respuesta.Length;
        PcscLite.Comprobar(PcscLite.SCardTransmit(_tarjeta, ref envio, comando, comando.Length, 0, respuesta, ref longitud));
        if (longitud < 2) throw new PCSC.Exceptions.PCSCException(0x80100016);
        int n = (int)longitud;
        return new Response(respuesta[..(n - 2)], respuesta[n - 2], respuesta[n - 1]);
    }

    public void Disconnect(SCardReaderDisposition disposition)
    {
        if (_tarjeta == 0) return;
        nint tarjeta = _tarjeta;
        _tarjeta = 0;
        PcscLite.Comprobar(PcscLite.SCardDisconnect(tarjeta, (nint)disposition));
    }

    public void Dispose()
    {
        if (_tarjeta != 0) Disconnect(SCardReaderDisposition.Leave);
        if (_liberarContexto) _contexto.Dispose();
    }
}
