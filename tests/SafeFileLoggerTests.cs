/*
 * Checks that SafeFileLogger purges old archives when it is built and rotates the live log once it
 * reaches 2 MB, keeping ten archives.
 */
namespace PelnoVan.Tests;

public class SafeFileLoggerTests
{
    [Fact]
    public void RotaPasadosDosMegasYPurgaHastaDiezArchivadosDeTreintaDias()
    {
        string carpeta = Directory.CreateTempSubdirectory().FullName;
        string ruta = Path.Combine(carpeta, "service.log");
        // Creates twelve archives aged 1 to 11 and 40 days; the two-digit names sort in age order.
        // Construction is expected to drop the 40-day one, older than thirty days, and the 11-day
        // one, beyond the ten kept.
        foreach (int dias in new[] { 40, 11, 10, 9, 8, 7, 6, 5, 4, 3, 2, 1 })
        {
            string archivado = Path.Combine(carpeta, $"service.{dias:00}.log");
            File.WriteAllText(archivado, "");
            File.SetLastWriteTimeUtc(archivado, DateTime.UtcNow.AddDays(-dias));
        }
        string[] Archivados() => Directory.GetFiles(carpeta, "service.*.log").Select(Path.GetFileName).Order().ToArray();

        var logger = new SafeFileLogger(ruta);
        Assert.Equal(Enumerable.Range(1, 10).Select(dias => $"service.{dias:00}.log"), Archivados());

        // On rotation the oldest archive, 10, gives way and the full 2 MB file becomes an archive.
        File.WriteAllBytes(ruta, new byte[2 * 1024 * 1024]);
        logger.Info("tras rotar");

        Assert.EndsWith("tras rotar" + Environment.NewLine, File.ReadAllText(ruta));
        Assert.True(new FileInfo(ruta).Length < 100);
        string[] archivados = Archivados();
        Assert.Equal(10, archivados.Length);
        Assert.DoesNotContain("service.10.log", archivados);
        Assert.Contains(archivados, a => new FileInfo(Path.Combine(carpeta, a)).Length == 2 * 1024 * 1024);
    }
}
