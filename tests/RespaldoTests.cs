/*
 * Checks that a backup zip carries a manifest with member and photo counts and the schema version,
 * and that restoring it replaces the live data and photos. A zip without a manifest is refused and
 * the database stays usable.
 */
namespace Dordevex.Tests;

public class RespaldoTests
{
    [Fact]
    public void Respaldo_ZipConManifiesto_SeLeeYSeRestaura()
    {
        using var b = new BaseTemporal();
        b.NuevoSocio("Antes");
        File.WriteAllText(Path.Combine(b.Db.FotosDir, "1.jpg"), "foto");
        var zip = Path.Combine(b.Carpeta, "respaldo.zip");
        var servicio = new RespaldoService(b.Db);
        var m = servicio.Crear(zip);
        Assert.Equal(1, m.Socios);
        Assert.Equal(1, m.Fotos);
        Assert.Equal(b.Db.SchemaVersion(), RespaldoService.LeerManifiesto(zip)!.Esquema);

        b.NuevoSocio("Despues");
        Assert.Equal(2, new SocioRepository(b.Db).Contar());
        // Restoring drops the member added after the backup and brings back the photo file.
        servicio.Restaurar(zip);
        Assert.Equal("Antes", Assert.Single(new SocioRepository(b.Db).Listar()).Nombre);
        Assert.True(File.Exists(Path.Combine(b.Db.FotosDir, "1.jpg")));
    }

    [Fact]
    public void Respaldo_UnArchivoAjenoSeRechaza()
    {
        using var b = new BaseTemporal();
        var ajeno = Path.Combine(b.Carpeta, "otro.zip");
        using (var z = System.IO.Compression.ZipFile.Open(ajeno, System.IO.Compression.ZipArchiveMode.Create))
            z.CreateEntry("datos.db");
        Assert.Null(RespaldoService.LeerManifiesto(ajeno));
        // After the refused restore the database is still writable: adding one member gives a
        // count of 1.
        Assert.Throws<InvalidDataException>(() => new RespaldoService(b.Db).Restaurar(ajeno));
        b.NuevoSocio();
        Assert.Equal(1, new SocioRepository(b.Db).Contar());
    }
}
