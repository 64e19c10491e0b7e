namespace Dordevex.Tests;

public class SociosTests
{
    [Fact]
    public void SocioConTarjeta_SeEncuentraPorTarjetaOCodigo()
    {
        using var b = new BaseTemporal();
        var repo = new SocioRepository(b.Db);
        var id = b.NuevoSocio("Ana", tarjeta: "CARD-001");
        var s = repo.BuscarPorTarjetaOCodigo("CARD-001");
        Assert.Equal(id, s!.Id);
        Assert.Equal("Ana Pérez", s.NombreCompleto);
        Assert.True(s.Activo);
        Assert.Equal(id, repo.BuscarPorCredencial(TipoCredencial.Rfid, "CARD-001")!.Id);

        var codigo = repo.GenerarYAsignarCodigo(id);
        Assert.Equal(id, repo.BuscarPorTarjetaOCodigo(codigo)!.Id);
        Assert.Equal(codigo, repo.CodigoDe(id));

        // Una tarjeta nueva reemplaza la anterior.
        repo.AsignarTarjeta(id, "04A1B2C3");
        Assert.Null(repo.BuscarPorTarjetaOCodigo("CARD-001"));
        Assert.Equal("04A1B2C3", repo.TarjetaDe(id));
        Assert.Null(repo.BuscarPorTarjetaOCodigo("NADA"));
    }

    [Fact]
    public void Codigos_SonUnicosEntreSociosYEmpleados()
    {
        using var b = new BaseTemporal();
        var socioId = b.NuevoSocio(tarjeta: "AABBCCDD");
        var empId = new EmpleadoRepository(b.Db).Add(new Empleado { Nombre = "Raúl", Puesto = "COACH" });
        var creds = new EmpleadoCredencialRepository(b.Db);
        Assert.True(creds.EstaTomado("AABBCCDD"));

        var codigo = creds.GenerarYAsignarCodigo(empId);
        Assert.Equal(empId, creds.BuscarPorTarjetaOCodigo(codigo)!.Id);
        Assert.True(creds.EstaTomado(codigo));
        Assert.False(creds.EstaTomado(codigo, empId));
        Assert.NotEqual(codigo, new SocioRepository(b.Db).GenerarYAsignarCodigo(socioId));

        new EmpleadoRepository(b.Db).SetActivo(empId, false);
        Assert.Null(creds.BuscarPorTarjetaOCodigo(codigo));
    }

    [Fact]
    public void Socio_ConHistorialNoSeBorra()
    {
        using var b = new BaseTemporal();
        var repo = new SocioRepository(b.Db);
        var conPago = b.NuevoSocio("Con");
        new PagoRepository(b.Db).Registrar(conPago, null, 50m, MetodoPago.Efectivo, "Visita", b.AdminId);
        Assert.False(repo.Delete(conPago));
        var sinNada = b.NuevoSocio("Sin", tarjeta: "11223344");
        Assert.True(repo.Delete(sinNada));
        Assert.Null(repo.GetById(sinNada));
        Assert.Single(repo.Buscar("con"));
    }
}
