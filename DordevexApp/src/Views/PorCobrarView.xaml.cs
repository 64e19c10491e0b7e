using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dordevex.Data;

namespace Dordevex.App.Views;

public partial class PorCobrarView : UserControl
{
    /// <summary>
    /// Se dispara con el Id del socio cuya fila pidió cobrar.
    /// </summary>
    public event EventHandler<long>? Cobrar;

    /// <summary>
    /// One row of the list, with the text and colours already prepared so the template only binds.
    /// </summary>
    public sealed class Fila
    {
        public long SocioId { get; init; }
        public string Nombre { get; init; } = "";
        public string Telefono { get; init; } = "";
        public string PlanTexto { get; init; } = "";
        public string EstadoTexto { get; init; } = "";
        public Brush EstadoBrush { get; init; } = Brushes.Gray;
        // Fondo del indicador: el mismo color al 12%.
        public Brush EstadoBg { get; init; } = Brushes.Transparent;
    }

    public PorCobrarView()
    {
        InitializeComponent();
        // La base solo existe en runtime (en el diseñador no hay Db).
        if (App.Db != null) Cargar();
    }

    private void Actualizar(object sender, RoutedEventArgs e) { if (App.Db != null) Cargar(); }

    private void Cargar()
    {
        // The "Danger" and "Warn" resources must be SolidColorBrush, because their Color is reused
        // to build the badge background.
        var danger = ((SolidColorBrush)Application.Current.Resources["Danger"]).Color;
        var warn = ((SolidColorBrush)Application.Current.Resources["Warn"]).Color;
        var filas = new ReporteRepository(App.Db)
            .PorCobrar(7, 300)
            .Select(s =>
            {
                // Rojo: ya venció (incluye el día exacto). Ámbar: aún vigente pero vence pronto.
                var colorDias = s.DiasVencido >= 0 ? danger : warn;
                return new Fila
                {
                    SocioId = s.SocioId, Nombre = s.Nombre,
                    Telefono = string.IsNullOrWhiteSpace(s.Telefono) ? "sin teléfono" : s.Telefono,
                    PlanTexto = string.IsNullOrWhiteSpace(s.Plan) ? "" : "· " + s.Plan,
                    EstadoTexto = EstadoDias(s.DiasVencido),
                    EstadoBrush = new SolidColorBrush(colorDias),
                    EstadoBg = new SolidColorBrush(Color.FromArgb(30, colorDias.R, colorDias.G, colorDias.B)),
                };
            })
            .ToList();

        Lista.ItemsSource = filas;
        // The subtitle and the empty panel both depend on the count, so they are updated together
        // on every load.
        Subtitulo.Text = filas.Count == 0
            ? "Socios con membresía vencida o por vencer. Cóbrales cuando lleguen."
            : $"{filas.Count} socio(s) por cobrar · del más vencido al que está por vencer.";
        VacioPanel.Visibility = filas.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // DiasVencido < 0 = días que FALTAN para vencer; 0 = vence hoy; > 0 = ya venció.
    private static string EstadoDias(int dias) => dias switch
    {
        > 0 => $"Venció hace {dias} d",
        0 => "Vence hoy",
        _ => $"Vence en {-dias} d",
    };

    private void CobrarClick(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is the row from the template, and a click from any other
        // element is ignored.
        if ((sender as FrameworkElement)?.DataContext is Fila f)
            Cobrar?.Invoke(this, f.SocioId);
    }
}
