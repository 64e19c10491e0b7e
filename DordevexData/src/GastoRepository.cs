/*
 * Records and reads back cash expenses in the gastos table. Add writes one row and returns its new
 * rowid. Rango returns the rows whose fecha falls within the whole days from desde to hasta,
 * newest first. Dates are stored as round-trip "o" text, and amounts are stored as REAL and
 * converted back to decimal on read.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Dordevex.Data;

/// <summary>Egresos de caja (tabla gastos), que el corte resta de los ingresos.</summary>
public sealed class GastoRepository
{
    private readonly Database _db;
    public GastoRepository(Database db) => _db = db;

    public long Add(DateTime fecha, string concepto, decimal monto, long createdBy)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            INSERT INTO gastos (fecha, concepto, monto, created_by, created_at)
            VALUES ($f, $c, $m, $by, $ca);
            SELECT last_insert_rowid();
            """;
        // "o" keeps the full timestamp and its Kind, and the Rango bounds use the same format.
        cmd.Parameters.AddWithValue("$f", fecha.ToString("o"));
        cmd.Parameters.AddWithValue("$c", concepto);
        // Stored as a double; Rango turns it back with Convert.ToDecimal.
        cmd.Parameters.AddWithValue("$m", (double)monto);
        cmd.Parameters.AddWithValue("$by", createdBy);
        cmd.Parameters.AddWithValue("$ca", DateTime.Now.ToString("o"));
        // The scalar is the last_insert_rowid from the second statement, with 0 used if it comes
        // back null.
        return (long)(cmd.ExecuteScalar() ?? 0L);
    }

    /// <summary>Gastos de desde a hasta, días completos: el mismo rango semiabierto que ReporteRepository.Corte.</summary>
    public List<Gasto> Rango(DateTime desde, DateTime hasta)
    {
        var lista = new List<Gasto>();
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM gastos WHERE fecha >= $d AND fecha < $h ORDER BY fecha DESC;";
        // Only the date part of desde and hasta is used. With both set to today, the filter is
        // fecha >= today 00:00 and fecha < tomorrow 00:00.
        cmd.Parameters.AddWithValue("$d", desde.Date.ToString("o"));
        cmd.Parameters.AddWithValue("$h", hasta.Date.AddDays(1).ToString("o"));
        using var r = cmd.ExecuteReader();
        while (r.Read())
            lista.Add(new Gasto
            {
                Id = r.GetInt64(r.GetOrdinal("id")),
                Fecha = DateTime.Parse(r.GetString(r.GetOrdinal("fecha")), null, DateTimeStyles.RoundtripKind),
                Concepto = r.GetString(r.GetOrdinal("concepto")),
                Monto = Convert.ToDecimal(r.GetDouble(r.GetOrdinal("monto"))),
                CreatedBy = r.GetInt64(r.GetOrdinal("created_by")),
            });
        return lista;
    }
}
