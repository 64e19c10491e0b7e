/*
 * Handles application users: login checks, creating and editing users, listing them, and deleting
 * them, with a static holder for the user of the current session. Every name is trimmed and
 * upper-cased before it is stored or compared, so "ana " and "ANA" refer to the same user.
 * Passwords go through PasswordHasher: `Hash` on write and `Verify` on login. Deleting a user is
 * refused when they created any member, membership, payment or expense.
 */
using Microsoft.Data.Sqlite;

namespace Dordevex.Data;

/// <summary>Usuario de la sesión actual.</summary>
public static class AppSession
{
    /// <summary>
    /// Shared by the whole process. IsAdmin is false while no user is set.
    /// </summary>
    public static Usuario? Current { get; set; }
    public static bool IsAdmin => Current?.Rol == RolUsuario.Admin;
}

public sealed class UsuarioRepository
{
    private readonly Database _db;
    public UsuarioRepository(Database db) => _db = db;

    /// <summary>Valida las credenciales y devuelve el usuario o null si no coinciden/están inactivos.</summary>
    public Usuario? Login(string nombre, string password)
    {
        // The query filters out inactive users, so an inactive account and a wrong password both
        // return null.
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM usuarios WHERE nombre = $n AND activo = 1;";
        cmd.Parameters.AddWithValue("$n", nombre.Trim().ToUpperInvariant());
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        var u = Map(r);
        return PasswordHasher.Verify(password, u.PasswordHash) ? u : null;
    }

    public long Add(string nombre, string password, RolUsuario rol)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // The insert and `last_insert_rowid()` run in one command on the same connection, so the
        // returned id belongs to the row just inserted.
        cmd.CommandText = @"INSERT INTO usuarios (nombre, password_hash, rol, activo, created_at)
VALUES ($n, $h, $rol, 1, $c);
SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$n", nombre.Trim().ToUpperInvariant());
        cmd.Parameters.AddWithValue("$h", PasswordHasher.Hash(password));
        cmd.Parameters.AddWithValue("$rol", (int)rol);
        cmd.Parameters.AddWithValue("$c", DateTime.Now.ToString("o"));
        return (long)(cmd.ExecuteScalar() ?? 0L);
    }

    /// <summary>
    /// With the default `excluirId` of 0, every row is checked. When editing, pass the user's own
    /// id so their current name does not count as a duplicate.
    /// </summary>
    public bool ExisteNombre(string nombre, long excluirId = 0)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM usuarios WHERE nombre = $n AND id <> $id;";
        cmd.Parameters.AddWithValue("$n", nombre.Trim().ToUpperInvariant());
        cmd.Parameters.AddWithValue("$id", excluirId);
        return (long)(cmd.ExecuteScalar() ?? 0L) > 0;
    }

    /// <summary>Actualiza nombre, rol y estado. Si <paramref name="nuevaPassword"/> no es vacío, también la cambia.</summary>
    public void Update(long id, string nombre, RolUsuario rol, bool activo, string nuevaPassword)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // `$h` is bound only in the branch whose SQL uses it. A null or empty `nuevaPassword`
        // keeps the stored hash.
        if (string.IsNullOrEmpty(nuevaPassword))
        {
            cmd.CommandText = "UPDATE usuarios SET nombre=$n, rol=$rol, activo=$a WHERE id=$id;";
        }
        else
        {
            cmd.CommandText = "UPDATE usuarios SET nombre=$n, rol=$rol, activo=$a, password_hash=$h WHERE id=$id;";
            cmd.Parameters.AddWithValue("$h", PasswordHasher.Hash(nuevaPassword));
        }
        cmd.Parameters.AddWithValue("$n", nombre.Trim().ToUpperInvariant());
        cmd.Parameters.AddWithValue("$rol", (int)rol);
        cmd.Parameters.AddWithValue("$a", activo ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public List<Usuario> GetAll()
    {
        var lista = new List<Usuario>();
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM usuarios ORDER BY nombre;";
        using var r = cmd.ExecuteReader();
        while (r.Read()) lista.Add(Map(r));
        return lista;
    }

    /// <summary>
    /// Counts users with `rol = 1` who are also active.
    /// </summary>
    public int CountAdminsActivos()
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM usuarios WHERE rol = 1 AND activo = 1;";
        return (int)(long)(cmd.ExecuteScalar() ?? 0L);
    }

    /// <summary>True si el usuario capturó algún socio, membresía, pago o gasto (se conserva auditoría).</summary>
    public bool TieneMovimientos(long id)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // Adds up the rows that carry this user in `created_by` across the four tables. Any total
        // above zero means the user has activity.
        cmd.CommandText = @"SELECT
  (SELECT COUNT(*) FROM socios     WHERE created_by = $id) +
  (SELECT COUNT(*) FROM membresias WHERE created_by = $id) +
  (SELECT COUNT(*) FROM pagos      WHERE created_by = $id) +
  (SELECT COUNT(*) FROM gastos     WHERE created_by = $id);";
        cmd.Parameters.AddWithValue("$id", id);
        return (long)(cmd.ExecuteScalar() ?? 0L) > 0;
    }

    /// <summary>Elimina el usuario solo si nunca registró nada. Devuelve false si tiene movimientos.</summary>
    public bool Delete(long id)
    {
        // The check runs on its own connection before the delete.
        if (TieneMovimientos(id)) return false;
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM usuarios WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
        return true;
    }

    /// <summary>
    /// Columns are read by name, so the `SELECT *` queries do not depend on the column order.
    /// `activo` is true only when it equals 1.
    /// </summary>
    private static Usuario Map(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(r.GetOrdinal("id")),
        Nombre = r.GetString(r.GetOrdinal("nombre")),
        PasswordHash = r.GetString(r.GetOrdinal("password_hash")),
        Rol = (RolUsuario)r.GetInt32(r.GetOrdinal("rol")),
        Activo = r.GetInt32(r.GetOrdinal("activo")) == 1,
        CreatedAt = DateTime.Parse(r.GetString(r.GetOrdinal("created_at")), null, System.Globalization.DateTimeStyles.RoundtripKind),
    };
}
