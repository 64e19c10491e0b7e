/*
 * Manages socio memberships in the membresias table and decides at the door whether a socio may
 * enter. Creating, renewing, freezing and unfreezing all start from VigenteDe, which returns the
 * non-cancelled row with the latest end date, and then insert a new row or update that one.
 * Evaluar combines the socio, that membership and its plan into an EvalAcceso, comparing the end
 * date with today's date at call time. Each call opens its own connection, and dates are stored as
 * round-trip "o" strings that Map parses back.
 */
using System.Globalization;
using Dordevex.Core.Models;
using Microsoft.Data.Sqlite;

namespace Dordevex.Data;

public sealed class MembresiaRepository
{
    private readonly Database _db;
    public MembresiaRepository(Database db) => _db = db;

    /// <summary>Crea la membresía inicial de un socio nuevo (vigencia desde hoy).</summary>
    public long Crear(long socioId, Plan plan, long createdBy) =>
        CrearConFechas(socioId, plan.Id, DateTime.Today, plan.CalcularFin(DateTime.Today),
                       EstadoMembresia.Activa, createdBy);

    /// <summary>Crea una membresía con fechas explícitas.</summary>
    public long CrearConFechas(long socioId, long planId, DateTime inicio, DateTime fin,
                               EstadoMembresia estado, long createdBy)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // A new row starts unfrozen: congelada_desde is an empty string, which Map reads back as
        // null, and the frozen-day count is 0. The new rowid is returned.
        cmd.CommandText = """
            INSERT INTO membresias
              (socio_id, plan_id, fecha_inicio, fecha_fin, estado, congelada_desde, dias_congelados,
               created_by, created_at, updated_at)
            VALUES ($s, $p, $fi, $ff, $e, '', 0, $by, $ca, $ua);
            SELECT last_insert_rowid();
            """;
        cmd.Parameters.AddWithValue("$s", socioId);
        cmd.Parameters.AddWithValue("$p", planId);
        cmd.Parameters.AddWithValue("$fi", inicio.ToString("o"));
        cmd.Parameters.AddWithValue("$ff", fin.ToString("o"));
        cmd.Parameters.AddWithValue("$e", (int)estado);
        cmd.Parameters.AddWithValue("$by", createdBy);
        cmd.Parameters.AddWithValue("$ca", DateTime.Now.ToString("o"));
        cmd.Parameters.AddWithValue("$ua", DateTime.Now.ToString("o"));
        return (long)(cmd.ExecuteScalar() ?? 0L);
    }

    /// <summary>Renueva la membresía. Si la anterior aún no venció, el nuevo ciclo se encadena.</summary>
    public (long MembresiaId, DateTime Fin) Renovar(long socioId, Plan plan, long createdBy)
    {
        var actual = VigenteDe(socioId);
        // A frozen membership is unfrozen first so that its end already includes the frozen days.
        // It is then reread to pick up the moved end.
        if (actual is not null && actual.Estado == EstadoMembresia.Congelada)
        {
            Descongelar(socioId);
            actual = VigenteDe(socioId);
        }

        // If the current end is today or later, the new cycle starts on that end date; otherwise
        // it starts today. With 10 days left, the new period is counted from 10 days ahead. The
        // old row stays, but VigenteDe now returns the new one because its end is later.
        var inicio = (actual is not null && actual.FechaFin.Date >= DateTime.Today)
            ? actual.FechaFin.Date
            : DateTime.Today;
        var fin = plan.CalcularFin(inicio);
        var id = CrearConFechas(socioId, plan.Id, inicio, fin, EstadoMembresia.Activa, createdBy);
        return (id, fin);
    }

    /// <summary>La membresía más reciente del socio que aún no fue cancelada.</summary>
    public Membresia? VigenteDe(long socioId)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // Skips stored estado 3 and takes the row with the latest fecha_fin. That end may already
        // be past, so callers compare dates themselves.
        cmd.CommandText = """
            SELECT * FROM membresias
            WHERE socio_id = $s AND estado <> 3
            ORDER BY fecha_fin DESC LIMIT 1;
            """;
        cmd.Parameters.AddWithValue("$s", socioId);
        using var r = cmd.ExecuteReader();
        return r.Read() ? Map(r) : null;
    }

    // ───── Congelaciones ─────

    /// <summary>Congela desde hoy. El tiempo congelado se agrega al vencimiento al descongelar.</summary>
    public bool Congelar(long socioId)
    {
        var m = VigenteDe(socioId);
        // Only an active membership whose end is today or later can be frozen. Otherwise nothing
        // is written and false is returned.
        if (m is null || m.Estado != EstadoMembresia.Activa || m.FechaFin.Date < DateTime.Today)
            return false;

        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            UPDATE membresias
               SET estado = 2, congelada_desde = $hoy, updated_at = $now
             WHERE id = $id;
            """;
        cmd.Parameters.AddWithValue("$hoy", DateTime.Today.ToString("o"));
        cmd.Parameters.AddWithValue("$now", DateTime.Now.ToString("o"));
        cmd.Parameters.AddWithValue("$id", m.Id);
        return cmd.ExecuteNonQuery() == 1;
    }

    /// <summary>Reanuda la membresía alargando el vencimiento en los días congelados.</summary>
    public DateTime? Descongelar(long socioId)
    {
        var m = VigenteDe(socioId);
        if (m is null || m.Estado != EstadoMembresia.Congelada || m.CongeladaDesde is null)
            return null;

        // Frozen time is counted in whole calendar days since the freeze date and never goes below
        // zero. A freeze started 7 days ago moves the end 7 days later and adds 7 to
        // dias_congelados, on top of any earlier freezes.
        var dias = Math.Max(0, (DateTime.Today - m.CongeladaDesde.Value.Date).Days);
        var nuevoFin = m.FechaFin.Date.AddDays(dias);

        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            UPDATE membresias
               SET estado = 0, fecha_fin = $fin, dias_congelados = dias_congelados + $d,
                   congelada_desde = '', updated_at = $now
             WHERE id = $id;
            """;
        cmd.Parameters.AddWithValue("$fin", nuevoFin.ToString("o"));
        cmd.Parameters.AddWithValue("$d", dias);
        cmd.Parameters.AddWithValue("$now", DateTime.Now.ToString("o"));
        cmd.Parameters.AddWithValue("$id", m.Id);
        // Returns the new end date, or null if no row was updated.
        return cmd.ExecuteNonQuery() == 1 ? nuevoFin : null;
    }

    // ───── Evaluación de acceso ─────

    /// <summary>
    /// Decide si un socio puede entrar.
    /// La fecha de fin vence sola, sin depender de un cron.
    /// </summary>
    public EvalAcceso Evaluar(long socioId)
    {
        // Checks run in this order, and the first one that fails decides the result: unknown
        // socio, inactive socio, no membership, frozen, end date past, outside schedule.
        var socio = new SocioRepository(_db).GetById(socioId);
        if (socio is null)
            return new EvalAcceso { Resultado = ResultadoAcceso.Desconocido, Mensaje = "Socio no reconocido" };
        if (!socio.Activo)
            return new EvalAcceso { Socio = socio, Resultado = ResultadoAcceso.Inactivo, Mensaje = "Socio dado de baja" };

        var m = VigenteDe(socioId);
        // If no plan row is found, plan is null and the schedule check below is skipped, so access
        // depends on the dates alone.
        var plan = m is null ? null : new PlanRepository(_db).GetById(m.PlanId);

        if (m is null)
            return new EvalAcceso { Socio = socio, Resultado = ResultadoAcceso.Vencida, Mensaje = "Sin membresía activa" };
        if (m.Estado == EstadoMembresia.Congelada)
            return new EvalAcceso { Socio = socio, Membresia = m, Plan = plan, Resultado = ResultadoAcceso.Vencida, Mensaje = "Membresía congelada" };
        if (m.FechaFin.Date < DateTime.Today)
            return new EvalAcceso { Socio = socio, Membresia = m, Plan = plan, Resultado = ResultadoAcceso.Vencida,
                                    Mensaje = $"Venció el {m.FechaFin:dd/MM/yyyy}" };
        if (plan?.Acceso == TipoAcceso.Horario && !DentroDeHorario(plan, DateTime.Now))
            return new EvalAcceso { Socio = socio, Membresia = m, Plan = plan, Resultado = ResultadoAcceso.FueraDeHorario,
                                    Mensaje = MensajeHorario(plan) };

        // Days left are counted from today, so a membership ending today still admits with 0.
        var dias = (m.FechaFin.Date - DateTime.Today).Days;
        return new EvalAcceso { Socio = socio, Membresia = m, Plan = plan, Resultado = ResultadoAcceso.Permitido,
                                DiasRestantes = dias, Mensaje = "¡Bienvenido!" };
    }

    private static bool DentroDeHorario(Plan plan, DateTime ahora)
    {
        // The weekday must be allowed by the plan's days. If either hour fails to parse, only the
        // day check applies. Both hour bounds are inclusive, so a 07:00–10:00 plan admits at
        // exactly 10:00.
        if (!Horario.PermiteDia(plan.Dias, ahora.DayOfWeek))
            return false;
        if (!TimeOnly.TryParse(plan.HoraInicio, out var inicio) || !TimeOnly.TryParse(plan.HoraFin, out var fin))
            return true; // sin horas definidas: acceso libre
        var now = TimeOnly.FromDateTime(ahora);
        return now >= inicio && now <= fin;
    }

    private static string MensajeHorario(Plan plan)
    {
        var dias = Horario.Resumen(plan.Dias);
        // Hours appear only when both parse, matching the rule DentroDeHorario applies.
        return TimeOnly.TryParse(plan.HoraInicio, out _) && TimeOnly.TryParse(plan.HoraFin, out _)
            ? $"Su plan permite acceso {dias} de {plan.HoraInicio} a {plan.HoraFin}"
            : $"Su plan permite acceso {dias}";
    }

    private static Membresia Map(SqliteDataReader r)
    {
        // Columns are read by name, so their order in SELECT * does not matter. An empty
        // congelada_desde maps to null.
        var congelada = r.GetString(r.GetOrdinal("congelada_desde"));
        return new Membresia
        {
            Id = r.GetInt64(r.GetOrdinal("id")),
            SocioId = r.GetInt64(r.GetOrdinal("socio_id")),
            PlanId = r.GetInt64(r.GetOrdinal("plan_id")),
            FechaInicio = DateTime.Parse(r.GetString(r.GetOrdinal("fecha_inicio")), null, DateTimeStyles.RoundtripKind),
            FechaFin = DateTime.Parse(r.GetString(r.GetOrdinal("fecha_fin")), null, DateTimeStyles.RoundtripKind),
            Estado = (EstadoMembresia)r.GetInt32(r.GetOrdinal("estado")),
            CongeladaDesde = string.IsNullOrEmpty(congelada)
                ? null
                : DateTime.Parse(congelada, null, DateTimeStyles.RoundtripKind),
            DiasCongelados = r.GetInt32(r.GetOrdinal("dias_congelados")),
            CreatedBy = r.GetInt64(r.GetOrdinal("created_by")),
            CreatedAt = DateTime.Parse(r.GetString(r.GetOrdinal("created_at")), null, DateTimeStyles.RoundtripKind),
            UpdatedAt = DateTime.Parse(r.GetString(r.GetOrdinal("updated_at")), null, DateTimeStyles.RoundtripKind),
        };
    }
}

/// <summary>Resultado de evaluar a un socio en la puerta.</summary>
public sealed class EvalAcceso
{
    /// <summary>
    /// Null only when the socio was not found.
    /// </summary>
    public Socio? Socio { get; set; }
    /// <summary>
    /// Set for frozen, expired, off-schedule and allowed results.
    /// </summary>
    public Membresia? Membresia { get; set; }
    public Plan? Plan { get; set; }
    public ResultadoAcceso Resultado { get; set; }
    public string Mensaje { get; set; } = "";
    /// <summary>
    /// Filled only when access is allowed.
    /// </summary>
    public int? DiasRestantes { get; set; }
    public bool Permitido => Resultado == ResultadoAcceso.Permitido;
}
