using System.Globalization;

namespace Dordevex.Data;

/// <summary>
/// Fila cruda de un libro Excel con el catálogo de productos. Columnas esperadas (en orden):
///   A) nombre — requerido
///   B) precio unitario — requerido, número ≥ 0 (puede traer $ o comas)
///   C) existencias — opcional, entero (vacío → 0)
/// El parseo aquí es puro, sobre strings, y por eso se puede probar sin abrir un libro.
/// </summary>
public sealed class FilaProductoExcel
{
    public int NumeroFila { get; init; }
    public string Nombre { get; init; } = "";
    public string Precio { get; init; } = "";
    public string Existencias { get; init; } = "";

    /// <summary>Fila sin datos → la pantalla la salta en silencio (no es un error).</summary>
    public bool EstaVacia => string.IsNullOrWhiteSpace(Nombre) && string.IsNullOrWhiteSpace(Precio)
        && string.IsNullOrWhiteSpace(Existencias);
}

/// <summary>
/// Resultado de la importación de productos. Los errores de una fila <b>no</b> detienen el
/// resto: se avisa qué falta y se mete lo demás. Por eso el resultado cuenta lo que entró y,
/// aparte, deja el texto de cada aviso.
/// </summary>
public sealed class ResultadoImportacion
{
    public int Nuevos { get; set; }
    public int Actualizados { get; set; }
    public List<string> Errores { get; } = new();
    public string Resumen => $"{Nuevos} nuevo(s), {Actualizados} actualizado(s)"
        + (Errores.Count > 0 ? $", {Errores.Count} fila(s) con error" : "");
}

public static class ImportadorProductos
{
    /// <summary>
    /// Aplica el lote al catálogo. Reglas:
    ///  · nombre vacío, precio vacío/negativo o existencias no enteras → error y la fila se salta;
    ///  · si ya hay un producto con ese nombre (sin distinguir mayúsculas), se actualizan su
    ///    precio y sus existencias;
    ///  · si no, se da de alta como producto activo.
    /// Dos filas del lote con el mismo nombre: la segunda actualiza al producto que dio de alta
    /// la primera.
    /// </summary>
    public static ResultadoImportacion Importar(ProductoRepository repo, IEnumerable<FilaProductoExcel> filas)
    {
        var res = new ResultadoImportacion();
        // Case-insensitive, trimmed names: "Café " and "café" are the same product.
        var porNombre = new Dictionary<string, Producto>(StringComparer.OrdinalIgnoreCase);
        foreach (var existente in repo.Todos())
            porNombre[existente.Nombre.Trim()] = existente;

        foreach (var fila in filas)
        {
            // Empty rows are skipped before validation, so they neither count nor produce errors.
            if (fila.EstaVacia) continue;
            string nombre = fila.Nombre.Trim();
            if (nombre.Length == 0)
            { res.Errores.Add($"Fila {fila.NumeroFila}: falta el nombre del producto."); continue; }
            if (!TryParsePrecio(fila.Precio, out decimal precio))
            { res.Errores.Add($"Fila {fila.NumeroFila}: precio inválido (\"{fila.Precio.Trim()}\") — debe ser un número mayor o igual a 0."); continue; }
            if (!TryParseExistencias(fila.Existencias, out int stock))
            { res.Errores.Add($"Fila {fila.NumeroFila}: existencias inválidas (\"{fila.Existencias.Trim()}\") — debe ser un número entero."); continue; }

            // One row that fails validation leaves its product untouched; earlier rows of the
            // batch are already saved.
            if (porNombre.TryGetValue(nombre, out var p))
            {
                p.Precio = precio;
                p.Stock = stock;
                repo.Update(p);
                res.Actualizados++;
            }
            else
            {
                var nuevo = new Producto { Nombre = nombre, Precio = precio, Stock = stock, Activo = true };
                // Registering the new product lets a later row with the same name update it
                // instead of inserting it again.
                nuevo.Id = repo.Add(nuevo);
                porNombre[nombre] = nuevo;
                res.Nuevos++;
            }
        }
        return res;
    }

    // ===== parseo puro (sin librerías de archivo) =====

    private static bool TryParsePrecio(string texto, out decimal precio) =>
        decimal.TryParse(texto.Trim().TrimStart('$').Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out precio) && precio >= 0;

    /// <summary>Vacío → 0; un entero; lo demás → descarta.</summary>
    private static bool TryParseExistencias(string texto, out int stock)
    {
        string limpio = texto.Trim();
        if (limpio.Length == 0) { stock = 0; return true; }
        // Invariant integer parse: "3.0", "1,000" and decimals are rejected rather than rounded.
        return int.TryParse(limpio, NumberStyles.Integer, CultureInfo.InvariantCulture, out stock);
    }
}
