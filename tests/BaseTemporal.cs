using Microsoft.Data.Sqlite;

namespace Dordevex.Tests;

/// <summary>Una base nueva en una carpeta temporal, abierta como la abre el programa.</summary>
public sealed class BaseTemporal : IDisposable
{
    public string Carpeta { get; } = Path.Combine(Path.GetTempPath(), "dordevex_test_" + Guid.NewGuid().ToString("N"));
    public Database Db { get; }
    public long AdminId { get; }

    public BaseTemporal()
    {
        Db = new Database(Carpeta);
        Db.Initialize();
        AdminId = new UsuarioRepository(Db).Login("ADMIN", "admin")!.Id;
    }

    /// <summary>Ejecuta SQL de preparación (fechas en el pasado que la API solo pone con el reloj).</summary>
    public void Sql(string sql, params (string Nombre, object Valor)[] parametros)
    {
        using var c = Db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (n, v) in parametros) cmd.Parameters.AddWithValue(n, v);
        cmd.ExecuteNonQuery();
    }

    public long NuevoSocio(string nombre = "Ana", string? tarjeta = null)
    {
        var creds = tarjeta is null ? null : new[] { new Credencial { Tipo = TipoCredencial.Rfid, Dato = tarjeta, Etiqueta = "Tarjeta" } };
        return new SocioRepository(Db).Add(new Socio { Nombre = nombre, ApellidoPaterno = "Pérez", CreatedBy = AdminId }, creds);
    }

    public Plan Plan(string nombre) => new PlanRepository(Db).Activos().First(p => p.Nombre == nombre);

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Carpeta, true); } catch { }
    }
}
