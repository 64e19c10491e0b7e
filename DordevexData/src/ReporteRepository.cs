/*
 * Builds the gym's reports from SQLite: cash summaries, a daily income series, active and at-risk
 * members, members to charge, best-selling products, and detail lists for Excel. Each public
 * method opens its own connection from the shared Database and returns plain result objects, so
 * the methods can be called in any order. Dates are compared as round-trip ("o") strings, and a
 * period is always the half-open range from midnight of `desde` to midnight after `hasta`. The
 * member reports all start from the same subquery, which takes each member's most recent
 * membership that is not in state 3.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Dordevex.Data;

public sealed class ReporteRepository
{
    private readonly Database _db;
    public ReporteRepository(Database db) => _db = db;

    public Corte Corte(DateTime desde, DateTime hasta)
    {
        using var c = _db.OpenConnection();
        // The upper bound is midnight of the day after `hasta`, so with `fecha < $h` the whole
        // last day is included. With desde = hasta = day D, the range is [D 00:00, D+1 00:00).
        string d = desde.Date.ToString("o"), h = hasta.Date.AddDays(1).ToString("o");

        // Every figure comes from its own query on the one open connection, and all of them use
        // the same pair of bounds.
        return new Corte
        {
            Desde = desde.Date, Hasta = hasta.Date,
            Ingresos = Scalar(c, "SELECT COALESCE(SUM(monto),0) FROM pagos WHERE fecha >= $d AND fecha < $h", d, h),
            Efectivo = Scalar(c, "SELECT COALESCE(SUM(monto),0) FROM pagos WHERE metodo = 0 AND fecha >= $d AND fecha < $h", d, h),
            Tarjeta = Scalar(c, "SELECT COALESCE(SUM(monto),0) FROM pagos WHERE metodo = 1 AND fecha >= $d AND fecha < $h", d, h),
            Transferencia = Scalar(c, "SELECT COALESCE(SUM(monto),0) FROM pagos WHERE metodo = 2 AND fecha >= $d AND fecha < $h", d, h),
            Gastos = Scalar(c, "SELECT COALESCE(SUM(monto),0) FROM gastos WHERE fecha >= $d AND fecha < $h", d, h),
            NumPagos = (int)Scalar(c, "SELECT COUNT(*) FROM pagos WHERE fecha >= $d AND fecha < $h", d, h),
            NumAccesos = (int)Scalar(c, "SELECT COUNT(*) FROM accesos WHERE resultado = 0 AND fecha >= $d AND fecha < $h", d, h),
        };
    }

    /// <summary>Ingreso total por día en los últimos <paramref name="dias"/> (incluye días en cero).</summary>
    public List<(DateTime Dia, decimal Total)> IngresosPorDia(int dias)
    {
        // Keyed by the first 10 characters of `fecha`, which have the same shape as
        // `dia.ToString("yyyy-MM-dd")` below, so the two sides can be matched by key.
        var ingresos = new Dictionary<string, decimal>();
        // The window ends today and starts `dias - 1` days earlier. With dias = 7 it holds today
        // and the six days before it. With dias = 0 the loop below never runs and the result is
        // empty.
        DateTime desde = DateTime.Today.AddDays(-(dias - 1));
        using (var c = _db.OpenConnection())
        {
            using (var cmd = c.CreateCommand())
            {
                // Only a lower bound is applied. Groups dated after today are read but never
                // looked up, because the series stops at today.
                cmd.CommandText = @"SELECT substr(fecha,1,10) dia, SUM(monto) FROM pagos WHERE fecha >= $d GROUP BY dia;";
                cmd.Parameters.AddWithValue("$d", desde.ToString("o"));
                using var r = cmd.ExecuteReader();
                while (r.Read()) ingresos[r.GetString(0)] = Convert.ToDecimal(r.GetDouble(1));
            }
        }
        var serie = new List<(DateTime, decimal)>();
        for (int i = 0; i < dias; i++)
        {
            DateTime dia = desde.AddDays(i);
            ingresos.TryGetValue(dia.ToString("yyyy-MM-dd"), out decimal total);   // ausente => 0
            serie.Add((dia, total));
        }
        return serie;
    }

    /// <summary>
    /// Counts members whose latest membership (ignoring state 3) is not in state 2 and ends today
    /// or later. It does not join `socios`, so the member's `activo` flag is not checked.
    /// </summary>
    public int SociosActivos()
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = @"SELECT COUNT(*) FROM (
    -- Se toma la membresía MÁS RECIENTE del socio (misma regla que VigenteDe) y solo
    -- después se descarta si ESA es la congelada. Filtrar el estado 2 dentro del MAX
    -- haría que el reporte cayera al renglón VIEJO de una renovación (que se queda en
    -- estado 0) y el socio pausado reaparecería como vigente. Nota de SQLite: con un
    -- solo MAX(), las columnas sueltas vienen de la fila que dio ese máximo.
    SELECT socio_id, MAX(fecha_fin) ff, estado FROM membresias WHERE estado <> 3 GROUP BY socio_id
) t WHERE t.estado <> 2 AND t.ff >= $hoy;";
        // Today at midnight, so a membership whose `fecha_fin` is today still counts as current.
        cmd.Parameters.AddWithValue("$hoy", DateTime.Today.ToString("o"));
        return (int)(long)(cmd.ExecuteScalar() ?? 0L);
    }

    // ---- Socios en riesgo (no han venido a entrenar) y por cobrar ----

    /// <summary>Socios al corriente (membresía vigente sin congelar) que no han registrado
    /// un acceso permitido en los últimos <paramref name="dias"/>. Los que NUNCA han venido
    /// quedan al principio (más urgentes de captar).</summary>
    public List<SocioRiesgo> SociosEnRiesgo(int dias, int limite)
    {
        // The list is sorted by `ultimo` ascending. In SQLite, NULL sorts first in ascending
        // order, which puts members who have never come ahead of everyone else. The SQL `LIMIT` is
        // applied after that sort.
        var lista = new List<SocioRiesgo>();
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = @"SELECT id, nombre, ap_paterno, ultimo FROM (
    SELECT s.id AS id, s.nombre AS nombre, s.ap_paterno AS ap_paterno,
           (SELECT MAX(a.fecha) FROM accesos a WHERE a.socio_id = s.id AND a.resultado = 0) AS ultimo
    FROM socios s
    JOIN (SELECT socio_id, ff FROM (
            SELECT socio_id, MAX(fecha_fin) ff, estado FROM membresias WHERE estado <> 3 GROUP BY socio_id
          ) WHERE estado <> 2) m
         ON m.socio_id = s.id AND m.ff >= $hoy
    WHERE s.activo = 1
)
WHERE ultimo IS NULL OR ultimo < $limite
ORDER BY ultimo ASC
LIMIT $lim;";
        cmd.Parameters.AddWithValue("$hoy", DateTime.Today.ToString("o"));
        // The cutoff is midnight `dias` days ago. With dias = 14, a member whose last permitted
        // access was 20 days ago is returned, and one who came 10 days ago is not.
        cmd.Parameters.AddWithValue("$limite", DateTime.Today.AddDays(-dias).ToString("o"));
        cmd.Parameters.AddWithValue("$lim", limite);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // The name parts are joined with single spaces, and blank parts are skipped so they
            // leave no double spaces.
            string nombre = string.Join(' ', new[] { r.GetString(1), r.GetString(2) }.Where(s => !string.IsNullOrWhiteSpace(s)));
            DateTime? ultimo = r.IsDBNull(3) ? null : DateTime.Parse(r.GetString(3), null, DateTimeStyles.RoundtripKind);
            // `DiasSinVenir` counts whole days from the date of the last visit to today. A visit
            // 20 days ago gives 20.
            lista.Add(new SocioRiesgo
            {
                SocioId = r.GetInt64(0),
                Nombre = nombre,
                UltimaVisita = ultimo,
                DiasSinVenir = ultimo.HasValue ? (int)(DateTime.Today - ultimo.Value.Date).TotalDays : -1,
            });
        }
        return lista;
    }

    /// <summary>Socios con la membresía vencida (o por vencer en <paramref name="diasProximos"/>).</summary>
    public List<SocioPorCobrar> PorCobrar(int diasProximos = 7, int limite = 300)
    {
        // A result includes memberships that have already ended and memberships that end within
        // the next `diasProximos` days, earliest end first. The plan column is taken from the
        // latest membership other than state 3, in the same order as the join.
        var lista = new List<SocioPorCobrar>();
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = @"SELECT s.id, s.nombre, s.ap_paterno, s.ap_materno, s.telefono, t.ff,
       (SELECT p.nombre FROM membresias m2 JOIN planes p ON p.id = m2.plan_id
        WHERE m2.socio_id = s.id AND m2.estado <> 3 ORDER BY m2.fecha_fin DESC LIMIT 1) AS plan
FROM socios s
-- Se toma la membresía más reciente (como VigenteDe) y se descarta si ESA está congelada:
-- un socio pausado no debe cobrarse como moroso. Excluir el estado 2 dentro del MAX haría
-- que cayera al renglón viejo de una renovación y reapareciera como vencido.
JOIN (SELECT socio_id, ff FROM (
        SELECT socio_id, MAX(fecha_fin) ff, estado FROM membresias WHERE estado <> 3 GROUP BY socio_id
      ) WHERE estado <> 2) t
     ON t.socio_id = s.id
WHERE s.activo = 1 AND t.ff < $lim
ORDER BY t.ff ASC
LIMIT $n;";
        // The cutoff is midnight after today + `diasProximos`, so with `fecha_fin < $lim` the last
        // upcoming day is included. With the default of 7, a membership ending 7 days from now is
        // listed and one ending in 8 days is not.
        cmd.Parameters.AddWithValue("$lim", DateTime.Today.AddDays(diasProximos + 1).ToString("o"));
        cmd.Parameters.AddWithValue("$n", limite);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            DateTime ff = DateTime.Parse(r.GetString(5), null, DateTimeStyles.RoundtripKind);
            string nombre = string.Join(' ', new[] { r.GetString(1), r.GetString(2), r.GetString(3) }.Where(s => !string.IsNullOrWhiteSpace(s)));
            // `DiasVencido` is positive for an overdue membership and zero or negative for an
            // upcoming one. A membership ending in 3 days gives -3, and one that ended 5 days ago
            // gives 5.
            lista.Add(new SocioPorCobrar
            {
                SocioId = r.GetInt64(0),
                Nombre = nombre,
                Telefono = r.IsDBNull(4) ? "" : r.GetString(4),
                FechaFin = ff,
                Plan = r.IsDBNull(6) ? "" : r.GetString(6),
                DiasVencido = (int)(DateTime.Today - ff.Date).TotalDays,
            });
        }
        return lista;
    }

    /// <summary>Productos más vendidos por cantidad en el periodo.</summary>
    public List<ProductoVendido> ProductosMasVendidos(DateTime desde, DateTime hasta, int limite = 8)
    {
        // Lines are grouped by `producto_id`. The current product name is preferred, and the name
        // stored on the sale line is used when no matching product row exists. Ties on quantity
        // are broken by amount.
        var lista = new List<ProductoVendido>();
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = @"SELECT vi.producto_id,
       COALESCE(pr.nombre, vi.nombre) AS nombre,
       SUM(vi.cantidad)                AS qty,
       SUM(vi.cantidad * vi.precio_unit) AS imp
FROM venta_items vi
JOIN pagos p        ON p.id = vi.pago_id
LEFT JOIN productos pr ON pr.id = vi.producto_id
WHERE p.fecha >= $d AND p.fecha < $h
GROUP BY vi.producto_id
ORDER BY qty DESC, imp DESC
LIMIT $n;";
        cmd.Parameters.AddWithValue("$d", desde.Date.ToString("o"));
        cmd.Parameters.AddWithValue("$h", hasta.Date.AddDays(1).ToString("o"));
        cmd.Parameters.AddWithValue("$n", limite);
        using var r = cmd.ExecuteReader();
        // `GetValue` plus `Convert` accepts the SUM results whether SQLite returns them as integer
        // or real values.
        while (r.Read())
            lista.Add(new ProductoVendido
            {
                ProductoId = r.GetInt64(0),
                Nombre = r.IsDBNull(1) ? "" : r.GetString(1),
                Cantidad = Convert.ToInt32(r.GetValue(2)),
                Importe = Convert.ToDecimal(r.GetValue(3)),
            });
        return lista;
    }

    /// <summary>Pagos del periodo con detalle (para exportar a Excel).</summary>
    public List<PagoDetalle> IngresosDetalle(DateTime desde, DateTime hasta)
    {
        // Results are sorted newest first. When the LEFT JOIN finds no member, the payer shows as
        // "Mostrador".
        var lista = new List<PagoDetalle>();
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = @"SELECT p.fecha, p.concepto, p.metodo, p.monto, s.nombre, s.ap_paterno
FROM pagos p
LEFT JOIN socios s ON s.id = p.socio_id
WHERE p.fecha >= $d AND p.fecha < $h
ORDER BY p.fecha DESC;";
        cmd.Parameters.AddWithValue("$d", desde.Date.ToString("o"));
        cmd.Parameters.AddWithValue("$h", hasta.Date.AddDays(1).ToString("o"));
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            string quien = r.IsDBNull(4) ? "Mostrador" : string.Join(' ', new[] { r.GetString(4), r.IsDBNull(5) ? "" : r.GetString(5) }.Where(x => !string.IsNullOrWhiteSpace(x)));
            lista.Add(new PagoDetalle
            {
                Fecha = DateTime.Parse(r.GetString(0), null, DateTimeStyles.RoundtripKind),
                Concepto = r.IsDBNull(1) ? "" : r.GetString(1),
                Metodo = (MetodoPago)r.GetInt32(2),
                Monto = Convert.ToDecimal(r.GetDouble(3)),
                Quien = quien,
            });
        }
        return lista;
    }

    /// <summary>Accesos permitidos del periodo con el nombre del socio (Excel).</summary>
    public List<AccesoDetalle> AccesosDetalle(DateTime desde, DateTime hasta)
    {
        // Only accesses with `resultado = 0` are listed. When no member row is found, the name
        // shows as "—".
        var lista = new List<AccesoDetalle>();
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = @"SELECT a.fecha, s.nombre, s.ap_paterno
FROM accesos a
LEFT JOIN socios s ON s.id = a.socio_id
WHERE a.resultado = 0 AND a.fecha >= $d AND a.fecha < $h
ORDER BY a.fecha DESC;";
        cmd.Parameters.AddWithValue("$d", desde.Date.ToString("o"));
        cmd.Parameters.AddWithValue("$h", hasta.Date.AddDays(1).ToString("o"));
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            string quien = r.IsDBNull(1) ? "—" : string.Join(' ', new[] { r.GetString(1), r.IsDBNull(2) ? "" : r.GetString(2) }.Where(x => !string.IsNullOrWhiteSpace(x)));
            lista.Add(new AccesoDetalle { Fecha = DateTime.Parse(r.GetString(0), null, DateTimeStyles.RoundtripKind), Socio = quien });
        }
        return lista;
    }

    /// <summary>Socios con membresía vigente y sin congelar (para "Socios activos" en Excel).</summary>
    public List<SocioActivoDetalle> SociosActivosDetalle()
    {
        // Uses the same rule as SociosActivos: the latest membership other than state 3, not in
        // state 2, and ending today or later. It also joins `socios` to read names, and it sorts
        // so the memberships ending soonest come first.
        var lista = new List<SocioActivoDetalle>();
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = @"SELECT s.id, s.nombre, s.ap_paterno, t.ff,
       (SELECT p.nombre FROM membresias m2 JOIN planes p ON p.id = m2.plan_id
        WHERE m2.socio_id = s.id AND m2.estado <> 3 ORDER BY m2.fecha_fin DESC LIMIT 1) AS plan
FROM (SELECT socio_id, ff FROM (
        SELECT socio_id, MAX(fecha_fin) ff, estado FROM membresias WHERE estado <> 3 GROUP BY socio_id
      ) WHERE estado <> 2 AND ff >= $hoy) t
JOIN socios s ON s.id = t.socio_id
ORDER BY t.ff ASC;";
        cmd.Parameters.AddWithValue("$hoy", DateTime.Today.ToString("o"));
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            DateTime ff = DateTime.Parse(r.GetString(3), null, DateTimeStyles.RoundtripKind);
            string nombre = string.Join(' ', new[] { r.GetString(1), r.IsDBNull(2) ? "" : r.GetString(2) }.Where(x => !string.IsNullOrWhiteSpace(x)));
            // `DiasRestantes` is 0 for a membership ending today and 30 for one ending 30 days
            // from now.
            lista.Add(new SocioActivoDetalle
            {
                SocioId = r.GetInt64(0),
                Nombre = nombre,
                FechaFin = ff,
                Plan = r.IsDBNull(4) ? "" : r.GetString(4),
                DiasRestantes = (int)(ff.Date - DateTime.Today).TotalDays,
            });
        }
        return lista;
    }

    /// <summary>
    /// Binds the period bounds that every Corte query shares, and returns the single value as a
    /// decimal. A NULL result becomes 0, and COUNT values pass through decimal before the caller
    /// casts them to int.
    /// </summary>
    private static decimal Scalar(SqliteConnection cn, string sql, string d, string h)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$d", d);
        cmd.Parameters.AddWithValue("$h", h);
        return Convert.ToDecimal(cmd.ExecuteScalar() ?? 0d);
    }
}

/// <summary>Corte de caja de un rango de días.</summary>
public sealed class Corte
{
    public DateTime Desde { get; set; }
    public DateTime Hasta { get; set; }
    public decimal Ingresos { get; set; }
    public decimal Efectivo { get; set; }
    public decimal Tarjeta { get; set; }
    public decimal Transferencia { get; set; }
    public decimal Gastos { get; set; }
    public int NumPagos { get; set; }
    public int NumAccesos { get; set; }
    /// <summary>
    /// Net is income minus expenses for the same range, and it can be negative.
    /// </summary>
    public decimal Neto => Ingresos - Gastos;
}

public sealed class SocioRiesgo
{
    public long SocioId { get; set; }
    public string Nombre { get; set; } = "";
    public DateTime? UltimaVisita { get; set; }
    /// <summary>-1 cuando nunca ha venido.</summary>
    public int DiasSinVenir { get; set; }
}

public sealed class SocioPorCobrar
{
    public long SocioId { get; set; }
    public string Nombre { get; set; } = "";
    public string Telefono { get; set; } = "";
    public DateTime FechaFin { get; set; }
    public string Plan { get; set; } = "";
    public int DiasVencido { get; set; }
}

public sealed class ProductoVendido
{
    public long ProductoId { get; set; }
    public string Nombre { get; set; } = "";
    public int Cantidad { get; set; }
    public decimal Importe { get; set; }
}

public sealed class PagoDetalle
{
    public DateTime Fecha { get; set; }
    public string Concepto { get; set; } = "";
    public MetodoPago Metodo { get; set; }
    public decimal Monto { get; set; }
    public string Quien { get; set; } = "";
}

public sealed class AccesoDetalle
{
    public DateTime Fecha { get; set; }
    public string Socio { get; set; } = "";
}

public sealed class SocioActivoDetalle
{
    public long SocioId { get; set; }
    public string Nombre { get; set; } = "";
    public DateTime FechaFin { get; set; }
    public string Plan { get; set; } = "";
    public int DiasRestantes { get; set; }
}
