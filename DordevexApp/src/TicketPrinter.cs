using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using Dordevex.Data;

namespace Dordevex.App;

/// <summary>Tickets/recibos del cobro, impresos con un <see cref="PrintDocument" /> en la
/// impresora configurada. Sin la casilla activa, un cobro no imprime ni toca el cajón.
/// La marca al pie se imprime salvo que se desactive por config. El mismo
/// dibujo entrega la vista previa PNG.</summary>
public sealed class TicketPrinter
{
    private readonly ConfigRepository _cfg;
    public TicketPrinter(Database db) => _cfg = new ConfigRepository(db);

    /// <summary>Renglón del ticket (nombre, cantidad y precio unitario). Sin <c>Items</c>
    /// el ticket muestra solo el concepto.</summary>
    public sealed record Renglon(string Nombre, int Cantidad, decimal PrecioUnit)
    {
        /// <summary>
        /// The multiplication is exact in decimal, so the line amount matches what is printed on
        /// the ticket.
        /// </summary>
        public decimal Importe => Cantidad * PrecioUnit;
    }

    public sealed record DatosTicket(
        string Folio,
        DateTime Fecha,
        string? Socio,          // null para general (socio en blanco)
        string Concepto,
        decimal Monto,
        string Metodo,
        DateTime? VigenciaHasta,
        IReadOnlyList<Renglon>? Items = null);

    // Márgenes superior e inferior del ticket.
    private const float MargenSup = 8f;
    private const float MargenInf = 14f;

    public const string LeyendaDefault = "¡Gracias por tu preferencia!";
    public const string MarcaValsarixTexto = "Sistema Valsarix · sistema-tickets.example";
    private const string Sep = "- - - - - - - - - - - - - -";

    /// <summary>¿Imprimir ticket al cobrar? (Hardware · Ticket · Casilla "Imprimir ticket al cobrar")</summary>
    public bool Activo => _cfg.Get("ticket.imprimir") == "1";
    public bool CajonActivo => _cfg.Get("ticket.cajon") == "1";
    /// <summary>Marca al pie del ticket. Activa por defecto; se desactiva por config con la clave
    /// <c>marca_valsarix_ticket</c> = "0" o "false".</summary>
    public bool MarcaValsarix
    {
        // A missing key counts as enabled, and any value other than "0" or "false" keeps the mark
        // on.
        get { var v = _cfg.Get("marca_valsarix_ticket"); return v is null || (v != "0" && !v.Equals("false", StringComparison.OrdinalIgnoreCase)); }
    }
    public string ImpresoraConfigurada => _cfg.Get("ticket.impresora") ?? "";

    /// <summary>Corte de papel del ticket en mm (58 por defecto · 80 = 80 mm). Pareja del ancho imprimible.</summary>
    private int AnchoMm
    {
        get
        {
            // A missing, non-numeric, zero or negative value falls back to 58 mm.
            if (!int.TryParse(_cfg.Get("ticket.ancho_mm"), out var v) || v <= 0) return 58;  // 58 default
            return v;
        }
    }

    private string Leyenda()
    {
        if (!string.IsNullOrWhiteSpace(_cfg.Get("ticket.leyenda"))) return _cfg.Get("ticket.leyenda")!;
        return LeyendaDefault;
    }

    /// <summary>Ancho imprimible en centésimas de pulgada: 72 mm útiles con corte de 80 mm o más, 48 mm en los demás.</summary>
    private static int AnchoImprimible(int mm) => (int)Math.Round((mm >= 80 ? 72.0 : 48.0) / 25.4 * 100);

    /// <summary>Datos sintéticos para la vista previa sin cobrar (botón "Vista previa"). Fecha/vigencia = HOY (hora del equipo).</summary>
    public static DatosTicket Muestra() => new(
        Folio: "1024",
        Fecha: DateTime.Now,
        Socio: "MARÍA ELENA TORRES",
        Concepto: "Renovación Mensualidad general",
        Monto: 400,
        Metodo: "Efectivo",
        VigenciaHasta: DateTime.Today.AddDays(30));

    public void Imprimir(DatosTicket d)
    {
        // Configuration values are read once so the measurement pass and the print pass draw
        // identical content.
        var mmCorte = AnchoMm;
        var ancho = AnchoImprimible(mmCorte);
        var leyenda = Leyenda();
        var marca = MarcaValsarix;
        using var logo = CargarLogo();

        using var doc = new PrintDocument();
        doc.DocumentName = "Ticket " + d.Folio;

        // Alto estimado con el MISMO dibujo sobre un Graphics de medida (sin imprimir).
        var alto = 600f;
        try
        {
            using var g = doc.PrinterSettings.CreateMeasurementGraphics();
            // Display units keep the measured height in the same units as PaperSize, which uses
            // hundredths of an inch.
            if (g is not null) { g.PageUnit = GraphicsUnit.Display; alto = Dibujar(g, ancho, d, logo, leyenda, marca); }
        }
        catch { /* midiendo falla (sin impresora de medida): valor holgado */ }

        // The page height is the measured content plus the bottom margin, so the printer feeds
        // only as much paper as the ticket needs.
        doc.DefaultPageSettings.PaperSize = new PaperSize($"Ticket {mmCorte}mm", ancho, (int)Math.Ceiling(alto + MargenInf));
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        // Origen sin margen: el X=0 del ticket cae en el borde izquierdo de la página.
        doc.OriginAtMargins = false;
        // The printer is applied after measuring, so the measurement uses the default printer's
        // Graphics.
        AplicarImpresora(doc);

        // The logo and document are disposed when Imprimir returns, so printing must finish
        // synchronously inside Print.
        doc.PrintPage += (_, e) => Dibujar(e.Graphics!, ancho, d, logo, leyenda, marca);
        doc.Print();

        // Cajón solo si está activo en la config.
        if (CajonActivo)
        {
            // The drawer opens after Print and even if the receipt failed silently; errors are
            // swallowed so the payment completes.
            try { Cajon.Abrir(ImpresoraConfigurada); }
            catch { /* impresora raw no accesible — no interrumpe el cobro */ }
        }
    }

    /// <summary>PNG de la vista previa (mismo dibujo, a escala para leerse bien en pantalla).</summary>
    public string GuardarMuestraPng(DatosTicket d, int mm, string? leyenda, bool marcaValsarix = true, int escala = 2)
    {
        var ancho = AnchoImprimible(mm);
        using var logo = CargarLogo();

        float alto;
        // A tiny throwaway bitmap provides a Graphics for measuring the height before the real
        // canvas size is known.
        using (var fake = new Bitmap(4, 4))
        using (var g = Graphics.FromImage(fake))
        {
            g.PageUnit = GraphicsUnit.Display;
            alto = Dibujar(g, ancho, d, logo, leyenda, marcaValsarix);
        }

        var w = Math.Max(1, ancho * escala);
        // The height is rounded up before scaling, so the image covers the whole drawn ticket.
        var h = Math.Max(1, (int)Math.Ceiling(alto + MargenInf) * escala);
        using var bmp = new Bitmap(w, h);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            // Drawing coordinates stay in ticket units, and only the raster is enlarged by the
            // scale.
            g.ScaleTransform(escala, escala); // mismo dibujo en puntos, raster en escala
            Dibujar(g, ancho, d, logo, leyenda, marcaValsarix);
        }
        // A fixed file name means every preview overwrites the previous one.
        var path = Path.Combine(Path.GetTempPath(), "dordevex_ticket_muestra.png");
        bmp.Save(path, ImageFormat.Png);
        return path;
    }

    private void AplicarImpresora(PrintDocument doc)
    {
        var nombre = _cfg.Get("ticket.impresora");
        if (string.IsNullOrWhiteSpace(nombre)) return;
        // The name is applied only when it matches an installed printer; otherwise the system
        // default is used.
        foreach (string p in PrinterSettings.InstalledPrinters)
            if (string.Equals(p, nombre, StringComparison.OrdinalIgnoreCase)) { doc.PrinterSettings.PrinterName = nombre; return; }
    }

    /// <summary>Logo del negocio (Negocio.LogoPath) como Bitmap SIN lock del archivo;
    /// null si no hay o falla. El logo es opcional y va arriba del nombre del negocio.</summary>
    internal static Bitmap? CargarLogo()
    {
        var path = Negocio.LogoPath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            // Reading the bytes first means GDI+ does not keep the logo file locked.
            var bytes = File.ReadAllBytes(path);
            using var ms = new MemoryStream(bytes);
            using var src = new Bitmap(ms);
            return new Bitmap(src); // copia independiente → se suelta el archivo
        }
        catch { return null; }
    }

    /// <summary>Dibuja el ticket en <paramref name="w" /> unidades de ancho.
    /// Devuelve el alto total usado.</summary>
    private float Dibujar(Graphics g, float w, DatosTicket d, Bitmap? logo, string? leyenda, bool marcaValsarix)
    {
        var ctr = new StringFormat { Alignment = StringAlignment.Center };
        var izq = new StringFormat { Alignment = StringAlignment.Near };
        var der = new StringFormat { Alignment = StringAlignment.Far };
        // There are 6 units of padding on each side, and text rectangles start at x = 6.
        var cw = w - 12;
        float y = MargenSup;

        void Centro(string txt, Font f)
        {
            if (string.IsNullOrWhiteSpace(txt)) return;
            g.DrawString(txt, f, Brushes.Black, new RectangleF(6, y, cw, 500), ctr);
            // The height is measured at the wrapped width so that long lines push the following
            // content down correctly.
            y += g.MeasureString(txt, f, (int)cw).Height;
        }
        void Izq(string txt, Font f)
        {
            g.DrawString(txt, f, Brushes.Black, new RectangleF(6, y, cw, 500), izq);
            y += g.MeasureString(txt, f, (int)cw).Height + 2;
        }
        void Fila(string a, string b, Font fi, Font fd)
        {
            // Both columns share the taller height, so the next row does not overlap the larger
            // font.
            var h = Math.Max(g.MeasureString(a, fi).Height, g.MeasureString(b, fd).Height);
            g.DrawString(a, fi, Brushes.Black, new RectangleF(6, y, cw, h + 4), izq);
            g.DrawString(b, fd, Brushes.Black, new RectangleF(6, y, cw, h + 4), der);
            y += h + 2;
        }

        using var fTit = new Font("Arial", 11, FontStyle.Bold);
        using var fTxt = new Font("Arial", 7.5f);
        using var fMono = new Font("Consolas", 7.5f);
        using var fMon = new Font("Arial", 9, FontStyle.Bold);
        using var fTot = new Font("Arial", 13, FontStyle.Bold);
        using var fMarca = new Font("Arial", 6.5f, FontStyle.Italic);

        // —— logo (opcional, arriba del nombre del negocio) ——
        // Centrado, hasta 110 de ancho, conservando la proporción.
        if (logo is not null)
        {
            // The logo is capped at 110 units but kept 10 units away from each edge on narrow
            // paper.
            var lw = Math.Min(110f, w - 20f);
            // The aspect ratio is kept; a 200×100 logo drawn at 110 wide becomes 55 high.
            var lh = lw * logo.Height / logo.Width;
            g.DrawImage(logo, (w - lw) / 2f, y, lw, lh);
            y += lh + 4;
        }
        Centro(Negocio.Nombre, fTit);
        y += 3;
        // Empty fields such as a missing RFC are skipped by Centro and take no vertical space.
        foreach (var ln in new[] { Negocio.Direccion, Negocio.Telefono, Negocio.Correo, Rfc() })
            Centro(ln, fTxt);

        y += 4; Centro(Sep, fTxt); y += 2;
        Centro("COMPROBANTE DE PAGO", fMon); y += 2;
        Centro("Folio " + d.Folio, fMono);
        Centro(d.Fecha.ToString("yyyy-MM-dd HH:mm"), fMono);
        y += 2; Centro(Sep, fTxt); y += 4;

        if (!string.IsNullOrWhiteSpace(d.Socio)) Izq("Socio: " + d.Socio, fTxt);
        // When Items is null or empty, only the concept line is printed.
        if (d.Items?.Count > 0)
        {
            // Renglones del cobro en orden, con cantidad, precio unitario e importe.
            foreach (var it in d.Items)
            {
                Izq(it.Nombre, fTxt);
                Fila($"   {it.Cantidad} x {it.PrecioUnit:C2}", it.Importe.ToString("C2"), fMono, fTxt);
            }
            y += 2; Centro(Sep, fTxt); y += 2;
        }
        else
        {
            Izq("Concepto: " + d.Concepto, fTxt);
        }
        Izq("Método: " + d.Metodo, fTxt);
        if (d.VigenciaHasta is { } v) Izq("Vigencia hasta: " + v.ToString("dd/MM/yyyy"), fTxt);

        y += 6;
        Centro($"TOTAL: {d.Monto:C2}", fTot);
        y += 6; Centro(Sep, fTxt); y += 4;

        if (!string.IsNullOrWhiteSpace(leyenda))
        {
            Centro(leyenda, fTxt);
            y += 4;
        }

        // Marca al pie, en gris, si está activa.
        if (marcaValsarix)
        {
            using var gris = new SolidBrush(Color.FromArgb(105, 105, 105));
            g.DrawString(MarcaValsarixTexto, fMarca, gris, new RectangleF(6, y, cw, 500), ctr);
            y += g.MeasureString(MarcaValsarixTexto, fMarca, (int)cw).Height + 4;
        }

        // The returned y is the content height without the bottom margin; callers add MargenInf.
        return y;
    }

    /// <summary>Renglón "RFC: ..." del encabezado; vacío si el negocio no tiene RFC.</summary>
    private static string Rfc()
    {
        if (!string.IsNullOrWhiteSpace(Negocio.Rfc)) return "RFC: " + Negocio.Rfc;
        return "";
    }
}
