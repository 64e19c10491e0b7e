/*
 * Maps kiosk clock-in credentials to employees; each credential is a card UID or an alphanumeric
 * code kept in empleado_credenciales. A lookup needs both the credential and the employee to be
 * active. Assigning a credential replaces the employee's credential of that type inside one
 * transaction. Code generation retries random hex strings until EstaTomado, which also checks the
 * credenciales table, reports one free. Each method opens and disposes its own connection.
 */
using System.Data;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace Dordevex.Data;

/// <summary>Credenciales de checado de los EMPLEADOS (tabla `empleado_credenciales`),
/// y el mapeo credencial → empleado para fichar en el kiosco.</summary>
public sealed class EmpleadoCredencialRepository
{
    /// <summary>
    /// Each method opens its own connection from this and disposes it before returning.
    /// </summary>
    private readonly Database _db;
    public EmpleadoCredencialRepository(Database db) => _db = db;

    /// <summary>Busca un empleado ACTIVO cuya tarjeta (RFID) o código coincida.</summary>
    public Empleado? BuscarPorTarjetaOCodigo(string dato)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // One query serves both a scanned card UID and a typed code. If several active rows share
        // the value, LIMIT 1 returns just one employee.
        cmd.CommandText = @"SELECT e.* FROM empleado_credenciales c
JOIN empleados e ON e.id = c.empleado_id
WHERE c.tipo IN ($rfid, $cod) AND c.dato = $d AND c.activo = 1 AND e.activo = 1
LIMIT 1;";
        cmd.Parameters.AddWithValue("$rfid", (int)TipoCredencial.Rfid);
        cmd.Parameters.AddWithValue("$cod",  (int)TipoCredencial.Codigo);
        cmd.Parameters.AddWithValue("$d", dato);
        using var r = cmd.ExecuteReader();
        return r.Read() ? EmpleadoMap(r) : null;
    }

    /// <summary>¿Este dato ya está asignado en algún catálogo (empleado u otro usuario)?</summary>
    public bool EstaTomado(string dato, long excluirEmpleadoId = 0)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // Sums active matches in credenciales and in this table, ignoring type. Rows of
        // excluirEmpleadoId are skipped: a value held only by employee 7 gives 0 + 0 = 0 when 7 is
        // excluded, so the result is false.
        cmd.CommandText = @"SELECT
  (SELECT COUNT(*) FROM credenciales           WHERE dato = $d AND activo = 1) +
  (SELECT COUNT(*) FROM empleado_credenciales  WHERE dato = $d AND activo = 1 AND empleado_id <> $ex);";
        cmd.Parameters.AddWithValue("$d",  dato);
        cmd.Parameters.AddWithValue("$ex", excluirEmpleadoId);
        return (long)(cmd.ExecuteScalar() ?? 0L) > 0;
    }

    /// <summary>UID de tarjeta del empleado, o null.</summary>
    public string? TarjetaDe(long empleadoId) => Dato(empleadoId, TipoCredencial.Rfid);

    /// <summary>Código alfanumérico del empleado, o null.</summary>
    public string? CodigoDe(long empleadoId) => Dato(empleadoId, TipoCredencial.Codigo);

    private string? Dato(long empleadoId, TipoCredencial tipo)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // The newest active row of that type wins; with no matching row the result is null.
        cmd.CommandText = "SELECT dato FROM empleado_credenciales WHERE empleado_id=$e AND tipo=$t AND activo=1 ORDER BY id DESC LIMIT 1;";
        cmd.Parameters.AddWithValue("$e", empleadoId);
        cmd.Parameters.AddWithValue("$t", (int)tipo);
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>Desactiva todas las credenciales del empleado.</summary>
    public void DesactivarDe(long empleadoId)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // Rows stay in the table with activo = 0, so lookups skip them; a later Asignar of the
        // same type deletes them.
        cmd.CommandText = "UPDATE empleado_credenciales SET activo = 0 WHERE empleado_id = $e;";
        cmd.Parameters.AddWithValue("$e", empleadoId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Asigna la tarjeta al empleado, reemplazando la anterior.</summary>
    public void AsignarTarjeta(long empleadoId, string uid) => Asignar(empleadoId, TipoCredencial.Rfid, uid, "Tarjeta");

    /// <summary>Asigna un código alfanumérico al empleado, reemplazando el anterior.</summary>
    public void AsignarCodigo(long empleadoId, string codigo) => Asignar(empleadoId, TipoCredencial.Codigo, codigo, "Código");

    private void Asignar(long empleadoId, TipoCredencial tipo, string dato, string etiqueta)
    {
        using var c = _db.OpenConnection();
        // The delete and the insert commit together, leaving one row per employee and type. If
        // either throws, Commit is skipped and the uncommitted transaction is disposed.
        using var txn = c.BeginTransaction();
        using (var del = c.CreateCommand())
        {
            // Removes active and inactive rows of this type alike before inserting the
            // replacement.
            del.CommandText = "DELETE FROM empleado_credenciales WHERE empleado_id = $e AND tipo = $t;";
            del.Parameters.AddWithValue("$e", empleadoId);
            del.Parameters.AddWithValue("$t", (int)tipo);
            del.ExecuteNonQuery();
        }
        using (var ins = c.CreateCommand())
        {
            ins.CommandText = @"INSERT INTO empleado_credenciales (empleado_id, tipo, dato, etiqueta, activo, created_at)
VALUES ($e, $t, $d, $et, 1, $c);";
            ins.Parameters.AddWithValue("$e",  empleadoId);
            ins.Parameters.AddWithValue("$t",  (int)tipo);
            ins.Parameters.AddWithValue("$d",  dato);
            ins.Parameters.AddWithValue("$et", etiqueta);
            // Stores local time in the round-trip "o" format.
            ins.Parameters.AddWithValue("$c",  DateTime.Now.ToString("o"));
            ins.ExecuteNonQuery();
        }
        txn.Commit();
    }

    /// <summary>Genera un código alfanumérico único de 10 caracteres hex, lo asigna al
    /// empleado y lo devuelve (reintenta si por azar ya está tomado).</summary>
    public string GenerarYAsignarCodigo(long empleadoId)
    {
        // Each try turns 5 random bytes into 10 uppercase hex characters. The first candidate that
        // EstaTomado reports free, ignoring this employee's own rows, is assigned and returned; 20
        // taken candidates end in the exception below.
        for (int intento = 0; intento < 20; intento++)
        {
            var candidato = Convert.ToHexString(RandomNumberGenerator.GetBytes(5)); // 10 hex
            if (!EstaTomado(candidato, empleadoId))
            {
                AsignarCodigo(empleadoId, candidato);
                return candidato;
            }
        }
        throw new InvalidOperationException("No se pudo generar un código único para el empleado.");
    }

    /// <summary>
    /// Sets only id, names, job title, phone, photo path, PIN hash and active flag. The user link,
    /// pay rate, commission and creation fields are not set here, unlike EmpleadoRepository.Map.
    /// </summary>
    private static Empleado EmpleadoMap(SqliteDataReader r) => new()
    {
        Id              = r.GetInt64(r.GetOrdinal("id")),
        Nombre          = r.GetString(r.GetOrdinal("nombre")),
        ApellidoPaterno = r.GetString(r.GetOrdinal("ap_paterno")),
        ApellidoMaterno = r.GetString(r.GetOrdinal("ap_materno")),
        Puesto          = r.GetString(r.GetOrdinal("puesto")),
        Telefono        = r.GetString(r.GetOrdinal("telefono")),
        FotoPath        = r.GetString(r.GetOrdinal("foto_path")),
        PinHash         = r.GetString(r.GetOrdinal("pin_hash")),
        Activo          = r.GetInt32(r.GetOrdinal("activo")) == 1,
    };
}
