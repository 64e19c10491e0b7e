/*
 * Lets the owner pick a theme and an optional accent color; each change goes through Tema.Aplicar
 * and is persisted with Tema.Guardar at once.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dordevex.App.Views;

/// <summary>Tema y color de acento (solo el dueño): se aplican al instante y se guardan.</summary>
public partial class AparienciaView : UserControl
{
    /// <summary>
    /// True while the constructor fills the controls, so setting SelectedItem there does not
    /// trigger an apply-and-save.
    /// </summary>
    private bool _cargando = true;

    public AparienciaView()
    {
        InitializeComponent();
        CmbTema.ItemsSource = new[] { Tema.Original, Tema.Valsarix, Tema.Claro };
        CmbTema.SelectedItem = Tema.TemaActual;
        AcentoBox.Text = Tema.AcentoCustom ?? "";
        _cargando = false;
    }

    private void CambioTema(object sender, SelectionChangedEventArgs e) { if (!_cargando) Aplicar(sender, e); }

    private void Aplicar(object sender, RoutedEventArgs e)
    {
        var acento = AcentoBox.Text.Trim();
        // An empty accent is allowed and means no custom accent; a non-empty one must pass
        // Tema.EsColor, or nothing is applied or saved.
        if (acento.Length > 0 && !Tema.EsColor(acento)) { Msg("Ese color no es válido. Escríbelo como #RRGGBB.", false); return; }
        // With no theme selected, the original theme is used.
        Tema.Aplicar(CmbTema.SelectedItem as string ?? Tema.Original, acento);
        Tema.Guardar(App.Db);
        Msg("✔ Apariencia aplicada y guardada.", true);
    }

    private void QuitarAcento(object sender, RoutedEventArgs e)
    {
        AcentoBox.Text = "";
        Aplicar(sender, e);
    }

    private void Msg(string texto, bool ok)
    {
        MsgText.Foreground = (System.Windows.Media.Brush)Application.Current.Resources[ok ? "Ok" : "Danger"];
        MsgText.Text = texto;
    }
}
