/*
 * Covers plan management, end-date arithmetic, the weekday bitmask helper and ReporteRepository.
 * The report test builds four members in distinct states, logs one access and makes one sale. It
 * then checks each report against that fixed setup, so adding rows there changes every expected
 * count.
 */
namespace Dordevex.Tests;

public class PlanesReportesTests
{
    [Fact]
    public void Planes_BorradoConHistorialOrdenYCargos()
    {
        using var b = new BaseTemporal();
        var repo = new PlanRepository(b.Db);
        var semana = b.Plan("Semana");
        new MembresiaRepository(b.Db).Crear(b.NuevoSocio(), semana, b.AdminId);
        // A plan used by a membership can't be deleted, while the unused Visita plan can.
        Assert.False(repo.Delete(semana.Id));
        Assert.True(repo.Delete(b.Plan("Visita").Id));

        // Moving by -1 shifts Semana one place up past Mensualidad general, giving the order
        // checked next.
        repo.Mover(semana.Id, -1);
        Assert.Equal(new[] { "Semana", "Mensualidad general" }, repo.Activos().Select(p => p.Nombre));

        var inscripcion = new Plan { Nombre = "Inscripción", Vigencia = TipoVigencia.Cargo, Precio = 200m };
        inscripcion.Id = repo.Add(inscripcion);
        // A Cargo plan is flagged NoExtiende, appears among the active plans and is excluded from
        // ActivosMembresias.
        Assert.True(repo.GetById(inscripcion.Id)!.NoExtiende);
        Assert.Contains(repo.Activos(), p => p.Id == inscripcion.Id);
        Assert.DoesNotContain(repo.ActivosMembresias(), p => p.Id == inscripcion.Id);

        // Bajar al último activo no lo cruza con un inactivo de orden menor.
        repo.SetActivo(semana.Id, false);
        repo.Mover(inscripcion.Id, 1);
        Assert.Equal(new[] { "Mensualidad general", "Inscripción" }, repo.Activos().Select(p => p.Nombre));
    }

    [Fact]
    public void CalcularFin_DiasYMesesDeCalendario()
    {
        var mes = new Plan { Vigencia = TipoVigencia.Meses, MesesVigencia = 1 };
        // Calendar months clamp to the month's last day: January 31 plus one month is February 28
        // in 2026.
        Assert.Equal(new DateTime(2026, 2, 28), mes.CalcularFin(new DateTime(2026, 1, 31)));
        Assert.Equal(new DateTime(2026, 4, 15), new Plan { Vigencia = TipoVigencia.Meses, MesesVigencia = 3 }.CalcularFin(new DateTime(2026, 1, 15)));
        // With only DiasVigencia set, the plan adds plain days and crosses the month end: January
        // 31 plus 2 is February 2.
        Assert.Equal(new DateTime(2026, 2, 2), new Plan { DiasVigencia = 2 }.CalcularFin(new DateTime(2026, 1, 31)));
    }

    [Fact]
    public void Horario_BitsDeLunesADomingo()
    {
        // Bits run from Monday = 1 to Sunday = 64, so 31 is Monday through Friday, 127 is all
        // seven days and 1|4|64 selects Monday, Wednesday and Sunday.
        Assert.Equal(1, Horario.Bit(DayOfWeek.Monday));
        Assert.Equal(64, Horario.Bit(DayOfWeek.Sunday));
        Assert.True(Horario.PermiteDia(31, DayOfWeek.Friday));
        Assert.False(Horario.PermiteDia(31, DayOfWeek.Saturday));
        Assert.Equal("todos los días", Horario.Resumen(127));
        Assert.Equal("de lunes a viernes", Horario.Resumen(31));
        Assert.Equal("los Lun, Mié y Dom", Horario.Resumen(1 | 4 | 64));
    }

    [Fact]
    public void Reportes_ActivosPorCobrarEnRiesgoIngresosYMasVendidos()
    {
        using var b = new BaseTemporal();
        var memb = new MembresiaRepository(b.Db);
        var semana = b.Plan("Semana");
        var viene = b.NuevoSocio("Viene");
        memb.Crear(viene, semana, b.AdminId);
        new AccesoRepository(b.Db).Registrar(viene, TipoCredencial.Rfid, ResultadoAcceso.Permitido);
        var faltista = b.NuevoSocio("Faltista");
        memb.Crear(faltista, semana, b.AdminId);
        var moroso = b.NuevoSocio("Moroso");
        // Moroso's plan ended three days ago; Pausado's plan is frozen right after it is created.
        memb.CrearConFechas(moroso, semana.Id, DateTime.Today.AddDays(-30), DateTime.Today.AddDays(-3), EstadoMembresia.Activa, b.AdminId);
        var pausado = b.NuevoSocio("Pausado");
        memb.Crear(pausado, semana, b.AdminId);
        memb.Congelar(pausado);

        var rep = new ReporteRepository(b.Db);
        // Only Viene and Faltista count as active, because Moroso's plan has expired and Pausado's
        // is frozen.
        Assert.Equal(2, rep.SociosActivos());
        Assert.Equal(new[] { viene, faltista }.Order(), rep.SociosActivosDetalle().Select(s => s.SocioId).Order());

        // With no look-ahead only the overdue member is listed, 3 days late. A seven-day window
        // also takes in plans ending within the week, giving three rows.
        var cobrar = rep.PorCobrar(diasProximos: 0);
        var c = Assert.Single(cobrar);
        Assert.Equal("Moroso Pérez", c.Nombre);
        Assert.Equal(3, c.DiasVencido);
        Assert.Equal("Semana", c.Plan);
        Assert.Equal(3, rep.PorCobrar(diasProximos: 7).Count);

        // Faltista has a current plan but no recorded access, which the report gives as
        // DiasSinVenir = -1.
        var riesgo = Assert.Single(rep.SociosEnRiesgo(dias: 14, limite: 10));
        Assert.Equal(faltista, riesgo.SocioId);
        Assert.Equal(-1, riesgo.DiasSinVenir);
        Assert.Single(rep.AccesosDetalle(DateTime.Today, DateTime.Today));

        var productos = new ProductoRepository(b.Db);
        long agua = productos.Add(new Producto { Nombre = "Agua", Precio = 15m, Stock = 9 });
        long barra = productos.Add(new Producto { Nombre = "Barra", Precio = 30m, Stock = 9 });
        new VentaRepository(b.Db).Registrar(new[]
        {
            new VentaItem { ProductoId = agua, Nombre = "Agua", Cantidad = 3, PrecioUnit = 15m },
            new VentaItem { ProductoId = barra, Nombre = "Barra", Cantidad = 1, PrecioUnit = 30m },
        }, MetodoPago.Tarjeta, b.AdminId);
        var vendidos = rep.ProductosMasVendidos(DateTime.Today, DateTime.Today);
        // Agua sold 3 × 15 = 45 and Barra 1 × 30 = 30, and Agua is listed first.
        Assert.Equal(new[] { agua, barra }, vendidos.Select(v => v.ProductoId));
        Assert.Equal(45m, vendidos[0].Importe);

        // The series has one entry per day over the last seven days, ending today. Today's 75 is
        // 45 + 30 from the sale, so the memberships created above add no income; the oldest day
        // totals 0.
        var serie = rep.IngresosPorDia(7);
        Assert.Equal(7, serie.Count);
        Assert.Equal((DateTime.Today, 75m), serie[^1]);
        Assert.Equal(0m, serie[0].Total);
        // The sale's single income row is attributed to "Mostrador".
        Assert.Equal("Mostrador", Assert.Single(rep.IngresosDetalle(DateTime.Today, DateTime.Today)).Quien);
    }
}
