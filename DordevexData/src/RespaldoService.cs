using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Dordevex.Data;

/// <summary>
/// Contenido de un respaldo, leído SIN tocar nada de lo actual: así el dueño
/// ve fecha y tamaño <b>antes</b> de decidir si lo restaura (y la restauración,
/// que es destructiva, queda acotada a un archivo que él sí vio).
/// </summary>
public sealed class RespaldoManifiesto
{
    public int Esquema { get; set; }
    public DateTime Fecha { get; set; }
    public int Socios { get; set; }
    public int Fotos { get; set; }
    public string Producto { get; set; } = "";
}

/// <summary>
/// Un respaldo es un ZIP sin contraseña. Va la base de datos (a partir de una
/// copia instantánea), las fotos, el logo y un manifiesto.
/// </summary>
public sealed class RespaldoService
{
    private const string EntradaDb = "datos.db";
    private const string EntradaManifiesto = "dordevex-backup.json";

    private readonly Database _db;
    public RespaldoService(Database db) => _db = db;

    /// <summary>Construye un respaldo en <paramref name="destinoZip"/>.</summary>
    public RespaldoManifiesto Crear(string destinoZip)
    {
        // A unique temporary file per call, so two backups running at once don't share a snapshot.
        var snap = Path.Combine(Path.GetTempPath(), $"dordevex_snap_{Guid.NewGuid():N}.db");
        // The ZIP is filled from a snapshot, not the live file, so ongoing writes can't leave a
        // half-written copy.
        _db.SnapshotTo(snap);
        try
        {
            var m = new RespaldoManifiesto
            {
                Producto = "Entrea",
                Esquema = _db.SchemaVersion(),
                Fecha = DateTime.Now,
                Socios = new SocioRepository(_db).Contar(),
                Fotos = Directory.Exists(_db.FotosDir) ? Directory.GetFiles(_db.FotosDir).Length : 0,
            };
            // The target is deleted first because Create mode fails if the file already exists.
            if (File.Exists(destinoZip)) File.Delete(destinoZip);
            using var zip = ZipFile.Open(destinoZip, ZipArchiveMode.Create);
            zip.CreateEntryFromFile(snap, EntradaDb, CompressionLevel.Optimal);
            if (Directory.Exists(_db.FotosDir))
                foreach (var f in Directory.GetFiles(_db.FotosDir))
                    zip.CreateEntryFromFile(f, "fotos/" + Path.GetFileName(f), CompressionLevel.Optimal);
            foreach (var logo in Directory.GetFiles(_db.DataDir, "logo.*"))
                zip.CreateEntryFromFile(logo, Path.GetFileName(logo), CompressionLevel.Optimal);
            // The manifest is written last; LeerManifiesto rejects a ZIP without it, so a backup
            // that failed partway is refused on restore.
            var manifiesto = zip.CreateEntry(EntradaManifiesto).Open();
            using (var sw = new StreamWriter(manifiesto))
                sw.Write(JsonSerializer.Serialize(m, new JsonSerializerOptions { WriteIndented = true }));
            return m;
        }
        finally
        {
            // Cleanup errors are swallowed so they can't hide the backup's result or its real
            // exception.
            try { File.Delete(snap); } catch { }
        }
    }

    /// <summary>
    /// Lee el manifiesto de un respaldo; null si el archivo no es uno válido
    /// (no tiene el manifiesto o el producto es otro). No escribe nada.
    /// </summary>
    public static RespaldoManifiesto? LeerManifiesto(string zipPath)
    {
        try
        {
            using var zip = ZipFile.OpenRead(zipPath);
            var e = zip.GetEntry(EntradaManifiesto);
            if (e == null) return null;
            using var sr = new StreamReader(e.Open());
            var m = JsonSerializer.Deserialize<RespaldoManifiesto>(sr.ReadToEnd());
            // Any read or parse error also yields null, so callers treat it as "not a backup".
            return m != null && m.Producto == "Entrea" ? m : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Restaura un respaldo. <b>Destructivo</b>: antes de pisar nada toma un
    /// respaldo de LO ACTUAL, así que siempre queda una vuelta atrás.
    /// </summary>
    public RespaldoManifiesto Restaurar(string zipPath)
    {
        // The file is validated before anything is touched, so a bad ZIP throws without making a
        // safety backup.
        var m = LeerManifiesto(zipPath) ?? throw new InvalidDataException("Ese archivo no es un respaldo de Entrea válido.");
        // 1. Resguardo de lo actual ANTES de escribir algo.
        _db.Backup();
        // 2. Cerrar conexiones abiertas: si el archivo se reemplaza con una
        //    conexión abierta, las partes quedan revueltas.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // Only files present in the backup are overwritten; photos that exist only now are kept.
        Extraer(zipPath, _db.DataDir);
        return m;
    }

    /// <summary>Extrae el respaldo en <paramref name="dataDir"/>, sobre-escribiendo lo equivalente.</summary>
    public static void Extraer(string zipPath, string dataDir)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        // A ZIP with no database entry is rejected before the old WAL/SHM files are deleted.
        var db = zip.GetEntry(EntradaDb) ?? throw new InvalidDataException("El respaldo no contiene la base de datos.");
        Directory.CreateDirectory(dataDir);
        var dest = Path.Combine(dataDir, EntradaDb);
        // Botar cualquier WAL/SHM huérfano: si quedan, SQLite aplicaría
        // páginas viejas sobre la base nueva al abrirla.
        foreach (var sufijo in new[] { "-wal", "-shm" })
        {
            try { File.Delete(dest + sufijo); } catch { }
        }
        db.ExtractToFile(dest, overwrite: true);
        var fotosDir = Path.Combine(dataDir, "fotos");
        Directory.CreateDirectory(fotosDir);
        // Entries with an empty Name are folder entries and are skipped.
        foreach (var f in zip.Entries.Where(e => e.FullName.StartsWith("fotos/") && e.Name.Length > 0))
            f.ExtractToFile(Path.Combine(fotosDir, f.Name), overwrite: true);
        // Only root-level logo files are restored, matching how Crear stores them.
        foreach (var lg in zip.Entries.Where(e => e.Name.StartsWith("logo.") && !e.FullName.Contains('/')))
            lg.ExtractToFile(Path.Combine(dataDir, lg.Name), overwrite: true);
    }
}
