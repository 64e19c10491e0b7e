using System.Windows;
using System.Windows.Media;

namespace Dordevex.App;

/// <summary>
/// Estado de la licencia de prueba y activación con el servidor de licencias. Se abre al arrancar
/// cuando la prueba terminó (<paramref name="vencida"/>).
/// </summary>
public partial class ActivacionWindow : Window
{
    public ActivacionWindow(bool vencida)
    {
        InitializeComponent();
        EstadoText.Text = vencida
            ? "El periodo de prueba terminó. La pantalla de acceso queda en PAUSADO y no deja pasar a nadie hasta activar la licencia."
            : App.Licencia is null
                ? "Periodo de prueba."
                : $"Periodo de prueba: quedan {App.Licencia.DiasRestantes} día(s), vence el {App.Licencia.Vence:dd/MM/yyyy}.";
    }

    private void Activar(object sender, RoutedEventArgs e)
    {
        var clave = ClaveBox.Text.Trim();
        if (clave.Length == 0) { Msg("Escribe la clave de activación."); return; }
        var error = ServidorLicencias.Activar(clave);
        if (error is not null) { Msg(error); return; }
        DialogResult = true;
    }

    private void Continuar(object sender, RoutedEventArgs e) => Close();

    private void Msg(string texto)
    {
        MsgText.Text = texto;
        MsgText.Foreground = (Brush)Application.Current.Resources["Danger"];
    }
}
