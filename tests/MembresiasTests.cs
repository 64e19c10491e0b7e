/*
 * Exercises MembresiaRepository on a temporary database: creating and renewing memberships,
 * deciding whether a member may enter, enforcing schedule-limited plans, and freezing and
 * unfreezing. Members and plans come from the BaseTemporal helper. Every expected date is built
 * from DateTime.Today, so end dates are whole days. Evaluar returns a result, a message and the
 * days remaining.
 */
namespace Dordevex.Tests;

public class MembresiasTests
{
    [Fact]
    public void Renovar_EncadenaSobreLaVigenciaNoVencida()
    {
        using var b = new BaseTemporal();
        var repo = new MembresiaRepository(b.Db);
        var socio = b.NuevoSocio();
        var mes = b.Plan("Mensualidad general");
        repo.Crear(socio, mes, b.AdminId);
        // A 30-day monthly plan created today ends on Today+30.
        Assert.Equal(DateTime.Today.AddDays(30), repo.VigenteDe(socio)!.FechaFin);

        // Renewing while still current chains onto the old end: Today+30 plus the 7-day week gives
        // Today+37, and the renewed record becomes the current one.
        var (_, fin) = repo.Renovar(socio, b.Plan("Semana"), b.AdminId);
        Assert.Equal(DateTime.Today.AddDays(37), fin);
        Assert.Equal(fin, repo.VigenteDe(socio)!.FechaFin);
    }

    [Fact]
    public void Renovar_VencidaEmpiezaHoy()
    {
        using var b = new BaseTemporal();
        var repo = new MembresiaRepository(b.Db);
        var socio = b.NuevoSocio();
        var semana = b.Plan("Semana");
        repo.CrearConFechas(socio, semana.Id, DateTime.Today.AddDays(-20), DateTime.Today.AddDays(-13), EstadoMembresia.Activa, b.AdminId);
        // The week plan ended 13 days ago, so renewal restarts from today and ends on Today+7.
        Assert.Equal(DateTime.Today.AddDays(7), repo.Renovar(socio, semana, b.AdminId).Fin);
    }

    [Fact]
    public void Evaluar_PermitidoVencidoDesconocidoInactivoCongelado()
    {
        using var b = new BaseTemporal();
        var repo = new MembresiaRepository(b.Db);
        var socios = new SocioRepository(b.Db);

        var alDia = b.NuevoSocio("AlDia");
        repo.Crear(alDia, b.Plan("Semana"), b.AdminId);
        var ev = repo.Evaluar(alDia);
        Assert.Equal(ResultadoAcceso.Permitido, ev.Resultado);
        // A week plan started today reports 7 days left.
        Assert.Equal(7, ev.DiasRestantes);

        var vencido = b.NuevoSocio("Vencido");
        repo.CrearConFechas(vencido, b.Plan("Semana").Id, DateTime.Today.AddDays(-8), DateTime.Today.AddDays(-1), EstadoMembresia.Activa, b.AdminId);
        Assert.Equal(ResultadoAcceso.Vencida, repo.Evaluar(vencido).Resultado);
        // A member whose plan ended yesterday and a member with no plan at all both evaluate as
        // Vencida.
        Assert.Equal(ResultadoAcceso.Vencida, repo.Evaluar(b.NuevoSocio("SinPlan")).Resultado);

        // An id with no member gives Desconocido.
        Assert.Equal(ResultadoAcceso.Desconocido, repo.Evaluar(9999).Resultado);

        var baja = socios.GetById(alDia)!;
        baja.Activo = false;
        socios.Update(baja);
        // Deactivating the member overrides a still-current week plan and yields Inactivo.
        Assert.Equal(ResultadoAcceso.Inactivo, repo.Evaluar(alDia).Resultado);

        var congelado = b.NuevoSocio("Congelado");
        repo.Crear(congelado, b.Plan("Semana"), b.AdminId);
        Assert.True(repo.Congelar(congelado));
        var evC = repo.Evaluar(congelado);
        // A frozen membership evaluates as expired but carries its own message.
        Assert.Equal(ResultadoAcceso.Vencida, evC.Resultado);
        Assert.Equal("Membresía congelada", evC.Mensaje);
    }

    [Fact]
    public void Evaluar_PlanConHorario_FueraDeDiaYDeHora()
    {
        using var b = new BaseTemporal();
        var planes = new PlanRepository(b.Db);
        var repo = new MembresiaRepository(b.Db);

        // Dias is a 7-bit weekday mask with 127 meaning every day, so clearing today's bit allows
        // every day but today.
        var sinHoy = new Plan { Nombre = "Sin hoy", Acceso = TipoAcceso.Horario, Dias = 127 & ~Horario.Bit(DateTime.Now.DayOfWeek), Precio = 100 };
        sinHoy.Id = planes.Add(sinHoy);
        var s1 = b.NuevoSocio("Uno");
        repo.Crear(s1, sinHoy, b.AdminId);
        var ev = repo.Evaluar(s1);
        Assert.Equal(ResultadoAcceso.FueraDeHorario, ev.Resultado);
        Assert.StartsWith("Su plan permite acceso los ", ev.Mensaje);

        // Una ventana de un minuto a seis horas de ahora: hoy sí, pero a otra hora.
        var inicio = DateTime.Now.AddHours(6);
        // Times are stored as HH:mm strings, and a one-minute window six hours ahead leaves the
        // current time outside it.
        var otraHora = new Plan { Nombre = "Otra hora", Acceso = TipoAcceso.Horario, HoraInicio = inicio.ToString("HH:mm"), HoraFin = inicio.AddMinutes(1).ToString("HH:mm") };
        otraHora.Id = planes.Add(otraHora);
        var s2 = b.NuevoSocio("Dos");
        repo.Crear(s2, otraHora, b.AdminId);
        Assert.Equal(ResultadoAcceso.FueraDeHorario, repo.Evaluar(s2).Resultado);

        // Libre no se restringe aunque sus días no incluyan hoy.
        var libre = new Plan { Nombre = "Libre", Acceso = TipoAcceso.Libre, Dias = sinHoy.Dias };
        libre.Id = planes.Add(libre);
        var s3 = b.NuevoSocio("Tres");
        repo.Crear(s3, libre, b.AdminId);
        Assert.True(repo.Evaluar(s3).Permitido);
    }

    [Fact]
    public void CongelarYDescongelar_MueveElVencimiento()
    {
        using var b = new BaseTemporal();
        var repo = new MembresiaRepository(b.Db);
        var socio = b.NuevoSocio();
        repo.Crear(socio, b.Plan("Mensualidad general"), b.AdminId);
        Assert.True(repo.Congelar(socio));
        // A second freeze on an already frozen membership returns false.
        Assert.False(repo.Congelar(socio));
        // The freeze start is moved back ten days in ISO round-trip format, so unfreezing has
        // elapsed days to add.
        b.Sql("UPDATE membresias SET congelada_desde = $d WHERE socio_id = $s;",
              ("$d", DateTime.Today.AddDays(-10).ToString("o")), ("$s", socio));

        // Unfreezing pushes the end out by the frozen days: Today+30 plus 10 gives Today+40.
        Assert.Equal(DateTime.Today.AddDays(40), repo.Descongelar(socio));
        var m = repo.VigenteDe(socio)!;
        Assert.Equal(EstadoMembresia.Activa, m.Estado);
        // The ten days are recorded in DiasCongelados and the freeze start is cleared, so a
        // further Descongelar returns null.
        Assert.Equal(10, m.DiasCongelados);
        Assert.Null(m.CongeladaDesde);
        Assert.Null(repo.Descongelar(socio));
    }
}
