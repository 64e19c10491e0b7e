using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using QRCoder;

namespace Dordevex.App;

/// <summary>
/// Credenciales de socios y empleados (tamaño tarjeta, 85.6 × 54 mm) dibujadas con System.Drawing,
/// con el QR de su código. El anverso lleva el negocio, la foto o las iniciales, el nombre, el
/// distintivo y el QR; el reverso, el QR grande, el código y la nota. A una cara se imprime solo
/// el anverso; a doble cara, anverso y reverso lado a lado para doblar.
/// </summary>
public sealed class CredencialPrinter
{
    public sealed record DatosCredencial(string Nombre, string Codigo, string? FotoPath, string? Puesto = null);

    // Tarjeta en centésimas de pulgada (la unidad de la impresión) y hoja carta.
    private const float Ancho = 337f, Alto = 212.5f, Separacion = 20f;
    private const float HojaAncho = 850f, HojaAlto = 1100f;
    private const string Nota = "Presenta esta credencial al entrar. Es personal e intransferible.";

    public static DatosCredencial Muestra() => new("ANA SOFÍA MÁRQUEZ", "A1B2C3D4E5", null);

    /// <summary>Credenciales por hoja carta: 2 × 4 a una cara; a doble cara cada renglón lleva una tarjeta abierta.</summary>
    public static int PorHoja(bool dobleCara) => dobleCara ? 4 : 8;

    /// <summary>PNG de una cara (anverso o reverso) de la credencial; devuelve su ruta.</summary>
    public string GuardarMuestraPng(DatosCredencial datos, PlantillaCredencial plantilla, bool anverso, int escala = 3)
    {
        using var logo = TicketPrinter.CargarLogo();
        using var bmp = new Bitmap((int)Math.Ceiling(Ancho * escala), (int)Math.Ceiling(Alto * escala));
        using (var g = Graphics.FromImage(bmp))
        {
            Preparar(g);
            g.Clear(Color.White);
            g.ScaleTransform(escala, escala);
            Dibujar(g, 0, 0, datos, plantilla, anverso, logo);
        }
        var ruta = Path.Combine(Path.GetTempPath(), $"dordevex_credencial_{(anverso ? "anverso" : "reverso")}.png");
        bmp.Save(ruta, ImageFormat.Png);
        return ruta;
    }

    /// <summary>Imprime las credenciales en hojas carta en la impresora dada (null = la predeterminada).</summary>
    public void Imprimir(IEnumerable<DatosCredencial> datos, PlantillaCredencial plantilla, bool dobleCara, string? impresora)
    {
        var lista = datos.ToList();
        if (lista.Count == 0) return;
        using var logo = TicketPrinter.CargarLogo();
        using var doc = new PrintDocument { DocumentName = "Credenciales" };
        if (!string.IsNullOrWhiteSpace(impresora)) doc.PrinterSettings.PrinterName = impresora;
        doc.DefaultPageSettings.PaperSize = new PaperSize("Carta", (int)HojaAncho, (int)HojaAlto);
        doc.OriginAtMargins = false;

        var porHoja = PorHoja(dobleCara);
        var margenX = (HojaAncho - 2 * Ancho - (dobleCara ? 0 : Separacion)) / 2;
        var margenY = (HojaAlto - 4 * Alto - 3 * Separacion) / 2;
        int siguiente = 0;
        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            Preparar(g);
            for (int i = 0; i < porHoja && siguiente < lista.Count; i++, siguiente++)
            {
                var fila = dobleCara ? i : i / 2;
                var y = margenY + fila * (Alto + Separacion);
                if (dobleCara)
                {
                    // Anverso y reverso juntos: se recorta el contorno y se dobla por la línea.
                    Dibujar(g, margenX, y, lista[siguiente], plantilla, true, logo);
                    Dibujar(g, margenX + Ancho, y, lista[siguiente], plantilla, false, logo);
                    using var pluma = new Pen(Color.Gray, 0.5f) { DashStyle = DashStyle.Dash };
                    g.DrawLine(pluma, margenX + Ancho, y, margenX + Ancho, y + Alto);
                }
                else Dibujar(g, margenX + (i % 2) * (Ancho + Separacion), y, lista[siguiente], plantilla, true, logo);
            }
            e.HasMorePages = siguiente < lista.Count;
        };
        doc.Print();
    }

    /// <summary>El QR de un texto como imagen (módulos negros sobre blanco).</summary>
    internal static Bitmap Qr(string texto)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(texto, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data).GetGraphic(10);
        using var ms = new MemoryStream(png);
        using var src = new Bitmap(ms);
        return new Bitmap(src);
    }

    internal static void Preparar(Graphics g)
    {
        g.PageUnit = GraphicsUnit.Display;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        g.InterpolationMode = InterpolationMode.NearestNeighbor;   // el QR queda nítido
    }

    /// <summary>Texto en un rectángulo, con la letra más grande (de <paramref name="maxPt"/> hacia abajo) que cabe.</summary>
    internal static void TextoAjustado(Graphics g, string texto, RectangleF r, float maxPt, Brush color, StringFormat? formato = null)
    {
        var tam = maxPt;
        Font fuente;
        while (true)
        {
            fuente = new Font("Segoe UI", tam, FontStyle.Bold, GraphicsUnit.Point);
            if (tam <= 5 || g.MeasureString(texto, fuente, (int)r.Width, formato).Height <= r.Height) break;
            fuente.Dispose();
            tam -= 0.5f;
        }
        using (fuente) g.DrawString(texto, fuente, color, r, formato);
    }

    private static void Dibujar(Graphics g, float x, float y, DatosCredencial d, PlantillaCredencial plantilla, bool anverso, Bitmap? logo)
    {
        var estado = g.Save();
        g.TranslateTransform(x, y);
        var acento = plantilla == PlantillaCredencial.Color ? Color.FromArgb(0x8B, 0x7C, 0xF6) : Color.Black;
        using var brochaAcento = new SolidBrush(acento);
        using var tinta = new SolidBrush(plantilla == PlantillaCredencial.Color ? Color.FromArgb(0x3A, 0x33, 0x57) : Color.Black);
        using var gris = new SolidBrush(Color.FromArgb(0x6B, 0x65, 0x85));

        g.FillRectangle(Brushes.White, 0, 0, Ancho, Alto);
        // Banda superior: logo y nombre del negocio.
        g.FillRectangle(brochaAcento, 0, 0, Ancho, 40);
        var xMarca = 10f;
        if (logo is not null)
        {
            var w = 30f * logo.Width / Math.Max(1, logo.Height);
            g.DrawImage(logo, 8, 5, w, 30);
            xMarca = 14 + w;
        }
        TextoAjustado(g, Negocio.Nombre, new RectangleF(xMarca, 6, Ancho - xMarca - 8, 30), 12, Brushes.White,
            new StringFormat { LineAlignment = StringAlignment.Center });

        using var qr = Qr(d.Codigo);
        using var mono = new Font("Consolas", 7, FontStyle.Bold, GraphicsUnit.Point);
        var centro = new StringFormat { Alignment = StringAlignment.Center };
        if (anverso)
        {
            DibujarFoto(g, d, new RectangleF(12, 52, 78, 96), brochaAcento);
            // El nombre ocupa el hueco entre la foto y el QR y se achica para no taparlo.
            TextoAjustado(g, d.Nombre, new RectangleF(98, 54, 120, 62), 13, tinta);
            var distintivo = string.IsNullOrWhiteSpace(d.Puesto) ? "SOCIO" : d.Puesto.Trim().ToUpperInvariant();
            using (var fBadge = new Font("Segoe UI", 7, FontStyle.Bold, GraphicsUnit.Point))
            {
                var tamBadge = g.MeasureString(distintivo, fBadge);
                g.FillRectangle(brochaAcento, 98, 122, Math.Min(120, tamBadge.Width + 10), tamBadge.Height + 4);
                g.DrawString(distintivo, fBadge, Brushes.White, new RectangleF(103, 124, 115, tamBadge.Height));
            }
            g.DrawImage(qr, 226, 50, 100, 100);
            g.DrawString(d.Codigo, mono, tinta, new RectangleF(220, 152, 112, 14), centro);
            g.FillRectangle(brochaAcento, 0, Alto - 8, Ancho, 8);
        }
        else
        {
            g.DrawImage(qr, 14, 50, 140, 140);
            using (var fEtiqueta = new Font("Segoe UI", 7, GraphicsUnit.Point)) g.DrawString("Código", fEtiqueta, gris, 166, 56);
            using (var fCodigo = new Font("Consolas", 12, FontStyle.Bold, GraphicsUnit.Point))
                g.DrawString(d.Codigo, fCodigo, tinta, 164, 68);
            TextoAjustado(g, Nota, new RectangleF(166, 96, 160, 56), 8, gris);
            var contacto = string.Join("  ·  ", new[] { Negocio.Telefono, Negocio.Direccion }.Where(s => !string.IsNullOrWhiteSpace(s)));
            TextoAjustado(g, contacto, new RectangleF(166, 156, 160, 40), 7, gris);
        }
        using (var borde = new Pen(Color.FromArgb(0xD8, 0xD3, 0xEC), 1)) g.DrawRectangle(borde, 0, 0, Ancho - 1, Alto - 1);
        g.Restore(estado);
    }

    /// <summary>La foto recortada al recuadro o, sin foto, las iniciales sobre el color de la plantilla.</summary>
    private static void DibujarFoto(Graphics g, DatosCredencial d, RectangleF r, Brush acento)
    {
        if (!string.IsNullOrEmpty(d.FotoPath) && File.Exists(d.FotoPath))
        {
            try
            {
                using var ms = new MemoryStream(File.ReadAllBytes(d.FotoPath));
                using var foto = Image.FromStream(ms);
                // Recorte centrado que llena el recuadro sin deformar la foto.
                var escala = Math.Max(r.Width / foto.Width, r.Height / foto.Height);
                var src = new RectangleF((foto.Width - r.Width / escala) / 2, (foto.Height - r.Height / escala) / 2,
                                         r.Width / escala, r.Height / escala);
                var modo = g.InterpolationMode;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(foto, r, src, GraphicsUnit.Pixel);
                g.InterpolationMode = modo;
                return;
            }
            catch (Exception) { /* foto ilegible: iniciales */ }
        }
        g.FillRectangle(acento, r);
        var iniciales = string.Concat(d.Nombre.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => p[0]))
                              .ToUpperInvariant();
        using var f = new Font("Segoe UI", 22, FontStyle.Bold, GraphicsUnit.Point);
        g.DrawString(iniciales.Length == 0 ? "?" : iniciales, f, Brushes.White, r,
            new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
    }
}
