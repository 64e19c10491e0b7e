/*
 * Records door access attempts in the SQLite accesos table and reads them back as history, daily
 * counts and a correction list. Each method opens its own connection, runs one parameterized
 * command and disposes both, so calls share no state. Timestamps are stored as round-trip "o"
 * strings, and the date filters and ordering compare that text directly. Rows listed by
 * Corregibles can then be removed one at a time by id through Eliminar.
 */
using Dordevex.Core.Models;
using Microsoft.Data.Sqlite;

namespace Dordevex.Data;

public sealed class AccesoRepository
{
    private readonly Database _db;
    public AccesoRepository(Database db) => _db = db;

    /// <summary>
    /// Inserts one attempt and returns its new rowid from the trailing last_insert_rowid(). A null
    /// socio or credential type is stored as SQL NULL, so unrecognized attempts are still logged.
    /// Enums are stored as their integer values.
    /// </summary>
    public long Registrar(long? socioId, TipoCredencial? tipo, ResultadoAcceso resultado, string nota = "")
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            INSERT INTO accesos (socio_id, tipo_credencial, resultado, fecha, nota)
            VALUES ($s, $t, $res, $f, $n);
            SELECT last_insert_rowid();
            """;
        cmd.Parameters.AddWithValue("$s", (object?)socioId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$t", tipo is null ? DBNull.Value : (int)tipo);
        cmd.Parameters.AddWithValue("$res", (int)resultado);
        cmd.Parameters.AddWithValue("$f", DateTime.Now.ToString("o"));
        cmd.Parameters.AddWithValue("$n", nota);
        return (long)(cmd.ExecuteScalar() ?? 0L);
    }

    public int PermitidosHoy()
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // Counts today's rows with result 0. DateTime.Today formats as local midnight in the same
        // "o" layout as fecha, so the text comparison keeps every row stamped from midnight on.
        cmd.CommandText = "SELECT COUNT(*) FROM accesos WHERE resultado = 0 AND fecha >= $d;";
        cmd.Parameters.AddWithValue("$d", DateTime.Today.ToString("o"));
        return (int)(long)(cmd.ExecuteScalar() ?? 0L);
    }

    /// <summary>Historial de accesos de un socio, más reciente primero.</summary>
    public List<Acceso> HistorialDe(long socioId, int limit = 12)
    {
        var lista = new List<Acceso>();
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // Newest first by the fecha text, capped at limit rows (12 by default). socio_id is not
        // read back; the argument is reused for each row.
        cmd.CommandText = "SELECT * FROM accesos WHERE socio_id = $s ORDER BY fecha DESC LIMIT $l;";
        cmd.Parameters.AddWithValue("$s", socioId);
        cmd.Parameters.AddWithValue("$l", limit);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            lista.Add(new Acceso
            {
                Id = r.GetInt64(r.GetOrdinal("id")),
                SocioId = socioId,
                TipoCredencial = r.IsDBNull(r.GetOrdinal("tipo_credencial"))
                    ? null
                    : (TipoCredencial)r.GetInt32(r.GetOrdinal("tipo_credencial")),
                Resultado = (ResultadoAcceso)r.GetInt32(r.GetOrdinal("resultado")),
                Fecha = DateTime.Parse(r.GetString(r.GetOrdinal("fecha")), null,
                                        System.Globalization.DateTimeStyles.RoundtripKind),
                Nota = r.GetString(r.GetOrdinal("nota"))
            });
        return lista;
    }

    /// <summary>Accesos en un rango de fechas, con el nombre del socio.</summary>
    public List<AccesoCorregible> Corregibles(DateTime desde, DateTime hasta)
    {
        var lista = new List<AccesoCorregible>();
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            SELECT a.id, a.fecha, a.resultado, s.nombre, s.ap_paterno
            FROM accesos a
            LEFT JOIN socios s ON s.id = a.socio_id
            WHERE a.fecha >= $d AND a.fecha < $h
            ORDER BY a.fecha DESC;
            """;
        // The lower bound is the start of desde's day and the upper bound is exclusive at the
        // start of the day after hasta, so both end days are covered whole. With desde equal to
        // hasta, exactly one day is returned.
        cmd.Parameters.AddWithValue("$d", desde.Date.ToString("o"));
        cmd.Parameters.AddWithValue("$h", hasta.Date.AddDays(1).ToString("o"));
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // A row with no matching socio shows "—". Otherwise nombre and ap_paterno are joined
            // with a space, and a null or blank surname is dropped so no trailing space is left.
            var socio = r.IsDBNull(3) ? "—"
                : string.Join(' ', new[] { r.GetString(3), r.IsDBNull(4) ? "" : r.GetString(4) }
                                      .Where(x => !string.IsNullOrWhiteSpace(x)));
            lista.Add(new AccesoCorregible
            {
                Id = r.GetInt64(0),
                Fecha = DateTime.Parse(r.GetString(1), null, System.Globalization.DateTimeStyles.RoundtripKind),
                Resultado = (ResultadoAcceso)r.GetInt32(2),
                Socio = socio
            });
        }
        return lista;
    }

    /// <summary>Borra un acceso registrado.</summary>
    public bool Eliminar(long accesoId)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM accesos WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", accesoId);
        // True only when exactly one row was removed; an unknown id gives false.
        return cmd.ExecuteNonQuery() == 1;
    }
}

/// <summary>
/// One row of the correction list: access id, time, result and a display name ready to show.
/// </summary>
public sealed class AccesoCorregible
{
    public long Id { get; set; }
    public DateTime Fecha { get; set; }
    public ResultadoAcceso Resultado { get; set; }
    public string Socio { get; set; } = "";
}
