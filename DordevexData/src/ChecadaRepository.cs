using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Dordevex.Data;

/// <summary>
/// Acceso a las checadas del control de asistencia. Alterna Entrada ↔ Salida por
/// empleado: el tipo se decide solo a partir de la última checada, así el mismo
/// gesto (escanear o teclear el gafete) registra entrada o salida según corresponda.
///
/// Tres protecciones de los parámetros (configurables):
///  · anti-rebote: no duplica una checada repetida en pocos segundos;
///  · checada sola: si la última entrada lleva más de <c>maxTurnoHoras</c> sin salida,
///    ya no es un cruce a la salida (era de ayer) sino una entrada nueva, y la anterior
///    queda marcada como <b>incompleta</b> para corregirla después;
///  · el Jefe/Gerente pueden **agregar** una checada manual (p.ej. olvidó la salida de
///    ayer) y eliminar la que se equivocaron.
/// </summary>
public sealed class ChecadaRepository
{
    private readonly Database _db;

    public ChecadaRepository(Database db) => _db = db;

    /// <summary>
    /// Registra una checada para el empleado (dado su gafete o por captura del admin).
    /// </summary>
    public ResultadoChecada Registrar(long empleadoId, OrigenChecada origen = OrigenChecada.Escaneo,
        long? createdBy = null, int reboteSegundos = 30, int maxTurnoHoras = 16, DateTime? ahoraOpt = null)
    {
        // Throws before any read or write, so an unknown id never gets a checada and never touches
        // the previous one.
        var empleado = new EmpleadoRepository(_db).GetById(empleadoId)
            ?? throw new InvalidOperationException("El empleado no existe.");

        var ultima = UltimaDe(empleadoId);
        // The optional clock lets the caller fix "now" so the bounce, the shift limit and the
        // stored time all use one instant.
        var ahora = ahoraOpt ?? DateTime.Now;

        // Anti-rebote: no duplica la checada que se acaba de registrar hace nada.
        if (ultima != null && reboteSegundos > 0 && (ahora - ultima.Fecha).TotalSeconds < reboteSegundos)
            return new ResultadoChecada { Ignorada = true, Tipo = ultima.Tipo, Hora = ultima.Fecha, Empleado = empleado };

        // Set only on the forgotten-exit path; with maxTurnoHoras = 16, an entrada at 07:00
        // followed by a scan at 23:30 (16.5 h) becomes a new entrada instead of an exit.
        var olvido = false;
        TipoChecada tipo;
        if (ultima == null || ultima.Tipo == TipoChecada.Salida)
            tipo = TipoChecada.Entrada;                                      // sin estar dentro → entra
        else if (ahora - ultima.Fecha <= TimeSpan.FromHours(maxTurnoHoras))
            tipo = TipoChecada.Salida;                                        // turno normal → sale
        else
        {
            tipo = TipoChecada.Entrada;                                       // olvidó su salida: entra de nuevo
            olvido = true;
        }

        // The incompleta mark and the new row share one transaction, so the earlier entrada is
        // never flagged without the new entrada being saved.
        using var cn = _db.OpenConnection();
        using var tx = cn.BeginTransaction();

        if (olvido)
        {
            using var up = cn.CreateCommand();
            up.CommandText = "UPDATE checadas SET incompleta = 1 WHERE id = $id;";
            // ultima is non-null here because olvido is only set when the last checada exists and
            // is an Entrada.
            up.Parameters.AddWithValue("$id", ultima!.Id);
            up.ExecuteNonQuery();                                             // marca su entrada del día anterior
        }

        InsertarChecada(cn, empleadoId, tipo, ahora, origen, false, "", createdBy);
        tx.Commit();
        return new ResultadoChecada { Ignorada = false, Tipo = tipo, Hora = ahora, Empleado = empleado };
    }

    /// <summary>Última checada del empleado (o null si nunca ha registrado).</summary>
    public Checada? UltimaDe(long empleadoId)
    {
        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        // The id tiebreak picks the later insert when two checadas share the same stored fecha, so
        // alternation stays deterministic.
        cmd.CommandText = "SELECT * FROM checadas WHERE empleado_id = $e ORDER BY fecha DESC, id DESC LIMIT 1;";
        cmd.Parameters.AddWithValue("$e", empleadoId);
        using var rd = cmd.ExecuteReader();
        return rd.Read() ? Map(rd) : null;
    }

    /// <summary>Empleados cuya última checada es una entrada (aparentemente están dentro).</summary>
    public List<EmpleadoDentro> DentroAhora()
    {
        // The correlated subquery picks each employee's latest checada with the same fecha/id
        // order as UltimaDe; tipo = 0 keeps only those whose last mark is an Entrada, oldest
        // first.
        const string sql = @"
SELECT e.id, e.nombre, e.ap_paterno, e.puesto, u.fecha
FROM empleados e
JOIN checadas u ON u.id = (
    SELECT c2.id FROM checadas c2 WHERE c2.empleado_id = e.id ORDER BY c2.fecha DESC, c2.id DESC LIMIT 1)
WHERE e.activo = 1 AND u.tipo = 0
ORDER BY u.fecha ASC;";

        var lista = new List<EmpleadoDentro>();
        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            // RoundtripKind keeps the Kind written by the "o" format, so the stored value parses
            // back without shifting.
            var desde = DateTime.Parse(rd.GetString(4), null, DateTimeStyles.RoundtripKind);
            var nombre = string.Join(' ', new[] { rd.GetString(1), rd.IsDBNull(2) ? "" : rd.GetString(2) }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
            lista.Add(new EmpleadoDentro
            {
                EmpleadoId = rd.GetInt64(0),
                Nombre = nombre,
                Puesto = rd.IsDBNull(3) ? "" : rd.GetString(3),
                Desde = desde,
                DiaPrevio = desde.Date < DateTime.Today,   // su entrada es de un día anterior
            });
        }
        return lista;
    }

    /// <summary>Checadas de un día, del más reciente. Incluye el nombre del empleado.</summary>
    public List<(Checada Checada, string Empleado)> DelDia(DateTime dia)
    {
        const string sql = @"
SELECT c.*, e.nombre, e.ap_paterno FROM checadas c
JOIN empleados e ON e.id = c.empleado_id
WHERE c.fecha >= $d AND c.fecha < $h
ORDER BY c.fecha DESC;";

        var lista = new List<(Checada, string)>();
        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        // Dates are stored as "o" text, so the half-open string range [day 00:00, next day 00:00)
        // works only while every fecha uses that same format and Kind.
        cmd.Parameters.AddWithValue("$d", dia.Date.ToString("o"));
        cmd.Parameters.AddWithValue("$h", dia.Date.AddDays(1).ToString("o"));
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            var nombre = string.Join(' ', new[] { rd.GetString(rd.GetOrdinal("nombre")), rd.IsDBNull(rd.GetOrdinal("ap_paterno")) ? "" : rd.GetString(rd.GetOrdinal("ap_paterno")) }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
            lista.Add((Map(rd), nombre));
        }
        return lista;
    }

    /// <summary>Checadas de <b>un</b> empleado en un rango de días (para su timesheet).</summary>
    public List<Checada> DeEmpleadoEnRango(long empleadoId, DateTime desde, DateTime hasta)
    {
        const string sql =
            "SELECT * FROM checadas WHERE empleado_id=$e AND fecha >= $d AND fecha < $h ORDER BY fecha ASC;";
        var lista = new List<Checada>();
        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$e", empleadoId);
        cmd.Parameters.AddWithValue("$d", desde.Date.ToString("o"));
        // hasta is inclusive: the upper bound is the start of the day after hasta.
        cmd.Parameters.AddWithValue("$h", hasta.Date.AddDays(1).ToString("o"));
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) lista.Add(Map(rd));
        return lista;
    }

    /// <summary>
    /// Horas trabajadas por empleado en un rango de días. Empareja cada entrada con la
    /// siguiente salida; si le falta la salida (olvido / incompleta), esas horas no
    /// cuentan — y se contabiliza como día(s) incompleto(s) a corregir.
    /// </summary>
    public List<HorasEmpleado> HorasTrabajadas(DateTime desde, DateTime hasta)
    {
        // Compares dates only, so both ends of the range are whole days.
        bool EnRango(DateTime f) => f.Date >= desde.Date && f.Date <= hasta.Date;

        var resultado = new List<HorasEmpleado>();
        foreach (var emp in new EmpleadoRepository(_db).Listar(soloActivos: false))
        {
            // Checadas hasta un día después de `hasta` (por si la última entrada del rango
            // se cerró pasada la medianoche).
            var checadas = DeEmpleadoEnRango(emp.Id, desde, hasta.AddDays(1));
            if (checadas.Count == 0) continue;

            TimeSpan total = TimeSpan.Zero;
            int incompletas = 0;
            Checada? entrada = null;
            foreach (var c in checadas)
            {
                if (c.Tipo == TipoChecada.Entrada)
                {
                    // una entrada sin salida previa: su día está incompleto (sin salida)
                    if (entrada != null && EnRango(entrada.Fecha)) incompletas++;
                    entrada = c;
                }
                else if (entrada != null)
                {
                    // Hours are credited to the entrada's day, so a shift from before desde that
                    // closes inside the range adds nothing.
                    if (EnRango(entrada.Fecha))
                        total += c.Fecha - entrada.Fecha;
                    entrada = null;
                }
            }
            // si quedó una entrada sin salida al final del rango
            if (entrada != null && EnRango(entrada.Fecha)) incompletas++;

            // Employees with no hours and nothing incomplete are left out of the report.
            if (total > TimeSpan.Zero || incompletas > 0)
                resultado.Add(new HorasEmpleado
                {
                    EmpleadoId = emp.Id,
                    Nombre = emp.NombreCompleto,
                    Puesto = emp.Puesto,
                    Horas = total,
                    Incompletas = incompletas,
                });
        }
        return resultado.OrderByDescending(h => h.Horas).ToList();
    }

    /// <summary>
    /// Timesheet de un empleado: arma su <b>turno</b> día por día. Empareja cada entrada
    /// con su salida y muestra la hora de entrada, la de salida y la duración del turno.
    /// Si una entrada no tuvo salida (olvido), el día se marca <c>Abierto</c> y ese turno
    /// no cuenta horas. Así el admin también puede revisar la entrada de quien olvidó salir.
    /// </summary>
    public List<DiaTrabajado> TimesheetDe(long empleadoId, DateTime desde, DateTime hasta)
    {
        var checadas = DeEmpleadoEnRango(empleadoId, desde, hasta.AddDays(1));
        // día (de entrada) → (trabajadas, turnos, abierto)
        var porDia = new Dictionary<DateTime, (TimeSpan Trab, List<string> Turnos, bool Abierto)>();
        bool EnRango(DateTime f) => f.Date >= desde.Date && f.Date <= hasta.Date;
        void Acumular(DateTime entrada, TimeSpan horas, string turno, bool abierto)
        {
            var dia = entrada.Date;
            // The tuple is a copy, so it has to be written back; the list inside it is shared and
            // is created only on the first visit to a day.
            if (!porDia.TryGetValue(dia, out var cur)) cur = (TimeSpan.Zero, new List<string>(), false);
            cur.Trab += horas;
            cur.Turnos.Add(turno);
            // One open shift marks the whole day Abierto even if other shifts that day closed.
            cur.Abierto |= abierto;
            porDia[dia] = cur;
        }

        Checada? ent = null;
        foreach (var c in checadas)
        {
            if (c.Tipo == TipoChecada.Entrada)
            {
                if (ent != null && EnRango(ent.Fecha)) Acumular(ent.Fecha, TimeSpan.Zero, $"{ent.Fecha:HH:mm}→(sin salida)", true);
                ent = c;
            }
            else if (ent != null)
            {
                if (EnRango(ent.Fecha))
                {
                    // "(+1d)" shows an exit that falls after the entrada's date; a gap of several
                    // days still shows only +1d.
                    var fin = c.Fecha.Date > ent.Fecha.Date ? $"{c.Fecha:HH:mm} (+1d)" : $"{c.Fecha:HH:mm}";
                    Acumular(ent.Fecha, c.Fecha - ent.Fecha, $"{ent.Fecha:HH:mm}→{fin}", false);
                }
                ent = null;
            }
        }
        if (ent != null && EnRango(ent.Fecha)) Acumular(ent.Fecha, TimeSpan.Zero, $"{ent.Fecha:HH:mm}→(sin salida)", true);

        return porDia
            .OrderByDescending(kv => kv.Key)
            .Select(kv => new DiaTrabajado
            {
                Dia = kv.Key, Horas = kv.Value.Trab, Abierto = kv.Value.Abierto,
                Turnos = string.Join("  ·  ", kv.Value.Turnos),
            })
            .ToList();
    }

    /// <summary>
    /// Agrega una checada manual hecha por el Jefe/Gerente (p.ej. olvidó la salida de
    /// ayer). Si es una <b>salida</b>, limpia la marca <c>incompleta</c> de la entrada
    /// colgante que esté cerrando. Devuelve el id de la checada creada.
    /// </summary>
    public long AgregarManual(long empleadoId, TipoChecada tipo, DateTime fecha, long? createdBy, string? nota)
    {
        using var cn = _db.OpenConnection();
        using var tx = cn.BeginTransaction();

        if (tipo == TipoChecada.Salida)
        {
            using var up = cn.CreateCommand();
            // Clears only the latest incomplete entrada at or before the manual exit's time, so an
            // exit dated before a dangling entrada leaves that entrada flagged.
            up.CommandText = @"UPDATE checadas SET incompleta = 0
WHERE id = (SELECT id FROM checadas
            WHERE empleado_id = $e AND tipo = 0 AND incompleta = 1 AND fecha <= $f
            ORDER BY fecha DESC, id DESC LIMIT 1);";
            up.Parameters.AddWithValue("$e", empleadoId);
            up.Parameters.AddWithValue("$f", fecha.ToString("o"));
            up.ExecuteNonQuery();
        }

        // Manual checadas skip the bounce and alternation rules: the given tipo and fecha are
        // stored as they are.
        var id = InsertarChecada(cn, empleadoId, tipo, fecha, OrigenChecada.Manual, false, nota ?? "", createdBy);
        tx.Commit();
        return id;
    }

    /// <summary>Elimina una checada puntual (errores de captura).</summary>
    public void Eliminar(long checadaId)
    {
        using var cn = _db.OpenConnection();
        using var cmd = cn.CreateCommand();
        // Only the row is deleted; an incompleta mark that a deleted manual exit had cleared is
        // not restored.
        cmd.CommandText = "DELETE FROM checadas WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", checadaId);
        cmd.ExecuteNonQuery();
    }

    // ----- helpers ------------------------------------------------------------

    private static long InsertarChecada(SqliteConnection cn, long empleadoId, TipoChecada tipo,
        DateTime fecha, OrigenChecada origen, bool incompleta, string nota, long? createdBy)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"
INSERT INTO checadas (empleado_id, tipo, fecha, origen, incompleta, nota, created_by, created_at)
VALUES ($e, $t, $f, $o, $inc, $nota, $by, $c);
SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$e", empleadoId);
        cmd.Parameters.AddWithValue("$t", (int)tipo);
        cmd.Parameters.AddWithValue("$f", fecha.ToString("o"));
        cmd.Parameters.AddWithValue("$o", (int)origen);
        cmd.Parameters.AddWithValue("$inc", incompleta ? 1 : 0);
        cmd.Parameters.AddWithValue("$nota", nota ?? "");
        cmd.Parameters.AddWithValue("$by", createdBy ?? (object)DBNull.Value);
        // created_at records when the row was written and can differ from fecha for manual or
        // back-dated checadas.
        cmd.Parameters.AddWithValue("$c", DateTime.Now.ToString("o"));
        return (long)(cmd.ExecuteScalar() ?? 0L);
    }

    private static Checada Map(SqliteDataReader r) => new Checada
    {
        Id = r.GetInt64(r.GetOrdinal("id")),
        EmpleadoId = r.GetInt64(r.GetOrdinal("empleado_id")),
        Tipo = (TipoChecada)r.GetInt32(r.GetOrdinal("tipo")),
        Fecha = DateTime.Parse(r.GetString(r.GetOrdinal("fecha")), null, DateTimeStyles.RoundtripKind),
        Origen = (OrigenChecada)r.GetInt32(r.GetOrdinal("origen")),
        Incompleta = r.GetInt32(r.GetOrdinal("incompleta")) == 1,
        Nota = r.GetString(r.GetOrdinal("nota")),
        CreatedBy = r.IsDBNull(r.GetOrdinal("created_by")) ? null : r.GetInt64(r.GetOrdinal("created_by")),
        CreatedAt = DateTime.Parse(r.GetString(r.GetOrdinal("created_at")), null, DateTimeStyles.RoundtripKind),
    };
}
