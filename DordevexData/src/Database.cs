/*
 * Owns a SQLite file and its sibling folders under one data directory and keeps no open connection
 * between calls, because each method opens and disposes its own. Initialize has to run first on
 * each start: it turns on WAL, brings the schema to version 7 one numbered step at a time, backs
 * up a file that already existed and seeds an admin user and, on a new file, three starter plans.
 * Backups go through SQLite's online backup into timestamped files, and only the 30 newest are
 * kept. Other code gets connections from OpenConnection, with foreign keys enforced.
 */
using Microsoft.Data.Sqlite;

namespace Dordevex.Data;

public sealed class Database
{
    public string DataDir { get; }
    public string DbPath { get; }
    public string BackupDir { get; }
    public string FotosDir { get; }

    /// <summary>
    /// Rebuilt on every access. ForeignKeys makes SQLite enforce the REFERENCES clauses below,
    /// including ON DELETE CASCADE and the blocking of parent deletes. ReadWriteCreate creates the
    /// file on first open.
    /// </summary>
    private string ConnectionString => new SqliteConnectionStringBuilder
    {
        DataSource = DbPath,
        Mode = SqliteOpenMode.ReadWriteCreate,
        ForeignKeys = true,
    }.ToString();

    /// <summary>
    /// A null directory falls back to a subfolder of the machine-wide application data folder.
    /// CreateDirectory does nothing when the folder already exists, so the same directory can be
    /// passed on every start.
    /// </summary>
    public Database(string? dataDir = null)
    {
        dataDir ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Valsarix", "Entrea");
        Directory.CreateDirectory(dataDir);
        DataDir = dataDir;
        DbPath = Path.Combine(dataDir, "datos.db");
        BackupDir = Path.Combine(dataDir, "respaldos");
        FotosDir = Path.Combine(dataDir, "fotos");
        Directory.CreateDirectory(BackupDir);
        Directory.CreateDirectory(FotosDir);
    }

    /// <summary>
    /// The connection comes back already open and the caller must dispose it.
    /// </summary>
    public SqliteConnection OpenConnection()
    {
        var cn = new SqliteConnection(ConnectionString);
        cn.Open();
        return cn;
    }

    /// <summary>Crea o actualiza el esquema, respalda una base existente y siembra los datos iniciales.</summary>
    public void Initialize()
    {
        // This has to be read before OpenConnection, because opening in ReadWriteCreate mode
        // creates the file and afterwards this check would always be true.
        bool existia = File.Exists(DbPath);
        using var cn = OpenConnection();
        Exec(cn, "PRAGMA journal_mode=WAL;");
        // Created outside the numbered steps so GetSchemaVersion can query it on a brand-new file,
        // where it is empty and yields 0.
        Exec(cn, "CREATE TABLE IF NOT EXISTS schema_version (version INTEGER NOT NULL);");
        // Steps run in ascending order and each one records its version in the same transaction,
        // so a failure rolls the unfinished step back whole and the next start resumes there.
        // A new step must be appended here with the next number; reordering would apply ALTER
        // TABLE to tables that do not exist yet.
        int version = GetSchemaVersion(cn);
        // The version is read once, and each block compares against that value. For example, a
        // stored 4 skips steps 1 to 4 and runs 5, 6 and 7 in turn, each in its own transaction.
        if (version < 1) { using var tx = cn.BeginTransaction(); ApplyV1(cn); SetSchemaVersion(cn, 1); tx.Commit(); }
        if (version < 2) { using var tx = cn.BeginTransaction(); ApplyV2(cn); SetSchemaVersion(cn, 2); tx.Commit(); }
        if (version < 3) { using var tx = cn.BeginTransaction(); ApplyV3(cn); SetSchemaVersion(cn, 3); tx.Commit(); }
        if (version < 4) { using var tx = cn.BeginTransaction(); ApplyV4(cn); SetSchemaVersion(cn, 4); tx.Commit(); }
        if (version < 5) { using var tx = cn.BeginTransaction(); ApplyV5(cn); SetSchemaVersion(cn, 5); tx.Commit(); }
        if (version < 6) { using var tx = cn.BeginTransaction(); ApplyV6(cn); SetSchemaVersion(cn, 6); tx.Commit(); }
        if (version < 7) { using var tx = cn.BeginTransaction(); ApplyV7(cn); SetSchemaVersion(cn, 7); tx.Commit(); }
        // The copy is taken after the migrations, so it already holds the upgraded schema. A file
        // created by this run is not backed up.
        if (existia) Backup();
        // Runs on every start but inserts only when the usuarios table is empty.
        SeedAdmin(cn);
        // Plans are seeded only on a new file, so plans renamed or removed later are not recreated
        // on the next start.
        if (!existia) SeedPlanesBase(cn);
    }

    /// <summary>
    /// Creates the base tables with plain CREATE TABLE, with no IF NOT EXISTS, so running it twice
    /// would fail; only the schema_version check prevents that. All statements run in one command
    /// inside the step transaction, so a failure leaves none of them behind.
    /// </summary>
    private void ApplyV1(SqliteConnection cn)
    {
        Exec(cn, """
            -- Personal del negocio ------------------------------------------------
            CREATE TABLE usuarios (
                id            INTEGER PRIMARY KEY AUTOINCREMENT,
                nombre        TEXT NOT NULL UNIQUE,
                password_hash TEXT NOT NULL,
                rol           INTEGER NOT NULL DEFAULT 0,
                activo        INTEGER NOT NULL DEFAULT 1,
                created_at    TEXT NOT NULL
            );

            -- Configuración editable (tema, logo, datos del negocio, etc.) --------
            CREATE TABLE settings (
                clave TEXT PRIMARY KEY,
                valor TEXT NOT NULL
            );

            -- Socios / miembros ---------------------------------------------------
            CREATE TABLE socios (
                id          INTEGER PRIMARY KEY AUTOINCREMENT,
                nombre      TEXT NOT NULL,
                ap_paterno  TEXT NOT NULL DEFAULT '',
                ap_materno  TEXT NOT NULL DEFAULT '',
                telefono    TEXT NOT NULL DEFAULT '',
                telefono2   TEXT NOT NULL DEFAULT '',
                email       TEXT NOT NULL DEFAULT '',
                direccion   TEXT NOT NULL DEFAULT '',
                colonia     TEXT NOT NULL DEFAULT '',
                fecha_nac   TEXT NOT NULL DEFAULT '',
                foto_path   TEXT NOT NULL DEFAULT '',
                notas       TEXT NOT NULL DEFAULT '',
                activo      INTEGER NOT NULL DEFAULT 1,
                created_by  INTEGER NOT NULL REFERENCES usuarios(id),
                created_at  TEXT NOT NULL
            );
            CREATE INDEX ix_socios_nombre ON socios(nombre);

            -- Credenciales de acceso (huella / RFID / facial) ---------------------
            CREATE TABLE credenciales (
                id         INTEGER PRIMARY KEY AUTOINCREMENT,
                socio_id   INTEGER NOT NULL REFERENCES socios(id) ON DELETE CASCADE,
                tipo       INTEGER NOT NULL,               -- 0 Huella, 1 RFID, 2 Facial
                dato       TEXT NOT NULL,                  -- UID de tarjeta / referencia de plantilla
                etiqueta   TEXT NOT NULL DEFAULT '',
                activo     INTEGER NOT NULL DEFAULT 1,
                created_at TEXT NOT NULL
            );
            CREATE INDEX ix_cred_socio  ON credenciales(socio_id);
            CREATE INDEX ix_cred_lookup ON credenciales(tipo, dato);

            -- Planes de membresía (configurables: precios, promos, horarios) ------
            CREATE TABLE planes (
                id            INTEGER PRIMARY KEY AUTOINCREMENT,
                nombre        TEXT NOT NULL,
                descripcion   TEXT NOT NULL DEFAULT '',
                categoria     INTEGER NOT NULL DEFAULT 0,  -- 0 General,1 Estudiante,2 Tercera edad,3 Promo
                dias_vigencia INTEGER NOT NULL DEFAULT 30,
                precio        REAL NOT NULL DEFAULT 0,
                acceso        INTEGER NOT NULL DEFAULT 0,  -- 0 Libre, 1 Restringido por horario
                hora_inicio   TEXT NOT NULL DEFAULT '',
                hora_fin      TEXT NOT NULL DEFAULT '',
                activo        INTEGER NOT NULL DEFAULT 1,
                created_at    TEXT NOT NULL
            );

            -- Membresías: la vigencia que revisa el torniquete --------------------
            CREATE TABLE membresias (
                id               INTEGER PRIMARY KEY AUTOINCREMENT,
                socio_id         INTEGER NOT NULL REFERENCES socios(id),
                plan_id          INTEGER NOT NULL REFERENCES planes(id),
                fecha_inicio     TEXT NOT NULL,
                fecha_fin        TEXT NOT NULL,
                estado           INTEGER NOT NULL DEFAULT 0, -- 0 Activa,1 Vencida,2 Congelada,3 Cancelada
                congelada_desde  TEXT NOT NULL DEFAULT '',
                dias_congelados  INTEGER NOT NULL DEFAULT 0,
                created_by       INTEGER NOT NULL REFERENCES usuarios(id),
                created_at       TEXT NOT NULL,
                updated_at       TEXT NOT NULL
            );
            CREATE INDEX ix_memb_socio ON membresias(socio_id, estado);
            CREATE INDEX ix_memb_fin   ON membresias(fecha_fin);

            -- Pagos en caja (auditados con created_by) ----------------------------
            CREATE TABLE pagos (
                id           INTEGER PRIMARY KEY AUTOINCREMENT,
                socio_id     INTEGER NOT NULL REFERENCES socios(id),
                membresia_id INTEGER REFERENCES membresias(id),
                monto        REAL NOT NULL DEFAULT 0,
                metodo       INTEGER NOT NULL DEFAULT 0,     -- 0 Efectivo, 1 Tarjeta
                fecha        TEXT NOT NULL,
                concepto     TEXT NOT NULL DEFAULT '',
                created_by   INTEGER NOT NULL REFERENCES usuarios(id),
                created_at   TEXT NOT NULL
            );
            CREATE INDEX ix_pagos_fecha ON pagos(fecha);
            CREATE INDEX ix_pagos_socio ON pagos(socio_id);

            -- Bitácora de accesos (permitidos y denegados) ------------------------
            CREATE TABLE accesos (
                id              INTEGER PRIMARY KEY AUTOINCREMENT,
                socio_id        INTEGER REFERENCES socios(id),
                tipo_credencial INTEGER,                     -- 0 Huella,1 RFID,2 Facial; null desconocido
                resultado       INTEGER NOT NULL,            -- 0 Permitido,1 Vencida,2 Desconocido,3 FueraHorario,4 Inactivo
                fecha           TEXT NOT NULL,
                nota            TEXT NOT NULL DEFAULT ''
            );
            CREATE INDEX ix_accesos_socio ON accesos(socio_id, fecha);
            CREATE INDEX ix_accesos_fecha ON accesos(fecha);

            -- Egresos, para el corte de caja y el dashboard -----------------------
            CREATE TABLE gastos (
                id         INTEGER PRIMARY KEY AUTOINCREMENT,
                fecha      TEXT NOT NULL,
                concepto   TEXT NOT NULL DEFAULT '',
                monto      REAL NOT NULL DEFAULT 0,
                created_by INTEGER NOT NULL REFERENCES usuarios(id),
                created_at TEXT NOT NULL
            );
            CREATE INDEX ix_gastos_fecha ON gastos(fecha);
            """);
    }

    /// <summary>
    /// Rebuilds pagos so socio_id can be null, because SQLite's ALTER TABLE cannot change a column
    /// constraint. Rows are copied with their ids, so membership references still match. Dropping
    /// the old table also drops its indexes, which is why they are recreated under the same names.
    /// </summary>
    private void ApplyV2(SqliteConnection cn)
    {
        Exec(cn, """
            CREATE TABLE pagos_new (
                id           INTEGER PRIMARY KEY AUTOINCREMENT,
                socio_id     INTEGER REFERENCES socios(id),
                membresia_id INTEGER REFERENCES membresias(id),
                monto        REAL NOT NULL DEFAULT 0,
                metodo       INTEGER NOT NULL DEFAULT 0,
                fecha        TEXT NOT NULL,
                concepto     TEXT NOT NULL DEFAULT '',
                created_by   INTEGER NOT NULL REFERENCES usuarios(id),
                created_at   TEXT NOT NULL
            );
            INSERT INTO pagos_new (id, socio_id, membresia_id, monto, metodo, fecha, concepto, created_by, created_at)
                SELECT id, socio_id, membresia_id, monto, metodo, fecha, concepto, created_by, created_at FROM pagos;
            DROP TABLE pagos;
            ALTER TABLE pagos_new RENAME TO pagos;
            CREATE INDEX ix_pagos_fecha ON pagos(fecha);
            CREATE INDEX ix_pagos_socio ON pagos(socio_id);
            """);
    }

    /// <summary>
    /// The new column gets 0 for every row, and setting it to id gives existing plans distinct
    /// values in their insertion order.
    /// </summary>
    private void ApplyV3(SqliteConnection cn)
    {
        Exec(cn, """
            ALTER TABLE planes ADD COLUMN orden INTEGER NOT NULL DEFAULT 0;
            UPDATE planes SET orden = id;
            """);
    }

    /// <summary>
    /// venta_items has no ON DELETE action. Since foreign keys are enforced, a pago or producto
    /// that still has items cannot be deleted until those items are removed.
    /// </summary>
    private void ApplyV4(SqliteConnection cn)
    {
        Exec(cn, """
            CREATE TABLE productos (
                id         INTEGER PRIMARY KEY AUTOINCREMENT,
                nombre     TEXT NOT NULL,
                precio     REAL NOT NULL DEFAULT 0,
                stock      INTEGER NOT NULL DEFAULT 0,
                activo     INTEGER NOT NULL DEFAULT 1,
                orden      INTEGER NOT NULL DEFAULT 0,
                created_at TEXT NOT NULL
            );

            -- 'nombre' y 'precio_unit' son foto del momento de la venta (por si luego cambian).
            CREATE TABLE venta_items (
                id          INTEGER PRIMARY KEY AUTOINCREMENT,
                pago_id     INTEGER NOT NULL REFERENCES pagos(id),
                producto_id INTEGER NOT NULL REFERENCES productos(id),
                nombre      TEXT NOT NULL,
                cantidad    INTEGER NOT NULL,
                precio_unit REAL NOT NULL
            );
            CREATE INDEX ix_venta_items_pago ON venta_items(pago_id);
            """);
    }

    private void ApplyV5(SqliteConnection cn)
    {
        // SQLite only accepts ADD COLUMN ... NOT NULL with a non-null default, so every existing
        // plan receives 127 here.
        Exec(cn, "ALTER TABLE planes ADD COLUMN dias INTEGER NOT NULL DEFAULT 127;");
    }

    /// <summary>
    /// Employee credentials are removed along with their employee through the cascade. checadas has
    /// no cascade, so deleting an employee who has punches is rejected while foreign keys are on.
    /// usuario_id and created_by can be null, so employees can exist without any login.
    /// </summary>
    private void ApplyV6(SqliteConnection cn)
    {
        Exec(cn, """
            CREATE TABLE empleados (
                id           INTEGER PRIMARY KEY AUTOINCREMENT,
                nombre       TEXT NOT NULL,
                ap_paterno   TEXT NOT NULL DEFAULT '',
                ap_materno   TEXT NOT NULL DEFAULT '',
                puesto       TEXT NOT NULL DEFAULT '',       -- distintivo editable (EMPLEADO/COACH/…)
                telefono     TEXT NOT NULL DEFAULT '',
                foto_path    TEXT NOT NULL DEFAULT '',
                pin_hash     TEXT NOT NULL DEFAULT '',       -- PIN opcional del checador
                usuario_id   INTEGER REFERENCES usuarios(id),-- puente opcional a un login (comisiones)
                sueldo_hora  REAL NOT NULL DEFAULT 0,        -- precreado, sin uso hasta fase 2
                comision_pct REAL NOT NULL DEFAULT 0,        -- idem
                activo       INTEGER NOT NULL DEFAULT 1,
                created_by   INTEGER REFERENCES usuarios(id),
                created_at   TEXT NOT NULL
            );
            CREATE INDEX ix_empleados_nombre ON empleados(nombre);

            -- Credencial de CHECADO del personal (tarjeta RFID o código QR); huella/facial a futuro.
            CREATE TABLE empleado_credenciales (
                id          INTEGER PRIMARY KEY AUTOINCREMENT,
                empleado_id INTEGER NOT NULL REFERENCES empleados(id) ON DELETE CASCADE,
                tipo        INTEGER NOT NULL,                -- reusa TipoCredencial: 1 Rfid, 3 Codigo
                dato        TEXT NOT NULL,                   -- UID normalizado o código HEX-10
                etiqueta    TEXT NOT NULL DEFAULT '',
                activo      INTEGER NOT NULL DEFAULT 1,
                created_at  TEXT NOT NULL
            );
            CREATE INDEX ix_empcred_emp    ON empleado_credenciales(empleado_id);
            CREATE INDEX ix_empcred_lookup ON empleado_credenciales(tipo, dato);

            -- Checadas (asistencia). Tabla propia: NO se reusa 'accesos' (inflaría los KPIs de socios).
            CREATE TABLE checadas (
                id          INTEGER PRIMARY KEY AUTOINCREMENT,
                empleado_id INTEGER NOT NULL REFERENCES empleados(id),
                tipo        INTEGER NOT NULL,                -- 0 Entrada, 1 Salida
                fecha       TEXT NOT NULL,                   -- ISO 'o'
                origen      INTEGER NOT NULL DEFAULT 0,      -- 0 Escaneo, 1 Manual, 2 Pin
                incompleta  INTEGER NOT NULL DEFAULT 0,      -- 1 = entrada de día previo sin salida
                nota        TEXT NOT NULL DEFAULT '',
                created_by  INTEGER REFERENCES usuarios(id), -- quién corrigió (null si vino del lector)
                created_at  TEXT NOT NULL
            );
            CREATE INDEX ix_checadas_emp   ON checadas(empleado_id, fecha);
            CREATE INDEX ix_checadas_fecha ON checadas(fecha);
            """);
    }

    private void ApplyV7(SqliteConnection cn)
    {
        // Existing plans receive the defaults, 0 and 1, through the same NOT NULL default rule as
        // in step 5.
        Exec(cn, """
            ALTER TABLE planes ADD COLUMN tipo_vigencia  INTEGER NOT NULL DEFAULT 0;
            ALTER TABLE planes ADD COLUMN meses_vigencia INTEGER NOT NULL DEFAULT 1;
            """);
    }

    /// <summary>Copia la base a la carpeta de respaldos y conserva solo los 30 más recientes.</summary>
    public string Backup()
    {
        // The name uses local time to the second and matches the datos-*.db pattern used for
        // pruning and by UltimoRespaldo.
        var destino = Path.Combine(BackupDir, $"datos-{DateTime.Now:yyyyMMdd-HHmmss}.db");
        SnapshotTo(destino);
        // Files are sorted newest first by creation time and the first 30 are skipped, and the new
        // file is counted among them. For example, with 33 files the 3 oldest are deleted.
        var viejos = new DirectoryInfo(BackupDir).GetFiles("datos-*.db")
            .OrderByDescending(f => f.CreationTimeUtc)
            .Skip(30);
        foreach (var f in viejos)
        {
            // A file that cannot be deleted does not fail the backup. It stays and is tried again
            // on the next backup, because it remains outside the newest 30.
            try { f.Delete(); } catch { }
        }
        return destino;
    }

    /// <summary>
    /// Uses SQLite's online backup API instead of a file copy, so the image includes pages still
    /// held in the WAL file, which copying the .db alone would miss. Pooling is off for the
    /// destination, so disposing it really closes the file and the copy can be moved or deleted
    /// right away.
    /// </summary>
    public void SnapshotTo(string destPath)
    {
        using var origen = OpenConnection();
        var csb = new SqliteConnectionStringBuilder
        {
            DataSource = destPath,
            Pooling = false,
        };
        using var destino = new SqliteConnection(csb.ToString());
        destino.Open();
        origen.BackupDatabase(destino);
    }

    public int SchemaVersion()
    {
        using var cn = OpenConnection();
        using var cmd = cn.CreateCommand();
        // COALESCE turns an empty table into 0. SetSchemaVersion keeps a single row, so MAX gives
        // the same value as GetSchemaVersion. On a file that Initialize has not prepared, the
        // table does not exist and this query throws.
        cmd.CommandText = "SELECT COALESCE(MAX(version),0) FROM schema_version;";
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
    }

    public DateTime? UltimoRespaldo()
    {
        // Picks the newest backup by creation time but returns its local last-write time, or null
        // when the folder has no backups.
        return new DirectoryInfo(BackupDir).GetFiles("datos-*.db")
            .OrderByDescending(x => x.CreationTimeUtc)
            .FirstOrDefault()?.LastWriteTime;
    }

    private void SeedAdmin(SqliteConnection cn)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM usuarios;";
        // Seeds only when no user of any kind exists, so an existing admin or other user stops the
        // insert.
        if ((long)(cmd.ExecuteScalar() ?? 0L) > 0) return;

        using var ins = cn.CreateCommand();
        ins.CommandText = """
            INSERT INTO usuarios (nombre, password_hash, rol, activo, created_at)
            VALUES ($n, $h, 1, 1, $c);
            """;
        ins.Parameters.AddWithValue("$n", "ADMIN");
        // Only the output of PasswordHasher.Hash is stored, never the plain text.
        ins.Parameters.AddWithValue("$h", PasswordHasher.Hash("admin"));
        ins.Parameters.AddWithValue("$c", DateTime.Now.ToString("o"));
        ins.ExecuteNonQuery();
        // INSERT OR REPLACE leaves the flag at '1' even if the key already existed with another
        // value.
        Exec(cn, "INSERT OR REPLACE INTO settings (clave, valor) VALUES ('setup.admin_pendiente', '1');");
    }

    private void SeedPlanesBase(SqliteConnection cn)
    {
        // EnsurePlan checks by name, so calling these again would not duplicate plans. Each plan
        // gets the next orden value: 1, 2 and 3 on an empty table.
        EnsurePlan(cn, "Mensualidad general", "Acceso libre por 30 días", 30, 400);
        EnsurePlan(cn, "Semana", "Acceso por 7 días", 7, 150);
        EnsurePlan(cn, "Visita", "Pase por 1 día", 1, 60);
    }

    private static void EnsurePlan(SqliteConnection cn, string nombre, string desc, int dias, double precio)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM planes WHERE nombre = $n;";
        cmd.Parameters.AddWithValue("$n", nombre);
        // Plans are matched only by exact name, so a plan that already exists under the same name
        // keeps its own price and days.
        if ((long)(cmd.ExecuteScalar() ?? 0L) > 0) return;

        using var ins = cn.CreateCommand();
        ins.CommandText = """
            INSERT INTO planes (nombre, descripcion, categoria, dias_vigencia, precio, acceso, activo, orden, created_at)
            VALUES ($n, $d, 0, $dias, $p, 0, 1, (SELECT COALESCE(MAX(orden),0)+1 FROM planes), $c);
            """;
        ins.Parameters.AddWithValue("$n", nombre);
        ins.Parameters.AddWithValue("$d", desc);
        ins.Parameters.AddWithValue("$dias", dias);
        ins.Parameters.AddWithValue("$p", precio);
        ins.Parameters.AddWithValue("$c", DateTime.Now.ToString("o"));
        ins.ExecuteNonQuery();
    }

    private static int GetSchemaVersion(SqliteConnection cn)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT version FROM schema_version LIMIT 1;";
        // ExecuteScalar returns null when there is no row, which gives 0. SQLite integers come
        // back as long, hence the pattern match.
        return cmd.ExecuteScalar() is long v ? (int)v : 0;
    }

    /// <summary>
    /// Delete followed by insert keeps exactly one row. Initialize calls this inside each step's
    /// transaction, so the new version commits or rolls back together with that step.
    /// </summary>
    private static void SetSchemaVersion(SqliteConnection cn, int version)
    {
        Exec(cn, "DELETE FROM schema_version;");
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "INSERT INTO schema_version (version) VALUES ($v);";
        cmd.Parameters.AddWithValue("$v", version);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Takes raw SQL with no parameters and runs every statement in the text, so it is used only
    /// for fixed SQL.
    /// </summary>
    private static void Exec(SqliteConnection cn, string sql)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
