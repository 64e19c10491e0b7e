/*
 * Reads and writes plan rows in the SQLite "planes" table, and each public method opens its own
 * connection from the shared Database. Rows come back through Map, which turns integer columns
 * into enums, the stored double price into decimal and the 0/1 flag into bool. The orden column
 * sets display order: Add puts a new plan last, and Mover swaps orden between two neighbours.
 * Delete asks TieneHistorial first, so a plan that membresias rows point to can only be switched
 * off with SetActivo.
 */
using Microsoft.Data.Sqlite;

namespace Dordevex.Data;

public sealed class PlanRepository
{
    private readonly Database _db;
    public PlanRepository(Database db) { _db = db; }

    public long Add(Plan p)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // The subquery gives the new plan MAX(orden)+1, so it goes after every existing plan; on
        // an empty table COALESCE makes it 1. The trailing SELECT returns the new row's id on the
        // same connection.
        cmd.CommandText = @"INSERT INTO planes (nombre, descripcion, categoria, tipo_vigencia, dias_vigencia, meses_vigencia, precio, acceso, hora_inicio, hora_fin, dias, activo, orden, created_at)
VALUES ($n, $d, $cat, $tv, $dias, $mes, $pre, $acc, $hi, $hf, $dw, $act, (SELECT COALESCE(MAX(orden),0)+1 FROM planes), $c);
SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$n", p.Nombre);
        cmd.Parameters.AddWithValue("$d", p.Descripcion);
        cmd.Parameters.AddWithValue("$cat", (int)p.Categoria);
        cmd.Parameters.AddWithValue("$tv", (int)p.Vigencia);
        cmd.Parameters.AddWithValue("$dias", p.DiasVigencia);
        cmd.Parameters.AddWithValue("$mes", p.MesesVigencia);
        // The price is sent as a double, and Map turns it back into decimal, so the value passes
        // through a double both ways.
        cmd.Parameters.AddWithValue("$pre", (double)p.Precio);
        cmd.Parameters.AddWithValue("$acc", (int)p.Acceso);
        cmd.Parameters.AddWithValue("$hi", p.HoraInicio);
        cmd.Parameters.AddWithValue("$hf", p.HoraFin);
        cmd.Parameters.AddWithValue("$dw", p.Dias);
        cmd.Parameters.AddWithValue("$act", p.Activo ? 1 : 0);
        // created_at is written only here, as local time in round-trip "o" format; Update leaves
        // it alone.
        cmd.Parameters.AddWithValue("$c", DateTime.Now.ToString("o"));
        // If ExecuteScalar gives null, the method returns 0 instead of an id.
        return (long)(cmd.ExecuteScalar() ?? 0L);
    }

    public List<Plan> Activos()
    {
        var list = new List<Plan>();
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // nombre breaks ties when two plans share the same orden.
        cmd.CommandText = "SELECT * FROM planes WHERE activo = 1 ORDER BY orden, nombre;";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    /// Los que se pueden vender como MEMBRESÍA: activos y que SÍ extienden
    /// vigencia.
    public List<Plan> ActivosMembresias()
    {
        // The filter runs in memory on the loaded plans, so it adds no SQL beyond the query in
        // Activos.
        return Activos().Where(p => !p.NoExtiende).ToList();
    }

    public Plan? GetById(long id)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM planes WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        // Returns null when no row has that id.
        return r.Read() ? Map(r) : null;
    }

    /// Todos los planes (activos e inactivos), para la pantalla de gestión.
    public List<Plan> Todos()
    {
        var list = new List<Plan>();
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // activo DESC puts all active plans before inactive ones, so each group forms one block
        // that Mover keeps plans inside.
        cmd.CommandText = "SELECT * FROM planes ORDER BY activo DESC, orden, nombre;";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    public void Update(Plan p)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // orden and created_at are not in this statement, so editing a plan keeps its position.
        cmd.CommandText = @"UPDATE planes SET nombre=$n, descripcion=$d, categoria=$cat, tipo_vigencia=$tv,
                  dias_vigencia=$dias, meses_vigencia=$mes,
                  precio=$pre, acceso=$acc, hora_inicio=$hi, hora_fin=$hf, dias=$dw, activo=$act
WHERE id=$id;";
        cmd.Parameters.AddWithValue("$n", p.Nombre);
        cmd.Parameters.AddWithValue("$d", p.Descripcion);
        cmd.Parameters.AddWithValue("$cat", (int)p.Categoria);
        cmd.Parameters.AddWithValue("$tv", (int)p.Vigencia);
        cmd.Parameters.AddWithValue("$dias", p.DiasVigencia);
        cmd.Parameters.AddWithValue("$mes", p.MesesVigencia);
        cmd.Parameters.AddWithValue("$pre", (double)p.Precio);
        cmd.Parameters.AddWithValue("$acc", (int)p.Acceso);
        cmd.Parameters.AddWithValue("$hi", p.HoraInicio);
        cmd.Parameters.AddWithValue("$hf", p.HoraFin);
        cmd.Parameters.AddWithValue("$dw", p.Dias);
        cmd.Parameters.AddWithValue("$act", p.Activo ? 1 : 0);
        // An Id that matches no row updates nothing and raises no error.
        cmd.Parameters.AddWithValue("$id", p.Id);
        cmd.ExecuteNonQuery();
    }

    /// Activar o desactivar un plan sin borrarlo (los miembros que lo usan se
    /// conservan).
    public void SetActivo(long id, bool activo)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // orden is left as it is, so a plan that is switched back on returns to its old place.
        cmd.CommandText = "UPDATE planes SET activo=$a WHERE id=$id;";
        cmd.Parameters.AddWithValue("$a", activo ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// ¿Tiene membresías asociadas? Un plan con historial no se puede borrar
    /// (se perderían los clientes que lo usaron), se le quita de la oferta.
    public bool TieneHistorial(long id)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM membresias WHERE plan_id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        // COUNT(*) always returns one row, so any linked membresia makes this true.
        return (long)(cmd.ExecuteScalar() ?? 0L) > 0L;
    }

    /// Borra el plan si no tiene historial. Devuelve false si está protegido.
    public bool Delete(long id)
    {
        // The check and the delete run on separate connections, with no shared transaction.
        if (TieneHistorial(id)) return false;
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM planes WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
        return true;
    }

    /// Sube/baja un plan en el orden intercambiando su posición con el
    /// vecino.
    public void Mover(long id, int dir)
    {
        var todos = Todos();
        var i = todos.FindIndex(p => p.Id == id);
        var j = i + dir;
        // Does nothing if the id is not found or the neighbour would fall outside the list or its
        // active/inactive group, for example moving the first plan up.
        if (i < 0 || j < 0 || j >= todos.Count || todos[j].Activo != todos[i].Activo) return;
        using var c = _db.OpenConnection();
        // Both orden updates commit together; if one throws before Commit, the transaction is
        // disposed without committing them.
        using var tx = c.BeginTransaction();
        SetOrden(c, todos[i].Id, todos[j].Orden);
        SetOrden(c, todos[j].Id, todos[i].Orden);
        tx.Commit();
    }

    /// <summary>
    /// Takes the caller's open connection so that both updates in Mover run inside its one
    /// transaction.
    /// </summary>
    private static void SetOrden(Microsoft.Data.Sqlite.SqliteConnection cn,
                                 long id, int orden)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "UPDATE planes SET orden=$o WHERE id=$id;";
        cmd.Parameters.AddWithValue("$o", orden);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Columns are read by name, so the column order that SELECT * returns does not matter.
    /// Integers are cast to the enums without checking their range.
    /// </summary>
    private static Plan Map(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("id")),
        Nombre = r.GetString(r.GetOrdinal("nombre")),
        Descripcion = r.GetString(r.GetOrdinal("descripcion")),
        Categoria = (CategoriaPlan)r.GetInt32(r.GetOrdinal("categoria")),
        Vigencia = (TipoVigencia)r.GetInt32(r.GetOrdinal("tipo_vigencia")),
        DiasVigencia = r.GetInt32(r.GetOrdinal("dias_vigencia")),
        MesesVigencia = r.GetInt32(r.GetOrdinal("meses_vigencia")),
        Precio = Convert.ToDecimal(r.GetDouble(r.GetOrdinal("precio"))),
        Acceso = (TipoAcceso)r.GetInt32(r.GetOrdinal("acceso")),
        HoraInicio = r.GetString(r.GetOrdinal("hora_inicio")),
        HoraFin = r.GetString(r.GetOrdinal("hora_fin")),
        Dias = r.GetInt32(r.GetOrdinal("dias")),
        Activo = r.GetInt32(r.GetOrdinal("activo")) == 1,
        Orden = r.GetInt32(r.GetOrdinal("orden"))
    };
}
