using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using Dordevex.Data;

namespace Dordevex.App;

/// <summary>
/// Credencial para mandar por WhatsApp: una imagen vertical con el QR, que se deja en el
/// portapapeles mientras se abre el chat del socio (wa.me) para pegarla y enviarla.
/// </summary>
internal static class WhatsAppQr
{
    private const int Ancho = 720, Alto = 1280;

    /// <summary>PNG vertical (720 × 1280) con el negocio, el nombre, el QR y el código; devuelve su ruta.</summary>
    public static string GenerarImagenVertical(string nombre, string codigo)
    {
        using var bmp = new Bitmap(Ancho, Alto);
        using (var g = Graphics.FromImage(bmp))
        {
            CredencialPrinter.Preparar(g);
            g.Clear(Color.White);
            using var acento = new SolidBrush(Color.FromArgb(0x8B, 0x7C, 0xF6));
            using var tinta = new SolidBrush(Color.FromArgb(0x3A, 0x33, 0x57));
            var centro = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };

            g.FillRectangle(acento, 0, 0, Ancho, 200);
            var yMarca = 20f;
            using (var logo = TicketPrinter.CargarLogo())
                if (logo is not null)
                {
                    var w = 100f * logo.Width / Math.Max(1, logo.Height);
                    g.DrawImage(logo, (Ancho - w) / 2, 16, w, 100);
                    yMarca = 120;
                }
            CredencialPrinter.TextoAjustado(g, Negocio.Nombre, new RectangleF(30, yMarca, Ancho - 60, 200 - yMarca - 10), 30, Brushes.White, centro);
            CredencialPrinter.TextoAjustado(g, "Tu credencial de acceso", new RectangleF(30, 230, Ancho - 60, 50), 22, tinta, centro);
            CredencialPrinter.TextoAjustado(g, nombre, new RectangleF(30, 290, Ancho - 60, 120), 34, tinta, centro);
            using (var qr = CredencialPrinter.Qr(codigo)) g.DrawImage(qr, 110, 430, 500, 500);
            using (var mono = new Font("Consolas", 30, FontStyle.Bold, GraphicsUnit.Point))
                g.DrawString(codigo, mono, tinta, new RectangleF(0, 950, Ancho, 70), centro);
            CredencialPrinter.TextoAjustado(g, "Muestra este código en el lector al entrar.", new RectangleF(60, 1040, Ancho - 120, 100), 20, tinta, centro);
            g.FillRectangle(acento, 0, Alto - 40, Ancho, 40);
        }
        var ruta = Path.Combine(Path.GetTempPath(), $"dordevex_whatsapp_{codigo}.png");
        bmp.Save(ruta, ImageFormat.Png);
        return ruta;
    }

    /// <summary>Copia la imagen al portapapeles y abre el chat del teléfono; null si todo salió bien, o el error.</summary>
    public static string? Enviar(string telefono, string nombre, string rutaImagen)
    {
        var numero = Telefonos.ParaWhatsApp(telefono);
        if (numero is null) return "El teléfono no es válido para WhatsApp (se necesitan 10 dígitos).";
        try
        {
            System.Windows.Clipboard.SetImage(BitmapFrame.Create(new Uri(rutaImagen), BitmapCreateOptions.None, BitmapCacheOption.OnLoad));
            var texto = Uri.EscapeDataString($"Hola {nombre}, te mando tu credencial de acceso de {Negocio.Nombre}.");
            Process.Start(new ProcessStartInfo($"https://wa.me/{numero}?text={texto}") { UseShellExecute = true });
            return null;
        }
        catch (Exception ex) { return "No se pudo abrir WhatsApp: " + ex.Message; }
    }
}
