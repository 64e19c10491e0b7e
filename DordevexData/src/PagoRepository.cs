using System.Data;
using Microsoft.Data.Sqlite;

namespace Dordevex.Data;

/// <summary>
/// Caja y cobros.
///
/// Regla fundamental: <b>toda entrada de dinero es un registro en
/// <c>pagos</c></b>. El corte de caja se calcula sumando esa tabla, nunca
/// guardando un "total del día" aparte: así no hay forma de que el corte y el
/// historial se contradigan.
/// </summary>
public sealed class PagoRepository
{
    private readonly Database _db;

    public PagoRepository(Database db) => _db = db;

    /// <summary>
    /// Registra cualquier entrada de dinero. Crear/renovar un socio Y además
    /// vender un producto son DOS entradas distintas: una con
    /// <c>membresia_id</c> y otra sin él.
    /// </summary>
    public long Registrar(long? socioId, long? membresiaId, decimal monto,
                          MetodoPago metodo, string concepto, long createdBy)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
INSERT INTO pagos (socio_id, membresia_id, monto, metodo, fecha, concepto, created_by, created_at)
VALUES ($s, $m, $mo, $me, $f, $c, $by, $ca);
SELECT last_insert_rowid();
""";
        cmd.Parameters.AddWithValue("$s", (object?)socioId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$m", (object?)membresiaId ?? DBNull.Value);
        // The amount is stored as a double, so readers convert it back with Convert.ToDecimal;
        // totals are sums of doubles, not exact decimals.
        cmd.Parameters.AddWithValue("$mo", (double)monto);
        cmd.Parameters.AddWithValue("$me", (int)metodo);
        // fecha is stored as round-trip local text, so TotalHoy and Corregibles can filter it by
        // plain string comparison against other ToString("o") values.
        cmd.Parameters.AddWithValue("$f", DateTime.Now.ToString("o"));
        cmd.Parameters.AddWithValue("$c", concepto);
        cmd.Parameters.AddWithValue("$by", createdBy);
        cmd.Parameters.AddWithValue("$ca", DateTime.Now.ToString("o"));
        // last_insert_rowid() runs on the same connection right after the INSERT, so it returns
        // this payment's id.
        return (long)(cmd.ExecuteScalar() ?? 0L);
    }

    /// <summary>
    /// Corte de caja del día. Si no hay nada, 0 — eso es un dato válido
    /// ("hoy aún no entra nada"), no un error.
    /// </summary>
    public decimal TotalHoy()
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COALESCE(SUM(monto),0) FROM pagos WHERE fecha >= $d;";
        // Today's midnight in the same "o" format; with no upper bound, any rows dated after today
        // would also be counted.
        cmd.Parameters.AddWithValue("$d", DateTime.Today.ToString("o"));
        // COALESCE turns the SUM of an empty day into 0 instead of NULL, so the conversion never
        // sees DBNull.
        return Convert.ToDecimal(cmd.ExecuteScalar() ?? 0d);
    }

    /// <summary>Historial de pagos de un socio (su estado de cuenta).</summary>
    public List<Pago> HistorialDe(long socioId, int limit = 12)
    {
        var lista = new List<Pago>();
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // Rows with socio_id NULL (counter sales) never match, so a member's history shows only
        // payments tied to them.
        cmd.CommandText = "SELECT * FROM pagos WHERE socio_id = $s ORDER BY fecha DESC LIMIT $l;";
        cmd.Parameters.AddWithValue("$s", socioId);
        cmd.Parameters.AddWithValue("$l", limit);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            lista.Add(new Pago
            {
                Id = r.GetInt64(r.GetOrdinal("id")),
                SocioId = socioId,
                MembresiaId = r.IsDBNull(r.GetOrdinal("membresia_id")) ? null : r.GetInt64(r.GetOrdinal("membresia_id")),
                Monto = Convert.ToDecimal(r.GetDouble(r.GetOrdinal("monto"))),
                Metodo = (MetodoPago)r.GetInt32(r.GetOrdinal("metodo")),
                Fecha = DateTime.Parse(r.GetString(r.GetOrdinal("fecha")), null,
                    System.Globalization.DateTimeStyles.RoundtripKind),
                Concepto = r.GetString(r.GetOrdinal("concepto")),
                CreatedBy = r.GetInt64(r.GetOrdinal("created_by")),
            });
        return lista;
    }

    /// <summary>
    /// Cobros elegibles para corregir en el reporte, con el corte del rango
    /// desde/hasta (fecha de calendario inclusiva). Incluye <b>de quién</b> es
    /// el cobro: el nombre del socio, o «Mostrador» si no tiene socio. Se usa
    /// <c>LEFT JOIN socios</c> para que los cobros sin socio también salgan.
    /// Marca además si el cobro trae ventas de productos.
    /// </summary>
    public List<PagoCorregible> Corregibles(DateTime desde, DateTime hasta)
    {
        var lista = new List<PagoCorregible>();
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
SELECT p.id, p.fecha, p.concepto, p.metodo, p.monto, p.membresia_id,
       s.nombre, s.ap_paterno,
       (SELECT COUNT(*) FROM venta_items vi WHERE vi.pago_id = p.id) AS nitems
FROM pagos p
LEFT JOIN socios s ON s.id = p.socio_id
WHERE p.fecha >= $d AND p.fecha < $h
ORDER BY p.fecha DESC;
""";
        cmd.Parameters.AddWithValue("$d", desde.Date.ToString("o"));      // primera medianoche
        // Upper bound is the next midnight and exclusive: desde=3 Jun, hasta=5 Jun covers 3 Jun
        // 00:00 up to 6 Jun 00:00, so all of 5 Jun is included.
        cmd.Parameters.AddWithValue("$h", hasta.Date.AddDays(1).ToString("o")); // exclusiva = día siguiente entero
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Columns are read by position here, so reordering the SELECT list would break every
            // index below.
            string quien = r.IsDBNull(6)
                ? "Mostrador"
                : string.Join(' ', new[] { r.GetString(6), r.IsDBNull(7) ? "" : r.GetString(7) }
                    .Where(x => !string.IsNullOrWhiteSpace(x)));
            lista.Add(new PagoCorregible
            {
                Id = r.GetInt64(0),
                Fecha = DateTime.Parse(r.GetString(1), null, System.Globalization.DateTimeStyles.RoundtripKind),
                Concepto = r.IsDBNull(2) ? "" : r.GetString(2),
                Metodo = (MetodoPago)r.GetInt32(3),
                Monto = Convert.ToDecimal(r.GetDouble(4)),
                EsMembresia = !r.IsDBNull(5),
                Quien = quien,
                EsVenta = r.GetInt32(8) > 0,
            });
        }
        return lista;
    }

    /// <summary>
    /// Deshace un cobro mal capturado. Operación SENSIBLE (toca dinero,
    /// inventario y vigencias), por eso corresponde a <b>solo dueño</b> desde
    /// la UI.
    ///
    /// En UNA transacción:
    /// - Si el cobro traía ventas, devuelve cada pieza al inventario y borra
    ///   sus renglones de venta.
    /// - Quita el importe de la caja (el registro del cobro se elimina).
    /// - <b>Revierte la vigencia si el cobro fue una renovación</b>: si su
    ///   membresía es la más reciente del socio, se borra, y la vigencia
    ///   queda en la del periodo no cancelado más reciente que sobreviva (o
    ///   el socio queda sin membresía). Si ese periodo tenía días
    ///   congelados, el resultado pide revisar la congelación.
    ///   Si hay renovaciones posteriores, la vigencia no se toca.
    /// </summary>
    public ResultadoAnulacion Anular(long pagoId)
    {
        decimal monto;
        long? socioId, membresiaId;

        // The lookup runs before the transaction opens; a missing row returns early with Ok=false
        // and nothing changed.
        using var conn = _db.OpenConnection();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT monto, socio_id, membresia_id FROM pagos WHERE id = $id;";
            cmd.Parameters.AddWithValue("$id", pagoId);
            using var r = cmd.ExecuteReader();
            if (!r.Read())
                return new ResultadoAnulacion { Ok = false, Detalle = "El cobro ya no existe (quizá se anuló antes)." };
            monto = Convert.ToDecimal(r.GetDouble(0));
            socioId = r.IsDBNull(1) ? null : r.GetInt64(1);
            membresiaId = r.IsDBNull(2) ? null : r.GetInt64(2);
        }

        // Stock, sale lines, payment and membership change together or not at all; an exception
        // before Commit leaves the transaction uncommitted.
        using var tx = conn.BeginTransaction();

        // 1. Recuperar las piezas y devolver el stock (solo si era una venta).
        bool devolvioStock = false;
        // Items are read into a list before the updates run, so the reader is closed before other
        // commands use the connection.
        var items = new List<(long productoId, int cantidad)>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT producto_id, cantidad FROM venta_items WHERE pago_id = $p;";
            cmd.Parameters.AddWithValue("$p", pagoId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) items.Add((r.GetInt64(0), r.GetInt32(1)));
        }
        foreach (var (productoId, cantidad) in items)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE productos SET stock = stock + $c WHERE id = $id;";
            cmd.Parameters.AddWithValue("$c", cantidad);
            cmd.Parameters.AddWithValue("$id", productoId);
            cmd.ExecuteNonQuery();
        }
        if (items.Count > 0)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM venta_items WHERE pago_id = $p;";
            cmd.Parameters.AddWithValue("$p", pagoId);
            cmd.ExecuteNonQuery();
            // devolvioStock is set only when rows existed, so a membership-only charge reports no
            // stock returned.
            devolvioStock = true;
        }

        // 2. Borrar el cobro (sale el dinero de la caja).
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "DELETE FROM pagos WHERE id = $id;";
            cmd.Parameters.AddWithValue("$id", pagoId);
            cmd.ExecuteNonQuery();
        }

        // 3. Revertir la vigencia si el cobro fue una renovación.
        bool revirtioVigencia = false;
        bool savedCongelacion = false;
        DateTime? nuevaVigencia = null;
        // A payment with a membership but no member, or the reverse, skips the rollback entirely.
        if (membresiaId.HasValue && socioId.HasValue)
        {
            long idMasReciente;
            using (var cmd = conn.CreateCommand())
            {
                // MAX(id) is taken as the newest membership; this assumes ids grow with creation
                // order.
                cmd.CommandText = "SELECT COALESCE(MAX(id), 0) FROM membresias WHERE socio_id = $s;";
                cmd.Parameters.AddWithValue("$s", socioId.Value);
                idMasReciente = (long)(cmd.ExecuteScalar() ?? 0L);
            }

            // Solo si lo que se anula fue la última membresía de este socio.
            if (membresiaId.Value == idMasReciente)
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM membresias WHERE id = $m;";
                    cmd.Parameters.AddWithValue("$m", membresiaId.Value);
                    cmd.ExecuteNonQuery();
                }

                // El periodo vigente más reciente que queda manda la nueva vigencia.
                using (var cmd = conn.CreateCommand())
                {
                    // estado 3 is excluded from the candidates; with no surviving row,
                    // nuevaVigencia stays null and the message says the member has no membership.
                    cmd.CommandText = "SELECT fecha_fin, dias_congelados FROM membresias WHERE socio_id = $s AND estado <> 3 ORDER BY fecha_fin DESC LIMIT 1;";
                    cmd.Parameters.AddWithValue("$s", socioId.Value);
                    using var r = cmd.ExecuteReader();
                    if (r.Read())
                    {
                        nuevaVigencia = DateTime.Parse(r.GetString(0), null, System.Globalization.DateTimeStyles.RoundtripKind);
                        // Days frozen on the surviving period are not rebuilt, so the caller is
                        // told to review the freeze.
                        savedCongelacion = r.GetInt32(1) > 0;
                    }
                }
                revirtioVigencia = true;
            }
        }

        // The summary is built only after Commit, so it never describes changes that were rolled
        // back.
        tx.Commit();

        // El mensaje le dice al que anula exactamente qué pasó.
        var partes = new List<string> { $"Se quitó {monto:C0} de la caja" };
        if (devolvioStock) partes.Add("se devolvió el inventario");
        if (revirtioVigencia)
            partes.Add(nuevaVigencia == null
                ? "el socio quedó sin membresía"
                : $"la vigencia volvió al {nuevaVigencia:dd/MM/yyyy}");
        else if (membresiaId.HasValue)
            partes.Add("la vigencia NO se cambió (hay renovaciones posteriores)");
        string msg = string.Join("; ", partes) + ".";
        if (savedCongelacion)
            msg += " ⚠ Este socio tenía una congelación que no se pudo restaurar: revisa su vigencia y vuelve a congelarlo si aplica.";

        return new ResultadoAnulacion
        {
            Ok = true,
            MontoQuitado = monto,
            StockDevuelto = devolvioStock,
            VigenciaRevertida = revirtioVigencia,
            NuevaVigencia = nuevaVigencia,
            RevisarCongelacion = savedCongelacion,
            Detalle = msg,
        };
    }
}

public sealed class PagoCorregible
{
    public long Id { get; set; }
    public DateTime Fecha { get; set; }
    public string Concepto { get; set; } = "";
    public MetodoPago Metodo { get; set; }
    public decimal Monto { get; set; }
    public bool EsMembresia { get; set; }
    public string Quien { get; set; } = "";
    public bool EsVenta { get; set; }
}

/// <summary>Qué hizo <see cref="PagoRepository.Anular"/>; Detalle es el mensaje para el usuario.</summary>
public sealed class ResultadoAnulacion
{
    public bool Ok { get; set; }
    public string Detalle { get; set; } = "";
    public decimal MontoQuitado { get; set; }
    public bool StockDevuelto { get; set; }
    public bool VigenciaRevertida { get; set; }
    public DateTime? NuevaVigencia { get; set; }
    public bool RevisarCongelacion { get; set; }
}
