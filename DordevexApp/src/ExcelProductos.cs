using ClosedXML.Excel;
using Dordevex.Data;

namespace Dordevex.App;

/// <summary>Importa/exporta productos de la tienda por Excel con ClosedXML: una hoja <c>Productos</c>
/// con los encabezados exactos y una hoja <c>Instrucciones</c>; si no existe una hoja llamada
/// "Productos" se toma la primera.</summary>
internal static class ExcelProductos
{
    private const string Hoja = "Productos";

    // Paleta de marca Entrea: violeta #8B7CF6.
    private static readonly XLColor Violeta = XLColor.FromHtml("#8B7CF6");
    private static readonly XLColor VioletaOscuro = XLColor.FromHtml("#7A6AE0");
    private static readonly XLColor Tinta = XLColor.FromHtml("#3A3357");
    private static readonly XLColor BordeSuave = XLColor.FromHtml("#D8D3EC");

    // Los encabezados van en la fila 4 (filas 1-2 marca, 3 aire).
    private const int FilaEncabezado = 4;

    /// <summary>Plantilla con título = nombre del negocio, 3 filas de ejemplo y una
    /// hoja de Instrucciones.</summary>
    public static void GenerarPlantilla(string ruta, string nombreNegocio)
    {
        using var wb = new XLWorkbook();
        wb.Properties.Author = "Entrea · por Valsarix MX";
        wb.Properties.Title = "Plantilla de productos";

        // --- Hoja "Productos" ---
        var ws = wb.AddWorksheet(Hoja);
        ws.Column(1).Width = 38;
        ws.Column(2).Width = 15;
        ws.Column(3).Width = 15;
        var titulo = ws.Range("A1:C1"); titulo.Merge();
        titulo.Style.Fill.BackgroundColor = Violeta;
        titulo.Style.Font.SetBold().Font.SetFontSize(18).Font.SetFontColor(XLColor.White);
        titulo.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center).Alignment.SetVertical(XLAlignmentVerticalValues.Center);
        // A1 is merged over A1:C1, so the value goes in the top-left cell; a blank business name
        // becomes "Mi negocio".
        ws.Cell("A1").Value = string.IsNullOrWhiteSpace(nombreNegocio) ? "Mi negocio" : nombreNegocio.Trim();
        ws.Row(1).Height = 34;

        // Sub-encabezado de marca — columnas coinciden con la tabla (A nombre · B precio · C existencias).
        var sub = ws.Range("A2:C2"); sub.Merge();
        sub.Style.Fill.BackgroundColor = VioletaOscuro;
        sub.Style.Font.SetItalic().Font.SetFontSize(10).Font.SetFontColor(XLColor.White);
        sub.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center).Alignment.SetVertical(XLAlignmentVerticalValues.Center);
        ws.Cell("A2").Value = "Entrea · por Valsarix MX — Plantilla de productos de la tienda";
        ws.Row(2).Height = 18;

        // Fila 4: encabezados de la tabla.
        var tablaEnc = ws.Range($"A{FilaEncabezado}:C{FilaEncabezado}");
        tablaEnc.Style.Fill.BackgroundColor = Tinta;
        tablaEnc.Style.Font.SetBold().Font.SetFontSize(11).Font.SetFontColor(XLColor.White);
        tablaEnc.Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);
        tablaEnc.Style.Border.SetBottomBorder(XLBorderStyleValues.Medium).Border.SetBottomBorderColor(Violeta);
        ws.Cell(FilaEncabezado, 1).Value = "Nombre";
        ws.Cell(FilaEncabezado, 2).Value = "Precio";
        ws.Cell(FilaEncabezado, 3).Value = "Existencias";
        ws.Range($"B{FilaEncabezado}:C{FilaEncabezado}").Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
        ws.Row(FilaEncabezado).Height = 24;

        // Filas de ejemplo desde la fila 5 — nombre libre, precio 20.50 / $20.50,
        // existencias entero (vacío se importa como 0). Bordes suaves hasta la 304.
        var ejemplos = new (string Nombre, double Precio, int Existencias)[]
        {
            ("Agua 600ml", 20, 24),
            ("Proteína (scoop)", 55, 18),
            ("Toalla deportiva", 150, 10),
        };
        // Data starts right under the header row: FilaEncabezado 4 + 1 = 5.
        const int filaInicio = 5;
        for (int i = 0; i < ejemplos.Length; i++)
        {
            int r = filaInicio + i;
            ws.Cell(r, 1).Value = ejemplos[i].Nombre;
            ws.Cell(r, 2).Value = ejemplos[i].Precio;
            ws.Cell(r, 3).Value = ejemplos[i].Existencias;
        }
        // Rows 5..304 give 300 formatted rows; rows past 304 can still be imported, just without
        // styling.
        const int ultimaFila = 304;
        ws.Range($"A{filaInicio}:C{ultimaFila}").Style.Border.SetBottomBorder(XLBorderStyleValues.Hair).Border.SetBottomBorderColor(BordeSuave);
        // The currency format only changes display; a typed "$20" stays text and is read as-is by
        // Texto.
        ws.Range($"B{filaInicio}:B{ultimaFila}").Style.NumberFormat.Format = "$#,##0.00";
        ws.Range($"B{filaInicio}:C{ultimaFila}").Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);

        // Freezes rows 1-4, so the title and header stay visible while scrolling.
        ws.SheetView.FreezeRows(FilaEncabezado);

        // --- Hoja "Instrucciones" ---
        var info = wb.AddWorksheet("Instrucciones");
        info.ShowGridLines = false;
        info.Column(1).Width = 110;
        var titInfo = info.Cell("A1");
        titInfo.Value = "Cómo llenar la plantilla";
        titInfo.Style.Fill.BackgroundColor = Violeta;
        titInfo.Style.Font.SetBold().Font.SetFontSize(14).Font.SetFontColor(XLColor.White);
        titInfo.Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);
        info.Row(1).Height = 28;
        string[] pasos =
        {
            "1. Escribe un producto por fila en la hoja \"Productos\", debajo del encabezado.",
            "2. Nombre: obligatorio. Si ya existe un producto con ese nombre, se ACTUALIZAN su precio y existencias (no se duplica).",
            "3. Precio: número mayor o igual a 0. Puedes escribir 20, 20.50 o $20.",
            "4. Existencias: número entero. Si la dejas en blanco, se importa como 0.",
            "5. Las 3 filas de ejemplo puedes borrarlas o reemplazarlas por tus productos.",
            "6. No cambies los títulos de las columnas ni el nombre de la hoja \"Productos\".",
            "7. Guarda el archivo y en Entrea entra a Productos → \"Importar Excel…\".",
        };
        for (int i = 0; i < pasos.Length; i++)
            info.Cell(3 + i, 1).SetValue(pasos[i]).Style.Font.SetFontSize(11);
        // Leaves one blank row after the steps: they fill rows 3..9, the footer goes in row 11.
        info.Cell(4 + pasos.Length, 1).SetValue("Entrea · por Valsarix MX")
            .Style.Font.SetItalic().Font.SetFontSize(9).Font.SetFontColor(Violeta);

        wb.SaveAs(ruta);
    }

    /// <summary>Lee las filas crudas ("Productos" si existe; si no, la primera hoja), debajo de la
    /// fila de encabezados "Nombre" | "Precio" | "Existencias".</summary>
    public static List<FilaProductoExcel> LeerFilas(string ruta)
    {
        // Abrir con FileShare.ReadWrite: el archivo de entrada puede estar abierto en Excel / OneDrive y
        // no debe impedir la importación (XLWorkbook(path) lo abre con share None → "archivo en uso").
        using var fs = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var wb = new XLWorkbook(fs);
        // The sheet name match ignores case; with no "Productos" sheet the first sheet is used,
        // which throws on an empty workbook.
        var ws = wb.Worksheets.FirstOrDefault(w => w.Name.Equals(Hoja, StringComparison.OrdinalIgnoreCase)) ?? wb.Worksheets.First();
        int filaEncabezado = 0;
        // The header is searched for in rows 1..30 of column A, so a moved or renamed header
        // outside that range fails the import.
        for (int r = 1; r <= 30; r++)
        {
            if (Texto(ws.Cell(r, 1)).Trim().Equals("Nombre", StringComparison.OrdinalIgnoreCase)) { filaEncabezado = r; break; }
        }
        if (filaEncabezado == 0)
            throw new InvalidDataException("No encontré la columna \"Nombre\" en la hoja. ¿Es la plantilla de productos de Entrea?");

        var filas = new List<FilaProductoExcel>();
        // Without used rows the last row is the header, so the loop adds nothing; blank rows in
        // between are kept with empty fields, and NumeroFila holds the real sheet row for error
        // messages.
        int ultima = ws.LastRowUsed()?.RowNumber() ?? filaEncabezado;
        for (int r = filaEncabezado + 1; r <= ultima; r++)
        {
            filas.Add(new FilaProductoExcel
            {
                NumeroFila = r,
                Nombre = Texto(ws.Cell(r, 1)),
                Precio = Texto(ws.Cell(r, 2)),
                Existencias = Texto(ws.Cell(r, 3)),
            });
        }
        return filas;
    }

    /// <summary>Texto de una celda: números en cultura invariante, booleanos como "1"/"0" y el resto
    /// como texto recortado.</summary>
    internal static string Texto(IXLCell celda)
    {
        var v = celda.Value;
        if (v.IsBlank) return "";
        // Invariant culture keeps "." as the decimal mark regardless of system locale, e.g. 20.5 →
        // "20.5".
        if (v.IsNumber) return v.GetNumber().ToString(System.Globalization.CultureInfo.InvariantCulture); // "." decimal, sin miles
        if (v.IsBoolean) return v.GetBoolean() ? "1" : "0";
        // Everything else, including formatted text like "$20", is passed on trimmed for the
        // caller to parse.
        return celda.GetString().Trim();
    }
}
