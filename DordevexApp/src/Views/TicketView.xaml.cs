/*
 * Edits the ticket printing settings and shows a preview image of a sample ticket. The constructor
 * loads the current values from TicketPrinter and ConfigRepository. Each option change then calls
 * Refrescar, which renders a PNG through TicketPrinter.GuardarMuestraPng from the on-screen values
 * before anything is saved. Guardar writes every option under its config key and refreshes the
 * preview.
 */
using System.Drawing.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Dordevex.Data;

namespace Dordevex.App.Views;

/// <summary>Ajustes del ticket que lee <see cref="TicketPrinter"/>, con su vista previa.</summary>
public partial class TicketView : UserControl
{
    /// <summary>
    /// Placeholder entry at the top of the printer list; it is saved as an empty printer name.
    /// </summary>
    private const string Predeterminada = "(predeterminada del sistema)";
    /// <summary>
    /// True while the constructor fills the controls, so their change events do not redraw the
    /// preview before every value is set.
    /// </summary>
    private bool _cargando = true;

    public TicketView()
    {
        InitializeComponent();
        var cfg = new ConfigRepository(App.Db);
        var tp = new TicketPrinter(App.Db);
        ChkImprimir.IsChecked = tp.Activo;
        ChkCajon.IsChecked = tp.CajonActivo;
        ChkMarca.IsChecked = tp.MarcaValsarix;
        var impresoras = Impresoras();
        CmbImpresora.ItemsSource = new[] { Predeterminada }.Concat(impresoras).ToList();
        // Matches the configured printer ignoring case; if it is not among the installed printers,
        // the placeholder is selected.
        CmbImpresora.SelectedItem = impresoras.FirstOrDefault(p => p.Equals(tp.ImpresoraConfigurada, StringComparison.OrdinalIgnoreCase))
                                    ?? Predeterminada;
        // Only a stored "80" selects the 80 mm width; anything else, including no value, means 58
        // mm.
        CmbAncho.SelectedIndex = cfg.Get("ticket.ancho_mm") == "80" ? 1 : 0;
        TxtLeyenda.Text = cfg.Get("ticket.leyenda") ?? TicketPrinter.LeyendaDefault;
        _cargando = false;
        Refrescar();
    }

    private static IEnumerable<string> Impresoras()
    {
        // If the printer list cannot be read, an empty list leaves only the placeholder.
        try { return PrinterSettings.InstalledPrinters.Cast<string>().ToList(); }
        catch (Exception) { return Array.Empty<string>(); }
    }

    private int AnchoMm => CmbAncho.SelectedIndex == 1 ? 80 : 58;

    private void CambioOpcion(object sender, RoutedEventArgs e) { if (!_cargando) Refrescar(); }

    private void VistaPrevia(object sender, RoutedEventArgs e) => Refrescar();

    /// <summary>Aviso de impresora y vista previa con lo que está en pantalla (aún sin guardar).</summary>
    private void Refrescar()
    {
        AvisoText.Text = ChkImprimir.IsChecked == true && Equals(CmbImpresora.SelectedItem, Predeterminada)
            ? "No elegiste impresora: los tickets saldrán en la impresora predeterminada del sistema."
            : "";
        try
        {
            var png = new TicketPrinter(App.Db).GuardarMuestraPng(TicketPrinter.Muestra(), AnchoMm,
                TxtLeyenda.Text, ChkMarca.IsChecked == true, 2);
            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            // OnLoad with IgnoreImageCache reads the file completely and bypasses WPF's image
            // cache, so each regenerated PNG is shown instead of a cached copy.
            img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            img.UriSource = new Uri(png);
            img.EndInit();
            PreviewImg.Source = img;
        }
        catch (Exception ex) { Msg("No se pudo generar la vista previa: " + ex.Message, false); }
    }

    private void Guardar(object sender, RoutedEventArgs e)
    {
        var cfg = new ConfigRepository(App.Db);
        cfg.Set("ticket.imprimir", ChkImprimir.IsChecked == true ? "1" : "0");
        cfg.Set("ticket.cajon", ChkCajon.IsChecked == true ? "1" : "0");
        // The placeholder or no selection stores an empty string, which the warning text treats as
        // the system default printer.
        cfg.Set("ticket.impresora", CmbImpresora.SelectedItem as string is { } p && p != Predeterminada ? p : "");
        cfg.Set("ticket.ancho_mm", AnchoMm.ToString());
        cfg.Set("ticket.leyenda", TxtLeyenda.Text.Trim());
        cfg.Set("marca_valsarix_ticket", ChkMarca.IsChecked == true ? "1" : "0");
        Msg("✔ Ajustes del ticket guardados.", true);
        Refrescar();
    }

    private void Msg(string texto, bool ok)
    {
        MsgText.Foreground = (System.Windows.Media.Brush)Application.Current.Resources[ok ? "Ok" : "Danger"];
        MsgText.Text = texto;
    }
}
