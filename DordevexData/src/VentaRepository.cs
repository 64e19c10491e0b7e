/*
 * Records a product sale as one payment row plus its line items and stock decrements, all inside a
 * single SQLite transaction.
 */
using Microsoft.Data.Sqlite;
namespace Dordevex.Data;

/// <summary>
/// One line of a sale; Importe is PrecioUnit times Cantidad with no rounding.
/// </summary>
public sealed class VentaItem
{
    public long ProductoId { get; set; }
    public string Nombre { get; set; } = "";
    public int Cantidad { get; set; }
    public decimal PrecioUnit { get; set; }
    public decimal Importe => PrecioUnit * Cantidad;
}

/// <summary>Venta general (cafetería): un row de pagos + items + decremento de stock. Todo en transacción.</summary>
public sealed class VentaRepository
{
    readonly Database _db;
    public VentaRepository(Database db) => _db = db;

    public (long PagoId, decimal Total) Registrar(IReadOnlyList<VentaItem> items, MetodoPago metodo, long createdBy)
    {
        if (items.Count == 0) throw new InvalidOperationException("La venta no tiene productos.");
        // Example: two units at 15.50 plus one at 20 give a total of 51.00 and a concepto like
        // "Venta: 2x Café, 1x Pan".
        var total = items.Sum(i => i.Importe);
        var concepto = "Venta: " + string.Join(", ", items.Select(i => $"{i.Cantidad}x {i.Nombre}"));

        using var c = _db.OpenConnection();
        using var tx = c.BeginTransaction();  // todo o nada

        long pagoId;
        using (var cmd = c.CreateCommand())
        {
            // The payment is linked to no socio or membresia, and the same timestamp fills both
            // fecha and created_at. The new pago id comes from last_insert_rowid and keys every
            // item row below.
            cmd.CommandText = @"INSERT INTO pagos (socio_id, membresia_id, monto, metodo, fecha, concepto, created_by, created_at)
VALUES (NULL, NULL, $mo, $me, $f, $c, $by, $f);
SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$mo", (double)total);
            cmd.Parameters.AddWithValue("$me", (int)metodo);
            cmd.Parameters.AddWithValue("$f", DateTime.Now.ToString("o"));
            cmd.Parameters.AddWithValue("$c", concepto);
            cmd.Parameters.AddWithValue("$by", createdBy);
            pagoId = (long)(cmd.ExecuteScalar() ?? 0L);
        }

        foreach (var it in items)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = @"INSERT INTO venta_items (pago_id, producto_id, nombre, cantidad, precio_unit)
VALUES ($pg, $pr, $n, $ca, $pu);";
                cmd.Parameters.AddWithValue("$pg", pagoId);
                cmd.Parameters.AddWithValue("$pr", it.ProductoId);
                cmd.Parameters.AddWithValue("$n", it.Nombre);
                cmd.Parameters.AddWithValue("$ca", it.Cantidad);
                cmd.Parameters.AddWithValue("$pu", (double)it.PrecioUnit);
                cmd.ExecuteNonQuery();
            }
            using (var cmd = c.CreateCommand())
            {
                // Stock is lowered relative to its current value, so repeated items for the same
                // product each subtract their own quantity.
                cmd.CommandText = "UPDATE productos SET stock = stock - $ca WHERE id = $pr;";
                cmd.Parameters.AddWithValue("$ca", it.Cantidad);
                cmd.Parameters.AddWithValue("$pr", it.ProductoId);
                cmd.ExecuteNonQuery();
            }
        }
        // This is reached only after every item is written. An exception earlier leaves the
        // transaction disposed without Commit, so the payment, items and stock changes are all
        // rolled back.
        tx.Commit();
        return (pagoId, total);
    }
}
