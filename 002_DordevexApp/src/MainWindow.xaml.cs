using System.Windows;
using System.Windows.Controls;
using Dordevex.App.Views;
using Dordevex.Data;

namespace Dordevex.App;

/// <summary>
/// Ventana principal: menú lateral y un área de contenido. El dueño ve todas las pantallas; la
/// recepción, las del día a día.
/// </summary>
public partial class MainWindow : Window
{
    private sealed record Seccion(string Titulo, Func<UIElement> Crear);

    private string? _actual;

    public MainWindow()
    {
        InitializeComponent();
        UsuarioText.Text = $"{AppSession.Current?.Nombre} · {(AppSession.IsAdmin ? "Dueño" : "Recepción")}";
        RefrescarMarca();
        Negocio.Cambiado += RefrescarMarca;
        Modulos.Cambiado += ConstruirMenu;
        Closed += (_, _) => { Negocio.Cambiado -= RefrescarMarca; Modulos.Cambiado -= ConstruirMenu; };
        ConstruirMenu();
        var primera = Secciones().FirstOrDefault();
        if (primera is not null) Abrir(primera);
    }

    /// <summary>Las pantallas que ve el usuario de la sesión, en el orden del menú.</summary>
    private IEnumerable<Seccion> Secciones()
    {
        yield return new("Por cobrar", () => new PorCobrarView());
        if (!AppSession.IsAdmin) yield break;
        yield return new("Reportes", () => new DashboardView());
        yield return new("Planes", () => new PlanesView());
        yield return new("Productos", () => new ProductosView());
        yield return new("Correcciones", () => new CorreccionesView());
        yield return new("Respaldo", () => new RespaldoView());
        yield return new("Negocio", () => new NegocioView());
    }

    /// <summary>Rehace los botones del menú (al abrir una pantalla y cuando cambia un módulo).</summary>
    private void ConstruirMenu()
    {
        MenuHost.Children.Clear();
        foreach (var s in Secciones())
        {
            var b = new Button
            {
                Content = s.Titulo, Style = (Style)FindResource("FilaClicable"),
                Foreground = (System.Windows.Media.Brush)FindResource(s.Titulo == _actual ? "Accent" : "Text"),
                FontSize = 15, Margin = new Thickness(0, 0, 0, 2),
            };
            b.Click += (_, _) => Abrir(s);
            MenuHost.Children.Add(b);
        }
    }

    private void Abrir(Seccion s)
    {
        _actual = s.Titulo;
        Title = $"{Negocio.Nombre} · {s.Titulo}";
        Contenido.Content = s.Crear();
        ConstruirMenu();
    }

    private void RefrescarMarca() => NegocioText.Text = Negocio.Nombre;

    private void Salir(object sender, RoutedEventArgs e) => Close();
}
