/*
 * Tests member and employee credentials, the member deletion rules and the member importer. Cards
 * and generated codes are looked up through the same BuscarPorTarjetaOCodigo call, and members and
 * employees share one space of cards and codes. The importer test feeds hand-built rows and checks
 * how each one is counted.
 */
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
        // NuevoSocio fills in Pérez as the surname when none is given.
        Assert.Equal("Ana Pérez", s.NombreCompleto);
        Assert.True(s.Activo);
        // FechaNacimiento is a plain yyyy-MM-dd string and must round-trip through Update
        // unchanged.
        s.FechaNacimiento = "1990-05-12";
        repo.Update(s);
        Assert.Equal("1990-05-12", repo.GetById(id)!.FechaNacimiento);
        Assert.Equal(id, repo.BuscarPorCredencial(TipoCredencial.Rfid, "CARD-001")!.Id);

        // The generated code sits alongside the card, and both find the same member.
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
        // EstaTomado also sees a member's card, so an employee can't take it.
        Assert.True(creds.EstaTomado("AABBCCDD"));

        var codigo = creds.GenerarYAsignarCodigo(empId);
        Assert.Equal(empId, creds.BuscarPorTarjetaOCodigo(codigo)!.Id);
        Assert.True(creds.EstaTomado(codigo));
        // Passing the employee's own id leaves its own code out of the check.
        Assert.False(creds.EstaTomado(codigo, empId));
        // The member's newly generated code differs from the employee's code.
        Assert.NotEqual(codigo, new SocioRepository(b.Db).GenerarYAsignarCodigo(socioId));

        new EmpleadoRepository(b.Db).SetActivo(empId, false);
        // Deactivating the employee hides them from credential lookup.
        Assert.Null(creds.BuscarPorTarjetaOCodigo(codigo));
    }

    [Fact]
    public void Socio_ConHistorialNoSeBorra()
    {
        using var b = new BaseTemporal();
        var repo = new SocioRepository(b.Db);
        var conPago = b.NuevoSocio("Con");
        new PagoRepository(b.Db).Registrar(conPago, null, 50m, MetodoPago.Efectivo, "Visita", b.AdminId);
        // A recorded payment blocks deletion, while a member who has only a card can be deleted.
        Assert.False(repo.Delete(conPago));
        var sinNada = b.NuevoSocio("Sin", tarjeta: "11223344");
        Assert.True(repo.Delete(sinNada));
        Assert.Null(repo.GetById(sinNada));
        // Buscar ignores case: "con" finds the member named Con.
        Assert.Single(repo.Buscar("con"));
    }
}

public class ImportadorSociosTests
{
    [Fact]
    public void Importar_ErroresPorFilaRepetidosYMembresias()
    {
        using var b = new BaseTemporal();
        var repo = new SocioRepository(b.Db);
        b.NuevoSocio("Ana");   // Ana Pérez ya existe
        var planes = new PlanRepository(b.Db).ActivosMembresias();
        var vencida = DateTime.Today.AddDays(-3).ToString("dd/MM/yyyy");
        // Rows carry their sheet row numbers, which error messages quote as "Fila N:".
        var res = ImportadorSocios.Importar(repo, planes, b.AdminId, new List<FilaSocioExcel>
        {
            new() { NumeroFila = 5, Nombre = "ana", Apellidos = "pérez" },
            new() { NumeroFila = 6 },
            new() { NumeroFila = 7, Nombre = "Beto", Correo = "beto@" },
            new() { NumeroFila = 8, Nombre = "Caro", Plan = "Anual" },
            new() { NumeroFila = 9, Nombre = "Dani", Plan = "Semana", Vence = "31/02/2026" },
            new() { NumeroFila = 10, Apellidos = "Sin Nombre" },
            new() { NumeroFila = 11, Nombre = "Eva", Apellidos = "Luna Sol", Plan = "semana", Vence = vencida },
            new() { NumeroFila = 12, Nombre = "Fer", Plan = "Semana" },
            new() { NumeroFila = 13, Nombre = "Gil", Telefono = "4460000000" },
            new() { NumeroFila = 14, Nombre = "Gil" },
        });

        // New: Eva, Fer and one Gil. Skipped: row 5, which matches the existing Ana Pérez despite
        // the different case, and one of the two Gil rows. Errors: a bad email (7), an unknown
        // plan (8), the impossible date 31/02 (9) and a surname without a name (10). Blank row 6
        // counts nowhere.
        Assert.Equal(3, res.Nuevos);
        Assert.Equal(2, res.Saltados);
        Assert.Equal(new[] { 7, 8, 9, 10 }, res.Errores.Select(e => int.Parse(e.Split(':')[0]["Fila ".Length..])));
        Assert.Equal("3 nuevo(s), 2 ya existía(n), 4 fila(s) con error", res.Resumen);

        var memb = new MembresiaRepository(b.Db);
        var eva = repo.Buscar("Eva").Single();
        // A two-word surname splits into paterno and materno, here Luna and Sol.
        Assert.Equal("Sol", eva.ApellidoMaterno);
        // Plan names match regardless of case, and a past Vence date is kept as the end date, so
        // this membership evaluates as expired.
        Assert.Equal(ResultadoAcceso.Vencida, memb.Evaluar(eva.Id).Resultado);
        Assert.Equal(DateTime.Today.AddDays(-3), memb.VigenteDe(eva.Id)!.FechaFin);
        // Without Vence the plan starts today, so Semana ends on Today+7; a row with no plan gets
        // no membership.
        Assert.Equal(DateTime.Today.AddDays(7), memb.VigenteDe(repo.Buscar("Fer").Single().Id)!.FechaFin);
        Assert.Null(memb.VigenteDe(repo.Buscar("Gil").Single().Id));
    }
}
