/*
 * Reads and writes text settings by key in the settings table, opening and disposing its own
 * connection on every call.
 */
using Microsoft.Data.Sqlite;

namespace Dordevex.Data;

public sealed class ConfigRepository
{
    private readonly Database _db;
    public ConfigRepository(Database db) => _db = db;

    public string? Get(string clave)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT valor FROM settings WHERE clave = $k;";
        cmd.Parameters.AddWithValue("$k", clave);
        // No matching row gives null from ExecuteScalar, and the as cast also maps any non-text
        // value to null.
        return cmd.ExecuteScalar() as string;
    }

    public void Set(string clave, string valor)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT OR REPLACE INTO settings (clave, valor) VALUES ($k, $v);";
        cmd.Parameters.AddWithValue("$k", clave);
        cmd.Parameters.AddWithValue("$v", valor);
        cmd.ExecuteNonQuery();
    }
}
