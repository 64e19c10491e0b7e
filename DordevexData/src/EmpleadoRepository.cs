/*
 * Reads and writes the empleados table. Add and Update share BindComunes for the editable columns,
 * and Map turns a row back into an Empleado. PINs are stored as hashes from PasswordHasher, and an
 * empty hash means the employee has no PIN, which VerificarPin treats as accepting any input.
 * Delete removes only employees with no rows in checadas; otherwise SetActivo retires them. Each
 * method opens and disposes its own connection.
 */
using Microsoft.Data.Sqlite;

namespace Dordevex.Data;

/// <summary>Altas, bajas y consulta de la plantilla (tabla `empleados`).</summary>
public sealed class EmpleadoRepository
{
    /// <summary>
    /// This is the source of connections; no connection is held between calls.
    /// </summary>
    private readonly Database _db;
    public EmpleadoRepository(Database db) => _db = db;

    /// <summary>Crea un empleado y devuelve su Id.</summary>
    public long Add(Empleado e)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // The trailing SELECT last_insert_rowid() runs on the same connection right after the
        // INSERT, so ExecuteScalar returns the new row id.
        cmd.CommandText = @"INSERT INTO empleados
  (nombre, ap_paterno, ap_materno, puesto, telefono, foto_path, pin_hash,
   usuario_id, sueldo_hora, comision_pct, activo, created_by, created_at)
VALUES ($n, $ap, $am, $pu, $tel, $foto, $pin, $uid, $sh, $cp, $act, $by, $c);
SELECT last_insert_rowid();";
        BindComunes(cmd, e);
        // The value is stored as given, unlike in SetPin, so the caller passes an already hashed
        // value or "" for no PIN.
        cmd.Parameters.AddWithValue("$pin",  e.PinHash);
        cmd.Parameters.AddWithValue("$act",  e.Activo ? 1 : 0);
        cmd.Parameters.AddWithValue("$by",   (object?)e.CreatedBy ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$c",    DateTime.Now.ToString("o"));
        return (long)(cmd.ExecuteScalar() ?? 0L);
    }

    /// <summary>Actualiza los datos editables de un empleado (no toca PIN ni foto).</summary>
    public void Update(Empleado e)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // This statement sets neither foto_path nor pin_hash. The $foto value bound by BindComunes
        // goes unused here, so photo and PIN change only through SetFoto and SetPin.
        cmd.CommandText = @"UPDATE empleados SET nombre=$n, ap_paterno=$ap, ap_materno=$am, puesto=$pu,
                     telefono=$tel, usuario_id=$uid, sueldo_hora=$sh, comision_pct=$cp, activo=$act
WHERE id=$id;";
        BindComunes(cmd, e);
        cmd.Parameters.AddWithValue("$act", e.Activo ? 1 : 0);
        cmd.Parameters.AddWithValue("$id",  e.Id);
        cmd.ExecuteNonQuery();
    }

    private static void BindComunes(SqliteCommand cmd, Empleado e)
    {
        // Text fields are trimmed before storage; the photo path is not.
        cmd.Parameters.AddWithValue("$n",   e.Nombre.Trim());
        cmd.Parameters.AddWithValue("$ap",  e.ApellidoPaterno.Trim());
        cmd.Parameters.AddWithValue("$am",  e.ApellidoMaterno.Trim());
        cmd.Parameters.AddWithValue("$pu",  e.Puesto.Trim());
        cmd.Parameters.AddWithValue("$tel", e.Telefono.Trim());
        cmd.Parameters.AddWithValue("$foto", e.FotoPath);
        cmd.Parameters.AddWithValue("$uid", (object?)e.UsuarioId ?? DBNull.Value);
        // Money values are stored as SQLite REAL through double and converted back to decimal in
        // Map.
        cmd.Parameters.AddWithValue("$sh",  (double)e.SueldoHora);
        cmd.Parameters.AddWithValue("$cp",  (double)e.ComisionPct);
    }

    /// <summary>
    /// Returns null when no row has that id.
    /// </summary>
    public Empleado? GetById(long id)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM empleados WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? Map(r) : null;
    }

    /// <summary>Lista los empleados; por defecto solo los activos (para el kiosco).</summary>
    public List<Empleado> Listar(bool soloActivos = true)
    {
        var lista = new List<Empleado>();
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // The active-only list is sorted by first name, then paternal surname. The full list puts
        // active employees first, then applies the same order.
        cmd.CommandText = soloActivos
            ? "SELECT * FROM empleados WHERE activo = 1 ORDER BY nombre, ap_paterno;"
            : "SELECT * FROM empleados ORDER BY activo DESC, nombre, ap_paterno;";
        using var r = cmd.ExecuteReader();
        while (r.Read()) lista.Add(Map(r));
        return lista;
    }

    /// <summary>Da de baja (activo = 0) o reactiva a un empleado.</summary>
    public void SetActivo(long id, bool activo)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE empleados SET activo=$a WHERE id=$id;";
        cmd.Parameters.AddWithValue("$a",  activo ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public void SetFoto(long id, string fotoPath)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE empleados SET foto_path=$f WHERE id=$id;";
        cmd.Parameters.AddWithValue("$f",  fotoPath);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Cambia el PIN (se guarda su hash). "" lo desactiva (entra sin PIN).</summary>
    public void SetPin(long id, string pin)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE empleados SET pin_hash=$h WHERE id=$id;";
        // A null or empty pin stores "", which turns the PIN off; any other value is hashed first.
        cmd.Parameters.AddWithValue("$h",  string.IsNullOrEmpty(pin) ? "" : PasswordHasher.Hash(pin));
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Verifica el PIN. Un empleado sin PIN entra con cualquiera.</summary>
    public bool VerificarPin(long id, string pin)
    {
        // An unknown id gives false. An empty stored hash gives true for any pin, for example ""
        // or "1234".
        var e = GetById(id);
        if (e == null) return false;
        if (string.IsNullOrEmpty(e.PinHash)) return true;
        return PasswordHasher.Verify(pin, e.PinHash);
    }

    /// <summary>¿El empleado tiene checadas registradas?</summary>
    public bool TieneChecadas(long id)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // Any row in checadas for this employee counts.
        cmd.CommandText = "SELECT COUNT(*) FROM checadas WHERE empleado_id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        return (long)(cmd.ExecuteScalar() ?? 0L) > 0;
    }

    /// <summary>Borra el empleado. Si ya tiene checadas no se borra (devuelve false):
    /// recomendado dar de baja con SetActivo para conservar el historial.</summary>
    public bool Delete(long id)
    {
        // Returns true even when no row had that id, since the affected row count is not read.
        if (TieneChecadas(id)) return false;
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM empleados WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
        return true;
    }

    /// <summary>
    /// Reads every column by name. Nullable usuario_id and created_by become null, and created_at
    /// is parsed with RoundtripKind to match the "o" format that Add writes.
    /// </summary>
    private static Empleado Map(SqliteDataReader r) => new()
    {
        Id              = r.GetInt64(r.GetOrdinal("id")),
        Nombre          = r.GetString(r.GetOrdinal("nombre")),
        ApellidoPaterno = r.GetString(r.GetOrdinal("ap_paterno")),
        ApellidoMaterno = r.GetString(r.GetOrdinal("ap_materno")),
        Puesto          = r.GetString(r.GetOrdinal("puesto")),
        Telefono        = r.GetString(r.GetOrdinal("telefono")),
        FotoPath        = r.GetString(r.GetOrdinal("foto_path")),
        PinHash         = r.GetString(r.GetOrdinal("pin_hash")),
        UsuarioId       = r.IsDBNull(r.GetOrdinal("usuario_id")) ? null : r.GetInt64(r.GetOrdinal("usuario_id")),
        SueldoHora      = Convert.ToDecimal(r.GetDouble(r.GetOrdinal("sueldo_hora"))),
        ComisionPct     = Convert.ToDecimal(r.GetDouble(r.GetOrdinal("comision_pct"))),
        Activo          = r.GetInt32(r.GetOrdinal("activo")) == 1,
        CreatedBy       = r.IsDBNull(r.GetOrdinal("created_by")) ? null : r.GetInt64(r.GetOrdinal("created_by")),
        CreatedAt       = DateTime.Parse(r.GetString(r.GetOrdinal("created_at")), null, System.Globalization.DateTimeStyles.RoundtripKind),
    };
}
