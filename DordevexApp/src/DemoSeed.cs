/*
 * Seeds demo data for the alerts and reports screens. Asegurar reuses the first active plan or
 * creates one, then finds or creates two members: one whose membership ends in 18 days and one
 * that ended 4 days ago. Their ids are kept in the settings table so later calls reuse them.
 * SeedReportesDemo runs once, guarded by the demo.reportes setting, which is written only after
 * all its inserts. It calls Asegurar and adds payments, expenses, accesses, a third member, store
 * products and sales.
 */
using Dordevex.Data;

namespace Dordevex.App;

/// <summary>Datos de ejemplo para mostrar Alertas (renovaciones) y Reportes con historial. Se siembran
/// una sola vez (marca en <c>settings</c>) y los socios se vuelven a encontrar por su id guardado.</summary>
internal static class DemoSeed
{
    /// <summary>Asegura dos socios de ejemplo (uno activo y uno que ya venció) y un plan demo.
    /// Devuelve (IdOk, IdVencido).</summary>
    public static (long IdOk, long IdVencido) Asegurar(Database db)
    {
        var planRepo = new PlanRepository(db);
        // If no active plan is listed, a 30-day plan priced at 400 is added and its id is used.
        var plan = planRepo.Activos().FirstOrDefault();
        var planId = plan?.Id ?? planRepo.Add(new Plan { Nombre = "Mensualidad general", DiasVigencia = 30, Precio = 400m });
        // The membership is given 30 days ending on fin, so this member runs from today-12 to
        // today+18. The second member runs from today-34 to today-4, which is already expired.
        long idOk = ObtenerOCrear(db, "demo.ok", "ANA SOFÍA", "MÁRQUEZ", planId, DateTime.Today.AddDays(18));
        long idVenc = ObtenerOCrear(db, "demo.venc", "JORGE", "RAMÍREZ", planId, DateTime.Today.AddDays(-4));
        return (idOk, idVenc);
    }

    private static long ObtenerOCrear(Database db, string clave, string nombre, string apPaterno, long planId, DateTime fin)
    {
        var repo = new SocioRepository(db);
        var existente = GetSetting(db, clave);
        // A new member is created when the key is missing, its value does not parse as a number,
        // or the stored id no longer matches a member. The key is then overwritten with the new
        // id.
        if (existente is not null && long.TryParse(existente, out long id))
        {
            if (repo.GetById(id) is not null) return id;          // ya existe → reusar.
        }
        id = repo.Add(new Socio { Nombre = nombre, ApellidoPaterno = apPaterno, Telefono = "4640000000", CreatedBy = 1 },
            new[] { new Credencial { Tipo = TipoCredencial.Huella, Dato = "demo-" + clave, Etiqueta = "Índice der." } });
        new MembresiaRepository(db).CrearConFechas(id, planId, fin.AddDays(-30), fin, EstadoMembresia.Activa, 1);
        SetSetting(db, clave, id.ToString());
        return id;
    }

    private static string? GetSetting(Database db, string clave)
    {
        using var cn = db.OpenConnection();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT valor FROM settings WHERE clave = $k;";
        cmd.Parameters.AddWithValue("$k", clave);
        // ExecuteScalar gives null when no row matches. The as-cast also turns any non-text value
        // into null.
        return cmd.ExecuteScalar() as string;
    }

    private static void SetSetting(Database db, string clave, string valor)
    {
        using var cn = db.OpenConnection();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "INSERT OR REPLACE INTO settings (clave, valor) VALUES ($k, $v);";
        cmd.Parameters.AddWithValue("$k", clave);
        cmd.Parameters.AddWithValue("$v", valor);
        cmd.ExecuteNonQuery();
    }

    public static void SeedReportesDemo(Database db)
    {
        // Any stored value under this key skips the whole seed, because only presence is checked.
        if (GetSetting(db, "demo.reportes") is not null) return;
        var (idOk, _) = Asegurar(db);

        // --- Pagos de los últimos 10 días. Uno hoy. ---
        var r = new Random(7);
        // One connection is shared by all the raw inserts in this block and disposed when the
        // block ends.
        using (var cn = db.OpenConnection())
        {
            for (int d = 0; d < 10; d++)
            {
                // Next(0, 7) returns 0..6, giving amounts of 200, 300 … 800. The fixed seed 7
                // makes the sequence repeat on every run.
                decimal monto = 200 + r.Next(0, 7) * 100;      // 200..800
                int metodo = d % 2;                            // 0 efectivo, 1 tarjeta
                // d = 0 gives today at 11:00 paid in cash (metodo 0); d = 9 gives nine days ago
                // paid by card (metodo 1).
                InsertPago(cn, idOk, monto, metodo, DateTime.Today.AddDays(-d).AddHours(11));
            }
            // Gastos del día y uno en otro día.
            InsertGasto(cn, DateTime.Today.AddHours(9), "LUZ", 320m);
            InsertGasto(cn, DateTime.Today.AddDays(-2).AddHours(9), "AGUA", 180m);
            // Accesos en días distintos.
            for (int d = 0; d < 8; d++)
                InsertAcceso(cn, idOk, DateTime.Today.AddDays(-d).AddHours(8 + (d % 3)));
        }

        // --- Socio con membresía activa (de hace 15 días a dentro de 15) y un acceso viejo. ---
        long idSoc = new SocioRepository(db).Add(new Socio { Nombre = "CARLOS", ApellidoPaterno = "MENDOZA", CreatedBy = 1 });
        // First() throws InvalidOperationException if no active plan is listed.
        long planId = new PlanRepository(db).Activos().First().Id;
        new MembresiaRepository(db).CrearConFechas(idSoc, planId, DateTime.Today.AddDays(-15), DateTime.Today.AddDays(15), EstadoMembresia.Activa, 1);
        using (var cn = db.OpenConnection())
            InsertAcceso(cn, idSoc, DateTime.Today.AddDays(-15).AddHours(8));   // un acceso viejo

        // --- Ventas de productos de la tienda → mueven "Artículos vendidos". ---
        var prodRepo = new ProductoRepository(db);
        // Sample products are added only when the store has none. Otherwise the existing active
        // products receive the sales.
        if (prodRepo.Todos().Count == 0)
        {
            prodRepo.Add(new Producto { Nombre = "Agua 600ml", Precio = 20m, Stock = 40 });
            prodRepo.Add(new Producto { Nombre = "Electrolitos", Precio = 35m, Stock = 20 });
            prodRepo.Add(new Producto { Nombre = "Scoop proteína", Precio = 50m, Stock = 15 });
        }
        var prods = prodRepo.Activos();
        var venta = new VentaRepository(db);
        int[] cant = { 6, 4, 2 };
        // At most three sales are registered, with quantities 6, 4 and 2. The payment method
        // alternates Efectivo, Tarjeta, Efectivo.
        for (int i = 0; i < prods.Count && i < cant.Length; i++)
            venta.Registrar(new[] { new VentaItem { ProductoId = prods[i].Id, Nombre = prods[i].Nombre, PrecioUnit = prods[i].Precio, Cantidad = cant[i] } },
                i % 2 == 0 ? MetodoPago.Efectivo : MetodoPago.Tarjeta, 1);

        // Written last, so the guard above is set only after every insert has returned.
        SetSetting(db, "demo.reportes", "1");
    }

    private static void InsertPago(Microsoft.Data.Sqlite.SqliteConnection cn, long socioId, decimal monto, int metodo, DateTime fecha)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "INSERT INTO pagos (socio_id, membresia_id, monto, metodo, fecha, concepto, created_by, created_at) " +
                          "VALUES ($s, NULL, $mo, $me, $f, 'Renovación demo', 1, $f);";
        cmd.Parameters.AddWithValue("$s", socioId);
        // The decimal amount is stored as a double. The date is written in round-trip "o" format
        // to both fecha and created_at.
        cmd.Parameters.AddWithValue("$mo", (double)monto);
        cmd.Parameters.AddWithValue("$me", metodo);
        cmd.Parameters.AddWithValue("$f", fecha.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    private static void InsertGasto(Microsoft.Data.Sqlite.SqliteConnection cn, DateTime fecha, string concepto, decimal monto)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "INSERT INTO gastos (fecha, concepto, monto, created_by, created_at) VALUES ($f, $c, $m, 1, $f);";
        cmd.Parameters.AddWithValue("$f", fecha.ToString("o"));
        cmd.Parameters.AddWithValue("$c", concepto);
        cmd.Parameters.AddWithValue("$m", (double)monto);
        cmd.ExecuteNonQuery();
    }

    private static void InsertAcceso(Microsoft.Data.Sqlite.SqliteConnection cn, long socioId, DateTime fecha)
    {
        using var cmd = cn.CreateCommand();
        // Credential type and result are fixed at 0 for every demo access.
        cmd.CommandText = "INSERT INTO accesos (socio_id, tipo_credencial, resultado, fecha, nota) VALUES ($s, 0, 0, $f, 'demo');";
        cmd.Parameters.AddWithValue("$s", socioId);
        cmd.Parameters.AddWithValue("$f", fecha.ToString("o"));
        cmd.ExecuteNonQuery();
    }
}
