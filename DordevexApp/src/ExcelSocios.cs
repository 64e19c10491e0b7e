using ClosedXML.Excel;
using Dordevex.Data;

namespace Dordevex.App;

/// <summary>Importa el directorio de socios desde Excel con ClosedXML: una hoja <c>Socios</c> con
/// los encabezados exactos, una hoja <c>Planes</c> con los planes vigentes y una hoja
/// <c>Instrucciones</c>; si no existe una hoja llamada "Socios" se toma la primera.</summary>
internal static class ExcelSocios
{
    private const string Hoja = "Socios";
    private static readonly string[] Encabezados = { "Nombre", "Apellidos", "Teléfono", "Correo", "Plan", "Vence" };

    private static readonly XLColor Violeta = XLColor.FromHtml("#8B7CF6");
    private static readonly XLColor Tinta = XLColor.FromHtml("#3A3357");

    // Los encabezados van en la fila 4 (fila 1 título, 2-3 aire), como en la plantilla de productos.
    private const int FilaEncabezado = 4;

    /// <summary>Plantilla con título = nombre del negocio, 3 socios de ejemplo que se importan sin
    /// error, la lista de planes y las instrucciones.</summary>
    public static void GenerarPlantilla(string ruta, string nombreNegocio, List<Plan> planes)
    {
        using var wb = new XLWorkbook();
        wb.Properties.Title = "Plantilla de socios";

        var ws = wb.AddWorksheet(Hoja);
        var titulo = ws.Range(1, 1, 1, Encabezados.Length); titulo.Merge();
        titulo.Style.Fill.BackgroundColor = Violeta;
        titulo.Style.Font.SetBold().Font.SetFontSize(18).Font.SetFontColor(XLColor.White);
        ws.Cell(1, 1).Value = string.IsNullOrWhiteSpace(nombreNegocio) ? "Mi negocio" : nombreNegocio.Trim();
        ws.Row(1).Height = 34;

        for (int c = 0; c < Encabezados.Length; c++)
        {
            ws.Cell(FilaEncabezado, c + 1).Value = Encabezados[c];
            ws.Column(c + 1).Width = c < 2 ? 26 : 18;
        }
        var enc = ws.Range(FilaEncabezado, 1, FilaEncabezado, Encabezados.Length);
        enc.Style.Fill.BackgroundColor = Tinta;
        enc.Style.Font.SetBold().Font.SetFontColor(XLColor.White);

        // Ejemplos: con el primer plan vigente y su vencimiento, para que se importen tal cual.
        var plan = planes.FirstOrDefault();
        var ejemplos = new (string Nombre, string Apellidos, string Telefono, string Correo)[]
        {
            ("Ana Sofía", "Márquez López", "4461234567", "ana@ejemplo.com"),
            ("Luis", "Herrera", "4469876543", ""),
            ("Carmen", "Díaz Ruiz", "", "carmen@ejemplo.com"),
        };
        for (int i = 0; i < ejemplos.Length; i++)
        {
            int r = FilaEncabezado + 1 + i;
            ws.Cell(r, 1).Value = ejemplos[i].Nombre;
            ws.Cell(r, 2).Value = ejemplos[i].Apellidos;
            ws.Cell(r, 3).SetValue(ejemplos[i].Telefono);
            ws.Cell(r, 4).Value = ejemplos[i].Correo;
            if (plan is null) continue;
            ws.Cell(r, 5).Value = plan.Nombre;
            ws.Cell(r, 6).Value = plan.CalcularFin(DateTime.Today);
            ws.Cell(r, 6).Style.DateFormat.Format = "dd/mm/yyyy";
        }
        ws.SheetView.FreezeRows(FilaEncabezado);

        var hojaPlanes = wb.AddWorksheet("Planes");
        hojaPlanes.Cell(1, 1).Value = "Planes que puedes escribir en la columna Plan";
        hojaPlanes.Cell(1, 1).Style.Font.SetBold();
        hojaPlanes.Column(1).Width = 50;
        for (int i = 0; i < planes.Count; i++)
            hojaPlanes.Cell(3 + i, 1).Value = planes[i].Nombre;

        var info = wb.AddWorksheet("Instrucciones");
        info.Column(1).Width = 110;
        info.Cell(1, 1).Value = "Cómo llenar la plantilla";
        info.Cell(1, 1).Style.Font.SetBold().Font.SetFontSize(14);
        string[] pasos =
        {
            "1. Escribe un socio por fila en la hoja \"Socios\", debajo del encabezado.",
            "2. Nombre: obligatorio. Apellidos: paterno y materno separados por un espacio.",
            "3. Un socio con el mismo nombre y apellidos que uno ya registrado se salta (no se duplica).",
            "4. Correo: opcional; si lo escribes debe ser válido (nombre@dominio.com).",
            "5. Plan: opcional; escríbelo igual que en la hoja \"Planes\".",
            "6. Vence: fecha de vencimiento de su membresía (día/mes/año). Sin fecha, vence lo que dura el plan desde hoy.",
            "7. Las 3 filas de ejemplo puedes borrarlas o reemplazarlas por tus socios.",
            "8. No cambies los títulos de las columnas.",
        };
        for (int i = 0; i < pasos.Length; i++)
            info.Cell(3 + i, 1).Value = pasos[i];

        wb.SaveAs(ruta);
    }

    /// <summary>Lee las filas crudas ("Socios" si existe; si no, la primera hoja), debajo de la
    /// fila de encabezados que empieza con "Nombre".</summary>
    public static List<FilaSocioExcel> LeerFilas(string ruta)
    {
        // Con FileShare.ReadWrite el archivo puede seguir abierto en Excel.
        using var fs = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var wb = new XLWorkbook(fs);
        var ws = wb.Worksheets.FirstOrDefault(w => w.Name.Equals(Hoja, StringComparison.OrdinalIgnoreCase)) ?? wb.Worksheets.First();
        int filaEncabezado = 0;
        for (int r = 1; r <= 30 && filaEncabezado == 0; r++)
            if (Texto(ws.Cell(r, 1)).Equals("Nombre", StringComparison.OrdinalIgnoreCase)) filaEncabezado = r;
        if (filaEncabezado == 0)
            throw new InvalidDataException("No encontré la columna \"Nombre\" en la hoja. ¿Es la plantilla de socios?");

        var filas = new List<FilaSocioExcel>();
        int ultima = ws.LastRowUsed()?.RowNumber() ?? filaEncabezado;
        for (int r = filaEncabezado + 1; r <= ultima; r++)
            filas.Add(new FilaSocioExcel
            {
                NumeroFila = r,
                Nombre = Texto(ws.Cell(r, 1)),
                Apellidos = Texto(ws.Cell(r, 2)),
                Telefono = Texto(ws.Cell(r, 3)),
                Correo = Texto(ws.Cell(r, 4)),
                Plan = Texto(ws.Cell(r, 5)),
                Vence = Texto(ws.Cell(r, 6)),
            });
        return filas;
    }

    /// <summary>Texto de una celda: las fechas como día/mes/año; lo demás como en la plantilla de productos.</summary>
    private static string Texto(IXLCell celda) => celda.Value.IsDateTime
        ? celda.Value.GetDateTime().ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)
        : ExcelProductos.Texto(celda);
}
