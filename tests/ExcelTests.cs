/*
 * Round-trips the Excel templates. Each test generates a template into the temporary folder, reads
 * its rows back with the matching reader and feeds them to the importer, then checks the rows
 * stored in the database. A workbook without the expected header is refused by the reader.
 */
using Dordevex.App;

namespace Dordevex.Tests;

public class ExcelTests
{
    [Fact]
    public void PlantillaDeSocios_SeLeeYSeImportaSinErrores()
    {
        using var b = new BaseTemporal();
        var planes = new PlanRepository(b.Db).ActivosMembresias();
        var xlsx = Path.Combine(b.Carpeta, "socios.xlsx");
        ExcelSocios.GenerarPlantilla(xlsx, "GYM DEMO", planes);
        var filas = ExcelSocios.LeerFilas(xlsx);

        // The generated member template carries three sample rows, so a fresh import yields three
        // new members and no errors.
        var res = ImportadorSocios.Importar(new SocioRepository(b.Db), planes, b.AdminId, filas);
        Assert.Equal(3, res.Nuevos);
        Assert.Empty(res.Errores);
        var ana = new SocioRepository(b.Db).Buscar("Ana Sofía").Single();
        Assert.Equal("Márquez", ana.ApellidoPaterno);
        Assert.Equal("López", ana.ApellidoMaterno);
        Assert.True(new MembresiaRepository(b.Db).Evaluar(ana.Id).Permitido);

        // Importar el mismo archivo otra vez no duplica.
        var otraVez = ImportadorSocios.Importar(new SocioRepository(b.Db), planes, b.AdminId, ExcelSocios.LeerFilas(xlsx));
        Assert.Equal(0, otraVez.Nuevos);
        // All three rows are counted in Saltados, which is how the importer reports rows matching
        // members already stored.
        Assert.Equal(3, otraVez.Saltados);
    }

    [Fact]
    public void PlantillaDeProductos_SeLeeYSeImporta()
    {
        using var b = new BaseTemporal();
        var xlsx = Path.Combine(b.Carpeta, "productos.xlsx");
        ExcelProductos.GenerarPlantilla(xlsx, "GYM DEMO");
        var res = ImportadorProductos.Importar(new ProductoRepository(b.Db), ExcelProductos.LeerFilas(xlsx));
        Assert.Equal(3, res.Nuevos);
        Assert.Empty(res.Errores);
        // The expected stock of 24 comes from the template's sample row for that product.
        Assert.Equal(24, new ProductoRepository(b.Db).Activos().Single(p => p.Nombre == "Agua 600ml").Stock);
    }

    [Fact]
    public void HojaAjena_SeRechaza()
    {
        using var b = new BaseTemporal();
        var xlsx = Path.Combine(b.Carpeta, "otra.xlsx");
        // The sheet holds only a "Cliente" header cell, which the member reader does not accept.
        using (var wb = new ClosedXML.Excel.XLWorkbook()) { wb.AddWorksheet("Hoja1").Cell(1, 1).Value = "Cliente"; wb.SaveAs(xlsx); }
        Assert.Throws<InvalidDataException>(() => ExcelSocios.LeerFilas(xlsx));
    }
}
