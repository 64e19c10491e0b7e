using Microsoft.Data.Sqlite;

namespace Dordevex.Data;
public sealed class ProductoRepository
{
    readonly Database _db;
    public ProductoRepository(Database db) => _db = db;

    /// <summary>
    /// A new row gets orden one past the current maximum across all products, active or not, so an
    /// empty table starts at 1. The insert and the last_insert_rowid query run as one command, and
    /// ExecuteScalar returns the new id, or 0 if nothing comes back.
    /// </summary>
    public long Add(Producto p)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = @"INSERT INTO productos (nombre, precio, stock, activo, orden, created_at)
VALUES ($n, $p, $s, $a, (SELECT COALESCE(MAX(orden),0)+1 FROM productos), $c);
SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$n", p.Nombre);
        cmd.Parameters.AddWithValue("$p", (double)p.Precio);
        cmd.Parameters.AddWithValue("$s", p.Stock);
        cmd.Parameters.AddWithValue("$a", p.Activo ? 1 : 0);
        cmd.Parameters.AddWithValue("$c", DateTime.Now.ToString("o"));
        return (long)(cmd.ExecuteScalar() ?? 0L);
    }

    public List<Producto> Activos()
    {
        var lista = new List<Producto>();
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM productos WHERE activo = 1 ORDER BY orden, nombre;";
        using var r = cmd.ExecuteReader();
        while (r.Read()) lista.Add(Map(r));
        return lista;
    }

    public List<Producto> Todos()
    {
        var lista = new List<Producto>();
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // Active products come first and inactive ones after, each group sorted by orden and then
        // by name. Mover depends on this exact order to find a product's neighbour.
        cmd.CommandText = "SELECT * FROM productos ORDER BY activo DESC, orden, nombre;";
        using var r = cmd.ExecuteReader();
        while (r.Read()) lista.Add(Map(r));
        return lista;
    }

    public void Update(Producto p)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE productos SET nombre=$n, precio=$p, stock=$s, activo=$a WHERE id=$id;";
        cmd.Parameters.AddWithValue("$n", p.Nombre);
        cmd.Parameters.AddWithValue("$p", (double)p.Precio);
        cmd.Parameters.AddWithValue("$s", p.Stock);
        cmd.Parameters.AddWithValue("$a", p.Activo ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", p.Id);
        cmd.ExecuteNonQuery();
    }

    public void SetActivo(long id, bool activo)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE productos SET activo=$a WHERE id=$id;";
        cmd.Parameters.AddWithValue("$a", activo ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Intercambia el "Orden" con el vecino. dir = -1 (arriba) o 1 (abajo).</summary>
    public void Mover(long id, int dir)
    {
        var todos = Todos();
        var i = todos.FindIndex(p => p.Id == id);
        var j = i + dir;
        // Active and inactive products are kept apart, so the neighbour must be in the same group.
        if (i < 0 || j < 0 || j >= todos.Count || todos[j].Activo != todos[i].Activo) return;
        using var c = _db.OpenConnection();
        // Both position writes share one transaction, so the swap is saved whole or not at all.
        using var tx = c.BeginTransaction();
        SetOrden(c, todos[i].Id, todos[j].Orden);
        SetOrden(c, todos[j].Id, todos[i].Orden);
        tx.Commit();
    }

    static void SetOrden(SqliteConnection cn, long id, int orden)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "UPDATE productos SET orden=$o WHERE id=$id;";
        cmd.Parameters.AddWithValue("$o", orden);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Columns are read by name, so the column order of SELECT * does not matter; activo counts as
    /// true only when it equals 1.
    /// </summary>
    static Producto Map(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("id")),
        Nombre = r.GetString(r.GetOrdinal("nombre")),
        Precio = Convert.ToDecimal(r.GetDouble(r.GetOrdinal("precio"))),
        Stock = r.GetInt32(r.GetOrdinal("stock")),
        Activo = r.GetInt32(r.GetOrdinal("activo")) == 1,
        Orden = r.GetInt32(r.GetOrdinal("orden")),
        CreatedAt = DateTime.Parse(r.GetString(r.GetOrdinal("created_at")), null,
            System.Globalization.DateTimeStyles.RoundtripKind),
    };
}
