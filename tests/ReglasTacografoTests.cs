/*
 * Checks the card-download pieces one at a time: TGD assembly, the table of files per card type
 * and version, status-word messages, probing, chunked reads and signing. Tarjeta loads a virtual
 * card from a dictionary description, and ConSesion runs code against a session on that card.
 */
using System.Text.Json;
using PelnoVan.Tacografo;
using static PelnoVan.Tests.Entorno;

namespace PelnoVan.Tests;

/// <summary>The rules of the card download, on virtual cards where they need one.</summary>
public class ReglasTacografoTests
{
    private const string AidG1 = "FF544143484F", AidG2 = "FF534D524454";
    /// <summary>
    /// Files placed outside any application on every virtual card here: 0002 holds 25 generated
    /// bytes and 0005 holds 8.
    /// </summary>
    private static readonly Dictionary<string, string> Mf = new() { ["0002"] = Hex(25, 2), ["0005"] = Hex(8, 5) };

    /// <summary>
    /// Makes repeatable filler: byte i is i*7 plus the seed, cut to 8 bits. For example, Hex(3, 1)
    /// gives 01 08 0F, that is "01080F".
    /// </summary>
    private static string Hex(int longitud, int semilla) =>
        Convert.ToHexString(Enumerable.Range(0, longitud).Select(i => (byte)(i * 7 + semilla)).ToArray());

    [Fact]
    public void EnsambladorTgdEscribeEtiquetaYLongitudBigEndianYRechazaUnBloqueDe65535Bytes()
    {
        // Each block is written as a two-byte tag, a type byte and a two-byte big-endian length.
        // Tag 0x0520, type 2 and length 300 = 0x012C give 05 20 02 01 2C, so the second block
        // starts at 5 + 300 = 305.
        byte[] tgd = EnsambladorTgd.Ensamblar([new BloqueTarjeta(0x0520, 2, new byte[300]), new BloqueTarjeta(0xC108, 1, [7])]);

        Assert.Equal(new byte[] { 0x05, 0x20, 0x02, 0x01, 0x2C }, tgd[..5]);
        Assert.Equal(new byte[] { 0xC1, 0x08, 0x01, 0x00, 0x01, 7 }, tgd[305..]);
        Assert.Throws<ExcepcionTarjeta>(() => EnsambladorTgd.Ensamblar([new BloqueTarjeta(0x0504, 0, new byte[65535])]));
    }

    [Fact]
    public void AplicablesDaLosFicherosDeConductorODeTallerYQuitaLosDeVersion2EnLaVersion1()
    {
        // Gives the file ids that the second-generation table lists for one card type and
        // structure version.
        ushort[] Fids(TipoTarjeta tipo, VersionEstructura version) =>
            EstructuraTarjeta.Aplicables(EstructuraTarjeta.Generacion2, tipo, version).Select(ef => ef.Fid).ToArray();
        ushort[] conductor = Fids(TipoTarjeta.Conductor, VersionEstructura.Version2);
        ushort[] taller = Fids(TipoTarjeta.Taller, VersionEstructura.Version1);

        Assert.Contains((ushort)0x050E, conductor);
        Assert.Contains((ushort)0x0525, conductor);
        Assert.DoesNotContain((ushort)0x0509, conductor);
        Assert.Contains((ushort)0x0509, taller);
        Assert.Contains((ushort)0x050A, taller);
        Assert.DoesNotContain((ushort)0x050E, taller);
        Assert.DoesNotContain(taller, fid => fid is >= 0x0525 and <= 0x0531);
    }

    [Fact]
    public void ExcepcionTarjetaDescribeLaPalabraDeEstado()
    {
        // The message names the command, then the status word in four hex digits, then its
        // meaning. 6Cxx carries the exact length in its low byte (0x80 = 128), and 63Cx carries
        // the PIN tries left in its low nibble.
        Assert.Equal("READ: la tarjeta respondió SW=6C80 (longitud incorrecta, la exacta es 128)", new ExcepcionTarjeta("READ", 0x6C80).Message);
        Assert.EndsWith("(PIN incorrecto, quedan 2 intentos)", new ExcepcionTarjeta("VERIFY", 0x63C2).Message);
        Assert.EndsWith("(archivo no encontrado)", new ExcepcionTarjeta("SELECT", 0x6A82).Message);
        Assert.EndsWith("(significado no documentado en el Apéndice 2)", new ExcepcionTarjeta("SELECT", 0x6A99).Message);
    }

    [Fact]
    public void SondeoDaElTipoYLaVersionDeLaEstructuraReal()
    {
        // Declares version 2 without EF 0525: the structure wins, version 1.
        using (Tarjeta(Descripcion(Mf, (AidG2, 64, new() { ["0501"] = "020101" }))))
        {
            // This card has only the second-generation application, so TieneGeneracion1 is false.
            PerfilTarjeta taller = ConSesion(sesion => new SondeadorTarjeta(sesion, Log).Sondear());
            Assert.Equal((TipoTarjeta.Taller, false, VersionEstructura.Version1, "G2V1"),
                (taller.Tipo, taller.TieneGeneracion1, taller.Version, taller.EtiquetaVersion));
        }
        // Declares version 1 with EF 0525: version 2.
        using (Tarjeta(Descripcion(Mf, (AidG1, 128, new() { ["0501"] = "010002" }), (AidG2, 64, new() { ["0501"] = "010100", ["0525"] = "00" }))))
        {
            PerfilTarjeta conductor = ConSesion(sesion => new SondeadorTarjeta(sesion, Log).Sondear());
            Assert.Equal((TipoTarjeta.Conductor, true, VersionEstructura.Version2), (conductor.Tipo, conductor.TieneGeneracion1, conductor.Version));
            Assert.Equal(Convert.FromHexString(Mf["0002"]), conductor.EfIcc);
        }
    }

    [Fact]
    public void LeeEnMitadesHastaElFinalPasaAlInsImparYBuscaLaLongitudDeFirma()
    {
        // The card reads at most 100 bytes at once: 255 and 127 get 6700, then blocks of 63.
        string corto = Hex(600, 1), justo = Hex(504, 2), largo = Hex(33000, 3);
        // Each file is sized to hit one case. 600 bytes are nine blocks of 63 plus a last one of
        // 33. 504 bytes are exactly eight blocks of 63, so the next read lands on the end. 33000
        // bytes run past offset 32767.
        var descripcion = new Dictionary<string, object>
        {
            ["ficheros"] = Mf,
            ["bloqueMaximo"] = 100,
            ["aplicaciones"] = new object[]
            {
                new { aid = AidG1, longitudFirma = 128, ficheros = new Dictionary<string, string> { ["0504"] = corto, ["0506"] = justo, ["0507"] = largo } },
                new { aid = AidG2, longitudFirma = 132, ficheros = new Dictionary<string, string> { ["0501"] = "010101" } },
            },
        };
        using var tarjeta = Tarjeta(descripcion);

        ConSesion(sesion =>
        {
            Assert.True(sesion.SeleccionarAplicacion(Convert.FromHexString(AidG1)));
            // A short last block, 6B00 after a whole last block, and offsets past 7FFF with B1.
            Assert.Equal(corto, Convert.ToHexString(sesion.LeerFichero(0x0504)));
            Assert.Equal(justo, Convert.ToHexString(sesion.LeerFichero(0x0506)));
            Assert.Equal(largo, Convert.ToHexString(sesion.LeerFichero(0x0507)));
            // A file the application lacks reads as null instead of throwing.
            Assert.Null(sesion.LeerFichero(0x0508));
            // A signature before any hash: 6985 is no length to try again.
            Assert.Equal(0x6985, Assert.Throws<ExcepcionTarjeta>(() => sesion.FirmarResumen(0x0507, false)).PalabraEstado);

            // Signing runs in this order: select the application, select the file, hash the
            // selected file, then sign. The signature comes back at this application's 132 bytes.
            Assert.True(sesion.SeleccionarAplicacion(Convert.FromHexString(AidG2)));
            Assert.True(sesion.SeleccionarFichero(0x0501));
            sesion.CalcularResumenDelFicheroSeleccionado(0x0501);
            Assert.Equal(132, sesion.FirmarResumen(0x0501, true).Length);
            // Returns 0 only because ConSesion takes a function that has a result.
            return 0;
        });
    }

    [Fact]
    public async Task DescargaUnaTarjetaDeTallerSoloConPermitirTarjetaTallerYPoneACeroSusCalibrados()
    {
        // Builds a leading byte, then the 16-character card number as ASCII hex, then 48 filler
        // bytes. The tgd reply is expected to carry that number back.
        string identificacion = "0D" + Convert.ToHexString("T000000000000101"u8.ToArray()) + Hex(48, 9);
        using var tarjeta = Tarjeta(Descripcion(Mf,
            (AidG1, 128, new() { ["0501"] = "020002", ["0520"] = identificacion, ["0509"] = "0007" }),
            (AidG2, 64, new() { ["0501"] = "020101", ["0520"] = identificacion, ["0509"] = "0007", ["0525"] = "00" })));
        int puertoApi = PuertoLibre();
        using var api = ApiVales(puertoApi, "vale-1", "vale-2");

        // Starts a fresh service on a free port for each read, appends the extra settings, and
        // disposes the service afterwards. Each call uses a different voucher from the shared API.
        async Task<List<JsonElement>> Leer(string vale, params string[] ajustes)
        {
            int puerto = PuertoLibre();
            using var servicio = Servicio([$"--Seguridad:Puerto={puerto}", $"--Seguridad:ApisPermitidas:0=http://localhost:{puertoApi}", .. ajustes]);
            using var cliente = await Conectar(puerto);
            return await Lectura(cliente, vale, puertoApi);
        }

        List<JsonElement> rechazada = await Leer("vale-1");
        Assert.Equal("La descarga de tarjetas de taller no está permitida", rechazada[^1].GetProperty("mensaje").GetString());
        List<JsonElement> permitida = await Leer("vale-2", "--Tacografo:PermitirTarjetaTaller=true");
        Assert.Equal("T000000000000101", permitida.Single(r => r.GetProperty("tipo").GetString() == "tgd").GetProperty("numeroTarjeta").GetString());

        // Reads the card directly, outside the service, once both downloads are done.
        ConSesion(sesion =>
        {
            foreach (string aid in new[] { AidG1, AidG2 })
            {
                sesion.SeleccionarAplicacion(Convert.FromHexString(aid));
                Assert.Equal(new byte[2], sesion.LeerFichero(0x0509));
            }
            return 0;
        });
    }
}
