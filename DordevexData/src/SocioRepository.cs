/*
 * Stores club members and their access credentials in SQLite. It inserts a member together with
 * credentials or a first membership, and looks members up by credential, id, name or phone. It
 * also edits, counts and deletes members, and keeps one RFID card and one code per member. Each
 * method opens a fresh connection from _db, and writes that touch several rows run in one
 * transaction committed as the last step. GenerarYAsignarCodigo checks a candidate against
 * BuscarPorTarjetaOCodigo and TomadaPorEmpleado before handing it to AsignarCodigo. Map turns a
 * socios row into a Socio for every read that returns members.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dordevex.Data;

public sealed class SocioRepository
{
    /// <summary>
    /// Source of connections; the repository keeps no connection open between calls.
    /// </summary>
    private readonly Database _db;
    public SocioRepository(Database db) { _db = db; }

    // ─── Alta ────────────────────────────────────────────────────────────
    public long Add(Socio s, IEnumerable<Credencial>? credenciales = null)
    {
        using var c = _db.OpenConnection();
        // If any insert below throws, the transaction is disposed without Commit, so the member
        // row and any credentials written so far are rolled back together.
        using var tx = c.BeginTransaction();

        long socioId;
        using (var cmd = c.CreateCommand())
        {
            // The trailing SELECT last_insert_rowid() runs on the same connection right after the
            // insert, so ExecuteScalar returns the id just assigned to this member.
            cmd.CommandText = @"INSERT INTO socios
  (nombre, ap_paterno, ap_materno, telefono, telefono2, email, direccion, colonia,
   fecha_nac, foto_path, notas, activo, created_by, created_at)
VALUES ($n, $ap, $am, $tel, $tel2, $em, $dir, $col, $fn, $foto, $notas, $act, $by, $ca);
SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$n",    s.Nombre);
            cmd.Parameters.AddWithValue("$ap",   s.ApellidoPaterno);
            cmd.Parameters.AddWithValue("$am",   s.ApellidoMaterno);
            cmd.Parameters.AddWithValue("$tel",  s.Telefono);
            cmd.Parameters.AddWithValue("$tel2", s.Telefono2);
            cmd.Parameters.AddWithValue("$em",   s.Email);
            cmd.Parameters.AddWithValue("$dir",  s.Direccion);
            cmd.Parameters.AddWithValue("$col",  s.Colonia);
            cmd.Parameters.AddWithValue("$fn",   s.FechaNacimiento);
            cmd.Parameters.AddWithValue("$foto", s.FotoPath);
            cmd.Parameters.AddWithValue("$notas",s.Notas);
            cmd.Parameters.AddWithValue("$act",  s.Activo ? 1 : 0);
            cmd.Parameters.AddWithValue("$by",   s.CreatedBy);
            // The round-trip "o" format keeps the DateTimeKind, which Map restores by parsing with
            // RoundtripKind.
            cmd.Parameters.AddWithValue("$ca",   s.CreatedAt.ToString("o"));

            // The id is needed before the loop below, because every credential row refers to it
            // through socio_id.
            socioId = (long)(cmd.ExecuteScalar() ?? 0L);
        }

        // A null or empty credential list still commits the member alone.
        foreach (var cr in credenciales ?? Enumerable.Empty<Credencial>())
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = @"INSERT INTO credenciales (socio_id, tipo, dato, etiqueta, activo, created_at)
VALUES ($s, $t, $d, $e, $a, $c);";
            cmd.Parameters.AddWithValue("$s", socioId);
            cmd.Parameters.AddWithValue("$t", (int)cr.Tipo);
            cmd.Parameters.AddWithValue("$d", cr.Dato);
            cmd.Parameters.AddWithValue("$e", cr.Etiqueta);
            cmd.Parameters.AddWithValue("$a", cr.Activo ? 1 : 0);
            // Credential timestamps take the current local time, not the member's CreatedAt.
            cmd.Parameters.AddWithValue("$c", DateTime.Now.ToString("o"));
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
        return socioId;
    }

    /// <summary>
    /// Alta de un socio importado junto con su primera membresía, en una sola
    /// transacción.
    /// </summary>
    public long AltaImportada(Socio s, long? planId, DateTime inicio, DateTime fin,
                              EstadoMembresia estado, long createdBy)
    {
        using var c  = _db.OpenConnection();
        using var tx = c.BeginTransaction();

        long socioId;
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = @"INSERT INTO socios
  (nombre, ap_paterno, ap_materno, telefono, telefono2, email, direccion, colonia,
   fecha_nac, foto_path, notas, activo, created_by, created_at)
VALUES ($n, $ap, $am, $tel, $tel2, $em, $dir, $col, $fn, $foto, $notas, $act, $by, $ca);
SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$n",     s.Nombre);
            cmd.Parameters.AddWithValue("$ap",    s.ApellidoPaterno);
            cmd.Parameters.AddWithValue("$am",    s.ApellidoMaterno);
            cmd.Parameters.AddWithValue("$tel",   s.Telefono);
            cmd.Parameters.AddWithValue("$tel2",  s.Telefono2);
            cmd.Parameters.AddWithValue("$em",    s.Email);
            cmd.Parameters.AddWithValue("$dir",   s.Direccion);
            cmd.Parameters.AddWithValue("$col",   s.Colonia);
            cmd.Parameters.AddWithValue("$fn",    s.FechaNacimiento);
            cmd.Parameters.AddWithValue("$foto",  s.FotoPath);
            cmd.Parameters.AddWithValue("$notas", s.Notas);
            cmd.Parameters.AddWithValue("$act",   s.Activo ? 1 : 0);
            // The createdBy argument is written here in place of s.CreatedBy, so the caller's user
            // id is recorded.
            cmd.Parameters.AddWithValue("$by",    createdBy);
            cmd.Parameters.AddWithValue("$ca",    s.CreatedAt.ToString("o"));
            socioId = (long)(cmd.ExecuteScalar() ?? 0L);
        }

        // With no plan, only the member row is inserted and committed.
        if (planId.HasValue)
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = @"INSERT INTO membresias
  (socio_id, plan_id, fecha_inicio, fecha_fin, estado, congelada_desde, dias_congelados,
   created_by, created_at, updated_at)
VALUES ($s, $p, $fi, $ff, $e, '', 0, $by, $ca, $ua);";
            cmd.Parameters.AddWithValue("$s",  socioId);
            cmd.Parameters.AddWithValue("$p",  planId.Value);
            cmd.Parameters.AddWithValue("$fi", inicio.ToString("o"));
            cmd.Parameters.AddWithValue("$ff", fin.ToString("o"));
            cmd.Parameters.AddWithValue("$e",  (int)estado);
            cmd.Parameters.AddWithValue("$by", createdBy);
            // created_at and updated_at come from two separate DateTime.Now calls, so they can
            // differ by a tiny amount.
            cmd.Parameters.AddWithValue("$ca", DateTime.Now.ToString("o"));
            cmd.Parameters.AddWithValue("$ua", DateTime.Now.ToString("o"));
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
        return socioId;
    }

    // ─── Búsqueda por credenciales (acceso / biometría) ──────────────────
    public Socio? BuscarPorCredencial(TipoCredencial tipo, string dato)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // Only the credential's activo flag is checked, not the member's, so an inactive member
        // with an active credential is still returned. With LIMIT 1 and no ORDER BY, the query
        // does not fix which member comes back if two active credentials share the same dato.
        cmd.CommandText = @"SELECT s.* FROM credenciales c
JOIN socios s ON s.id = c.socio_id
WHERE c.tipo = $t AND c.dato = $d AND c.activo = 1
LIMIT 1;";
        cmd.Parameters.AddWithValue("$t", (int)tipo);
        cmd.Parameters.AddWithValue("$d", dato);
        using var r = cmd.ExecuteReader();
        return r.Read() ? Map(r) : null;
    }

    /// <summary>
    /// Busca un socio por el dato de una tarjeta (RFID) o de un código
    /// alfanumérico activos, comparando el dato de forma exacta.
    /// </summary>
    public Socio? BuscarPorTarjetaOCodigo(string dato)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // Matches either an RFID or a code credential with the same dato. GenerarYAsignarCodigo
        // relies on this to reject a candidate already used by any member, whichever of the two
        // types holds it.
        cmd.CommandText = @"SELECT s.* FROM credenciales c
JOIN socios s ON s.id = c.socio_id
WHERE c.tipo IN ($rfid, $cod) AND c.dato = $d AND c.activo = 1
LIMIT 1;";
        cmd.Parameters.AddWithValue("$rfid", (int)TipoCredencial.Rfid);
        cmd.Parameters.AddWithValue("$cod",  (int)TipoCredencial.Codigo);
        cmd.Parameters.AddWithValue("$d",    dato);
        using var r = cmd.ExecuteReader();
        return r.Read() ? Map(r) : null;
    }

    public Socio? GetById(long id)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM socios WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        // Returns null when no member has this id.
        return r.Read() ? Map(r) : null;
    }

    public int Contar()
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM socios;";
        // SQLite returns COUNT(*) as a 64-bit integer, so the value is unboxed as long before it
        // is narrowed to int.
        return (int)(long)(cmd.ExecuteScalar() ?? 0L);
    }

    public List<Socio> Listar(int limit = 200)
    {
        var list = new List<Socio>();
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // Ordered by first name only. SQLite treats a negative LIMIT as no limit, so passing -1
        // returns every member.
        cmd.CommandText = "SELECT * FROM socios ORDER BY nombre LIMIT $l;";
        cmd.Parameters.AddWithValue("$l", limit);
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    public List<Socio> Buscar(string texto)
    {
        var list = new List<Socio>();
        // A null or blank search text returns an empty list without touching the database.
        texto = (texto ?? "").Trim();
        if (texto.Length == 0) return list;
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // First name and both surnames are joined with spaces, so a full name such as "Ana López"
        // can match across columns. TRIM removes the outer spaces left when the surnames are
        // empty.
        cmd.CommandText = @"SELECT * FROM socios
WHERE TRIM(nombre || ' ' || ap_paterno || ' ' || ap_materno) LIKE $like
   OR telefono LIKE $like
ORDER BY nombre LIMIT 100;";
        // The text is wrapped in %, so "ana" becomes "%ana%" and matches "Mariana" or any phone
        // containing it.
        cmd.Parameters.AddWithValue("$like", "%" + texto + "%");
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    public void SetFoto(long id, string fotoPath)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE socios SET foto_path = $f WHERE id = $id;";
        cmd.Parameters.AddWithValue("$f", fotoPath);
        cmd.Parameters.AddWithValue("$id", id);
        // If the id does not exist, no row changes and no error is raised.
        cmd.ExecuteNonQuery();
    }

    // ─── Edición y baja ──────────────────────────────────────────────────
    public void Update(Socio s)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // Update leaves foto_path, created_by and created_at unchanged; the photo changes only
        // through SetFoto.
        cmd.CommandText = @"UPDATE socios SET
  nombre=$n, ap_paterno=$ap, ap_materno=$am, telefono=$tel, telefono2=$tel2,
  email=$em, direccion=$dir, colonia=$col, fecha_nac=$fn, notas=$notas, activo=$act
WHERE id=$id;";
        cmd.Parameters.AddWithValue("$n",  s.Nombre);
        cmd.Parameters.AddWithValue("$ap", s.ApellidoPaterno);
        cmd.Parameters.AddWithValue("$am", s.ApellidoMaterno);
        cmd.Parameters.AddWithValue("$tel", s.Telefono);
        cmd.Parameters.AddWithValue("$tel2", s.Telefono2);
        cmd.Parameters.AddWithValue("$em", s.Email);
        cmd.Parameters.AddWithValue("$dir", s.Direccion);
        cmd.Parameters.AddWithValue("$col", s.Colonia);
        cmd.Parameters.AddWithValue("$fn", s.FechaNacimiento);
        cmd.Parameters.AddWithValue("$notas", s.Notas);
        cmd.Parameters.AddWithValue("$act", s.Activo ? 1 : 0);
        // The row is chosen by s.Id; if the id does not exist, nothing is updated and no error is
        // raised.
        cmd.Parameters.AddWithValue("$id", s.Id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Indica si el socio tiene pagos o accesos registrados.</summary>
    public bool TieneMovimientos(long socioId)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // Adds the two counts in one query; for example, 0 payments plus 3 accesses gives 3, which
        // is greater than 0, so the result is true.
        cmd.CommandText = @"SELECT (SELECT COUNT(*) FROM pagos   WHERE socio_id = $id) +
       (SELECT COUNT(*) FROM accesos WHERE socio_id = $id);";
        cmd.Parameters.AddWithValue("$id", socioId);
        return (long)(cmd.ExecuteScalar() ?? 0L) > 0;
    }

    /// <summary>
    /// Borra un socio y sus credenciales/membresías. Devuelve false si tiene
    /// historial de cobros o accesos: en ese caso lo correcto es desactivarlo.
    /// </summary>
    public bool Delete(long socioId)
    {
        // This check runs on its own connection before the delete transaction opens.
        if (TieneMovimientos(socioId)) return false;
        using var c = _db.OpenConnection();
        using var tx = c.BeginTransaction();
        // Credentials and memberships are deleted before the member row, so no child row is left
        // pointing at a member that no longer exists.
        foreach (var (tabla, cond) in new[] {
            ("credenciales", "socio_id = $id"),
            ("membresias",   "socio_id = $id"),
            ("socios",       "id = $id") })
        {
            using var cmd = c.CreateCommand();
            // Table and condition come only from the fixed array above; the id is still passed as
            // a parameter.
            cmd.CommandText = $"DELETE FROM {tabla} WHERE {cond};";
            cmd.Parameters.AddWithValue("$id", socioId);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
        return true;
    }

    // ─── Tarjeta y código de acceso ──────────────────────────────────────
    // Solo se gestiona una tarjeta y un código por socio: al asignar uno
    // nuevo se retira el anterior.
    public void AsignarTarjeta(long socioId, string uid)
    {
        using var c = _db.OpenConnection();
        // The delete and the insert share one transaction, so a failed insert rolls back the
        // delete and the previous card stays in place.
        using var tx = c.BeginTransaction();
        using (var del = c.CreateCommand())
        {
            // Removes every RFID row of the member, active or not, before the new card is
            // inserted.
            del.CommandText = "DELETE FROM credenciales WHERE socio_id = $s AND tipo = $t;";
            del.Parameters.AddWithValue("$s", socioId);
            del.Parameters.AddWithValue("$t", (int)TipoCredencial.Rfid);
            del.ExecuteNonQuery();
        }
        using (var ins = c.CreateCommand())
        {
            ins.CommandText = @"INSERT INTO credenciales (socio_id, tipo, dato, etiqueta, activo, created_at)
VALUES ($s, $t, $d, 'Tarjeta', 1, $c);";
            ins.Parameters.AddWithValue("$s", socioId);
            ins.Parameters.AddWithValue("$t", (int)TipoCredencial.Rfid);
            ins.Parameters.AddWithValue("$d", uid);
            ins.Parameters.AddWithValue("$c", DateTime.Now.ToString("o"));
            ins.ExecuteNonQuery();
        }
        tx.Commit();
    }

    public string? TarjetaDe(long socioId)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // ORDER BY id DESC picks the newest active card when several exist, which can happen when
        // Add was given more than one. The method returns null when the member has no active card.
        cmd.CommandText = @"SELECT dato FROM credenciales WHERE socio_id = $s AND tipo = $t AND activo = 1 ORDER BY id DESC LIMIT 1;";
        cmd.Parameters.AddWithValue("$s", socioId);
        cmd.Parameters.AddWithValue("$t", (int)TipoCredencial.Rfid);
        return cmd.ExecuteScalar() as string;
    }

    public string? CodigoDe(long socioId)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = @"SELECT dato FROM credenciales WHERE socio_id = $s AND tipo = $t AND activo = 1 ORDER BY id DESC LIMIT 1;";
        cmd.Parameters.AddWithValue("$s", socioId);
        cmd.Parameters.AddWithValue("$t", (int)TipoCredencial.Codigo);
        return cmd.ExecuteScalar() as string;
    }

    public void AsignarCodigo(long socioId, string codigo)
    {
        using var c = _db.OpenConnection();
        // Same delete-then-insert pattern as AsignarTarjeta, applied to the code credential.
        using var tx = c.BeginTransaction();
        using (var del = c.CreateCommand())
        {
            del.CommandText = "DELETE FROM credenciales WHERE socio_id = $s AND tipo = $t;";
            del.Parameters.AddWithValue("$s", socioId);
            del.Parameters.AddWithValue("$t", (int)TipoCredencial.Codigo);
            del.ExecuteNonQuery();
        }
        using (var ins = c.CreateCommand())
        {
            ins.CommandText = @"INSERT INTO credenciales (socio_id, tipo, dato, etiqueta, activo, created_at)
VALUES ($s, $t, $d, 'Código', 1, $c);";
            ins.Parameters.AddWithValue("$s", socioId);
            ins.Parameters.AddWithValue("$t", (int)TipoCredencial.Codigo);
            ins.Parameters.AddWithValue("$d", codigo);
            ins.Parameters.AddWithValue("$c", DateTime.Now.ToString("o"));
            ins.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>Genera un código único (no usado por otro socio) y lo asigna.</summary>
    public string GenerarYAsignarCodigo(long socioId)
    {
        // Tries at most 20 random candidates before giving up.
        for (int i = 0; i < 20; i++)
        {
            // Five random bytes become ten uppercase hex characters, for example a string such as
            // 3FA09C11B2.
            string candidato = Convert.ToHexString(
                System.Security.Cryptography.RandomNumberGenerator.GetBytes(5));
            // A candidate is accepted only if no active member card or code and no active employee
            // credential has the same dato. The check and AsignarCodigo run on separate
            // connections.
            if (BuscarPorTarjetaOCodigo(candidato) == null && !TomadaPorEmpleado(candidato))
            {
                AsignarCodigo(socioId, candidato);
                return candidato;
            }
        }
        // Reached only after all 20 candidates were already taken.
        throw new InvalidOperationException("No se pudo generar un código único para el socio.");
    }

    /// <summary>Un código basta para identificar en el acceso: debe ser único del sistema entero.</summary>
    private bool TomadaPorEmpleado(string dato)
    {
        using var c = _db.OpenConnection();
        using var cmd = c.CreateCommand();
        // Any active employee credential with the same dato counts as taken, whatever its type.
        cmd.CommandText = "SELECT COUNT(*) FROM empleado_credenciales WHERE dato = $d AND activo = 1;";
        cmd.Parameters.AddWithValue("$d", dato);
        return (long)(cmd.ExecuteScalar() ?? 0L) > 0;
    }

    /// <summary>
    /// Columns are read by name, so the SELECT s.* joins above map correctly. GetString throws on
    /// NULL, so every text column read here must hold a value. activo maps to true only when it
    /// equals 1, and created_at is parsed with RoundtripKind to match the "o" format used on
    /// insert.
    /// </summary>
    private static Socio Map(SqliteDataReader r) => new()
    {
        Id              = r.GetInt64(r.GetOrdinal("id")),
        Nombre          = r.GetString(r.GetOrdinal("nombre")),
        ApellidoPaterno = r.GetString(r.GetOrdinal("ap_paterno")),
        ApellidoMaterno = r.GetString(r.GetOrdinal("ap_materno")),
        Telefono        = r.GetString(r.GetOrdinal("telefono")),
        Telefono2       = r.GetString(r.GetOrdinal("telefono2")),
        Email           = r.GetString(r.GetOrdinal("email")),
        Direccion       = r.GetString(r.GetOrdinal("direccion")),
        Colonia         = r.GetString(r.GetOrdinal("colonia")),
        FechaNacimiento = r.GetString(r.GetOrdinal("fecha_nac")),
        FotoPath        = r.GetString(r.GetOrdinal("foto_path")),
        Notas           = r.GetString(r.GetOrdinal("notas")),
        Activo          = r.GetInt32(r.GetOrdinal("activo")) == 1,
        CreatedBy       = r.GetInt64(r.GetOrdinal("created_by")),
        CreatedAt       = DateTime.Parse(r.GetString(r.GetOrdinal("created_at")), null, System.Globalization.DateTimeStyles.RoundtripKind)
    };
}
