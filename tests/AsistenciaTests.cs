/*
 * Tests employee clock-ins and employee records, each on a fresh BaseTemporal database with an
 * employee made by NuevoEmpleado. They cover alternating entry and exit with a quick repeat
 * ignored, and a forgotten exit flagged as incomplete and then repaired by a manual exit. Hours,
 * timesheet shifts, PIN checks and the rule that an employee with clock-ins is deactivated rather
 * than deleted are also checked.
 */
namespace Dordevex.Tests;

public class AsistenciaTests
{
    private static long NuevoEmpleado(BaseTemporal b) =>
        new EmpleadoRepository(b.Db).Add(new Empleado { Nombre = "Raúl", ApellidoPaterno = "Soto", Puesto = "COACH", CreatedBy = b.AdminId });

    [Fact]
    public void Checadas_AlternanEntradaYSalida_ElReboteSeIgnora()
    {
        using var b = new BaseTemporal();
        var repo = new ChecadaRepository(b.Db);
        var emp = NuevoEmpleado(b);
        // Yesterday at 09:00. The times go in through ahoraOpt, so the test does not depend on the
        // clock.
        var t0 = DateTime.Today.AddDays(-1).AddHours(9);
        var r1 = repo.Registrar(emp, ahoraOpt: t0);
        Assert.Equal(TipoChecada.Entrada, r1.Tipo);
        Assert.Equal("Raúl Soto", r1.Empleado!.NombreCompleto);
        // A repeat 5 seconds later is ignored, and the employee still counts as inside.
        Assert.True(repo.Registrar(emp, ahoraOpt: t0.AddSeconds(5)).Ignorada);
        Assert.Single(repo.DentroAhora());

        var r2 = repo.Registrar(emp, ahoraOpt: t0.AddHours(2));
        Assert.False(r2.Ignorada);
        Assert.Equal(TipoChecada.Salida, r2.Tipo);
        Assert.Empty(repo.DentroAhora());
        // A range of t0 to t0 covers that whole day, so both records are returned.
        Assert.Equal(2, repo.DeEmpleadoEnRango(emp, t0, t0).Count);
    }

    [Fact]
    public void Checadas_SalidaOlvidada_NuevaEntradaYLaViejaIncompleta_SalidaManualLaLimpia()
    {
        using var b = new BaseTemporal();
        var repo = new ChecadaRepository(b.Db);
        var emp = NuevoEmpleado(b);
        var ayer = DateTime.Today.AddDays(-1).AddHours(7);
        repo.Registrar(emp, ahoraOpt: ayer);
        // An entry today at 08:00 with no exit since yesterday's 07:00 entry opens a new shift and
        // flags the old one.
        var hoy = DateTime.Today.AddHours(8);
        Assert.Equal(TipoChecada.Entrada, repo.Registrar(emp, ahoraOpt: hoy).Tipo);
        var vieja = repo.DeEmpleadoEnRango(emp, ayer, ayer).First();
        Assert.True(vieja.Incompleta);
        Assert.Equal(1, repo.HorasTrabajadas(ayer, ayer).Single().Incompletas);

        // A manual exit at yesterday 15:00 closes the shift: 07:00 to 15:00 is 8 hours, and
        // nothing is left incomplete.
        repo.AgregarManual(emp, TipoChecada.Salida, ayer.AddHours(8), b.AdminId, "olvidó salir");
        Assert.False(repo.DeEmpleadoEnRango(emp, ayer, ayer).First().Incompleta);
        var horas = repo.HorasTrabajadas(ayer, ayer).Single();
        Assert.Equal(TimeSpan.FromHours(8), horas.Horas);
        Assert.Equal(0, horas.Incompletas);

        // The range covers two days. dias[0] is today's open shift and dias[1] is yesterday's
        // closed one.
        var dias = repo.TimesheetDe(emp, ayer, hoy);
        Assert.Equal(2, dias.Count);
        Assert.True(dias[0].Abierto);
        Assert.Equal(TimeSpan.FromHours(8), dias[1].Horas);
        Assert.Equal("07:00→15:00", dias[1].Turnos);
    }

    [Fact]
    public void Empleados_PinYBaja()
    {
        using var b = new BaseTemporal();
        var repo = new EmpleadoRepository(b.Db);
        var emp = NuevoEmpleado(b);
        // With no PIN set, any PIN is accepted.
        Assert.True(repo.VerificarPin(emp, "cualquiera"));
        repo.SetPin(emp, "4321");
        Assert.True(repo.GetById(emp)!.TienePin);
        Assert.True(repo.VerificarPin(emp, "4321"));
        Assert.False(repo.VerificarPin(emp, "1111"));

        new ChecadaRepository(b.Db).Registrar(emp);
        // After a clock-in, Delete refuses. Deactivation then hides the employee from the default
        // Listar but not from Listar(soloActivos: false).
        Assert.False(repo.Delete(emp));
        repo.SetActivo(emp, false);
        Assert.Empty(repo.Listar());
        Assert.Single(repo.Listar(soloActivos: false));
    }
}
