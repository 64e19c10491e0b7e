/*
 * Tests cash handling: the day's cut by payment method minus expenses, and product sales that
 * lower stock and restore it when voided. Voiding a renewal rolls validity back only when no later
 * renewal exists. Importing products from spreadsheet rows creates or updates by name and reports
 * errors per row.
 */
namespace Dordevex.Tests;

public class CajaTests
{
    [Fact]
    public void Corte_SumaPorMetodoRestaGastosYDaNeto()
    {
        using var b = new BaseTemporal();
        var pagos = new PagoRepository(b.Db);
        var socio = b.NuevoSocio();
        // Income is 400 cash + 150 card + 60 transfer = 610.
        pagos.Registrar(socio, null, 400m, MetodoPago.Efectivo, "Mensualidad", b.AdminId);
        pagos.Registrar(socio, null, 150m, MetodoPago.Tarjeta, "Semana", b.AdminId);
        pagos.Registrar(null, null, 60m, MetodoPago.Transferencia, "Visita", b.AdminId);
        var gastos = new GastoRepository(b.Db);
        gastos.Add(DateTime.Today, "AGUA", 150m, b.AdminId);
        // Yesterday's expense falls outside today's cut.
        gastos.Add(DateTime.Today.AddDays(-1), "AYER", 99m, b.AdminId);

        var corte = new ReporteRepository(b.Db).Corte(DateTime.Today, DateTime.Today);
        Assert.Equal(610m, corte.Ingresos);
        Assert.Equal(400m, corte.Efectivo);
        Assert.Equal(150m, corte.Tarjeta);
        Assert.Equal(60m, corte.Transferencia);
        Assert.Equal(150m, corte.Gastos);
        // 610 income minus 150 in today's expenses gives 460.
        Assert.Equal(460m, corte.Neto);
        Assert.Equal(3, corte.NumPagos);
        Assert.Equal(610m, pagos.TotalHoy());
        // The walk-in payment has no member, so the member's history holds 2 of the 3 payments.
        Assert.Equal(2, pagos.HistorialDe(socio).Count);

        var hoy = gastos.Rango(DateTime.Today, DateTime.Today);
        Assert.Equal("AGUA", Assert.Single(hoy).Concepto);
        Assert.Equal(corte.Gastos, hoy.Sum(g => g.Monto));
        // Both days together give 150 + 99 = 249.
        Assert.Equal(249m, gastos.Rango(DateTime.Today.AddDays(-1), DateTime.Today).Sum(g => g.Monto));
    }

    [Fact]
    public void Venta_BajaExistenciasYAnularLasDevuelve()
    {
        using var b = new BaseTemporal();
        var productos = new ProductoRepository(b.Db);
        var agua = new Producto { Nombre = "Agua", Precio = 15m, Stock = 10 };
        agua.Id = productos.Add(agua);
        var (pagoId, total) = new VentaRepository(b.Db).Registrar(
            new[] { new VentaItem { ProductoId = agua.Id, Nombre = "Agua", Cantidad = 3, PrecioUnit = 15m } }, MetodoPago.Efectivo, b.AdminId);
        // 3 × 15 = 45, and stock goes from 10 to 7.
        Assert.Equal(45m, total);
        Assert.Equal(7, productos.Activos().Single().Stock);
        // A sale with no items throws.
        Assert.Throws<InvalidOperationException>(() => new VentaRepository(b.Db).Registrar(Array.Empty<VentaItem>(), MetodoPago.Efectivo, b.AdminId));

        var corregible = Assert.Single(new PagoRepository(b.Db).Corregibles(DateTime.Today, DateTime.Today));
        Assert.True(corregible.EsVenta);
        // A sale shows "Mostrador" as its payer.
        Assert.Equal("Mostrador", corregible.Quien);

        var res = new PagoRepository(b.Db).Anular(pagoId);
        Assert.True(res.Ok);
        Assert.True(res.StockDevuelto);
        // Voiding the sale returns the 3 units and removes its income from the cut.
        Assert.Equal(10, productos.Activos().Single().Stock);
        Assert.Equal(0m, new ReporteRepository(b.Db).Corte(DateTime.Today, DateTime.Today).Ingresos);
        // A second void of the same payment fails.
        Assert.False(new PagoRepository(b.Db).Anular(pagoId).Ok);
    }

    [Fact]
    public void Anular_RenovacionDuplicadaRegresaLaVigencia()
    {
        using var b = new BaseTemporal();
        var memb = new MembresiaRepository(b.Db);
        var pagos = new PagoRepository(b.Db);
        var socio = b.NuevoSocio();
        var semana = b.Plan("Semana");
        var (m1, fin1) = memb.Renovar(socio, semana, b.AdminId);
        pagos.Registrar(socio, m1, semana.Precio, MetodoPago.Efectivo, "Semana", b.AdminId);
        var (m2, fin2) = memb.Renovar(socio, semana, b.AdminId);
        var duplicado = pagos.Registrar(socio, m2, semana.Precio, MetodoPago.Efectivo, "Semana", b.AdminId);
        // The second renewal extends from fin1, adding the plan's 7 days.
        Assert.Equal(fin1.AddDays(7), fin2);

        var res = pagos.Anular(duplicado);
        Assert.True(res.VigenciaRevertida);
        Assert.False(res.StockDevuelto);
        // Voiding the newest renewal puts FechaFin back to fin1, and the cut keeps only the first
        // payment.
        Assert.Equal(fin1, res.NuevaVigencia);
        Assert.Equal(fin1, memb.VigenteDe(socio)!.FechaFin);
        Assert.Equal(semana.Precio, new ReporteRepository(b.Db).Corte(DateTime.Today, DateTime.Today).Ingresos);
    }

    [Fact]
    public void Anular_RenovacionConOtraPosterior_NoTocaLaVigencia()
    {
        using var b = new BaseTemporal();
        var memb = new MembresiaRepository(b.Db);
        var pagos = new PagoRepository(b.Db);
        var socio = b.NuevoSocio();
        var semana = b.Plan("Semana");
        var (m1, _) = memb.Renovar(socio, semana, b.AdminId);
        var primero = pagos.Registrar(socio, m1, semana.Precio, MetodoPago.Efectivo, "Semana", b.AdminId);
        var (_, fin2) = memb.Renovar(socio, semana, b.AdminId);

        // A later renewal exists, so voiding the first payment leaves the validity at fin2 and
        // says so in Detalle.
        var res = pagos.Anular(primero);
        Assert.False(res.VigenciaRevertida);
        Assert.Contains("NO se cambió", res.Detalle);
        Assert.Equal(fin2, memb.VigenteDe(socio)!.FechaFin);
    }

    [Fact]
    public void ImportadorProductos_AltasActualizacionesYErroresPorFila()
    {
        using var b = new BaseTemporal();
        var repo = new ProductoRepository(b.Db);
        repo.Add(new Producto { Nombre = "Café", Precio = 20m, Stock = 1 });
        // Expected per row: 2 updates Café despite the different case and trailing space, and 3
        // creates Barra. Row 4 is blank and is skipped silently. Rows 5 (negative price), 6
        // (fractional stock) and 7 (no name) fail, and row 8 updates Barra again. That gives 1
        // new, 2 updated and 3 errors.
        var res = ImportadorProductos.Importar(repo, new[]
        {
            new FilaProductoExcel { NumeroFila = 2, Nombre = "café ", Precio = "$25", Existencias = "4" },
            new FilaProductoExcel { NumeroFila = 3, Nombre = "Barra", Precio = "30.5", Existencias = "" },
            new FilaProductoExcel { NumeroFila = 4 },
            new FilaProductoExcel { NumeroFila = 5, Nombre = "Malo", Precio = "-1" },
            new FilaProductoExcel { NumeroFila = 6, Nombre = "Raro", Precio = "10", Existencias = "3.5" },
            new FilaProductoExcel { NumeroFila = 7, Precio = "10" },
            new FilaProductoExcel { NumeroFila = 8, Nombre = "BARRA", Precio = "31", Existencias = "2" },
        });
        Assert.Equal(1, res.Nuevos);
        Assert.Equal(2, res.Actualizados);
        Assert.Equal(3, res.Errores.Count);
        Assert.StartsWith("Fila 5:", res.Errores[0]);
        Assert.StartsWith("Fila 6:", res.Errores[1]);
        Assert.StartsWith("Fila 7:", res.Errores[2]);
        var todos = repo.Todos().ToDictionary(p => p.Nombre);
        Assert.Equal(2, todos.Count);
        // "$25" is read as 25.
        Assert.Equal(25m, todos["Café"].Precio);
        Assert.Equal(4, todos["Café"].Stock);
        Assert.Equal(31m, todos["Barra"].Precio);
        Assert.Equal(2, todos["Barra"].Stock);

        // Bajar al último activo no lo cruza con un inactivo de orden menor.
        var agua = repo.Add(new Producto { Nombre = "Agua", Precio = 15m, Stock = 5 });
        repo.SetActivo(todos["Café"].Id, false);
        repo.Mover(agua, 1);
        // With Café inactive, moving Agua still leaves Barra before Agua among the active
        // products.
        Assert.Equal(new[] { "Barra", "Agua" }, repo.Activos().Select(p => p.Nombre));
    }
}
