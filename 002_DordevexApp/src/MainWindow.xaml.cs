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
        Loaded += (_, _) => AbrirPantallaSocio();
    }

    /// <summary>Las pantallas que ve el usuario de la sesión, en el orden del menú.</summary>
    private IEnumerable<Seccion> Secciones()
    {
        var dueno = AppSession.IsAdmin;
        var config = new ConfigRepository(App.Db);
        // Recepción ve el lector y las credenciales solo si el dueño lo permitió.
        bool Permitido(string clave) => dueno || config.Get(clave) == "1";

        yield return new("Acceso", () => new AccesoView());
        yield return new("Por cobrar", () => new PorCobrarView());
        if (Permitido("perm.recepcion_lector")) yield return new("Lector", () => new LectorView());
        if (!dueno) yield break;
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

    /// <summary>
    /// La pantalla del socio muestra cada acceso evaluado: ocupa el segundo monitor si lo hay;
    /// si no, se abre como ventana normal detrás de la principal.
    /// </summary>
    private void AbrirPantallaSocio()
    {
        var pantalla = new PantallaSocioWindow { Title = "Pantalla del socio", Width = 1280, Height = 800, ShowActivated = false };
        pantalla.SetResourceReference(BackgroundProperty, "Bg");
        if (SystemParameters.VirtualScreenWidth > SystemParameters.PrimaryScreenWidth)
        {
            pantalla.WindowStartupLocation = WindowStartupLocation.Manual;
            pantalla.WindowStyle = WindowStyle.None;
            pantalla.Left = SystemParameters.PrimaryScreenWidth;
            pantalla.Top = 0;
            pantalla.Loaded += (_, _) => pantalla.WindowState = WindowState.Maximized;
        }
        Closed += (_, _) => pantalla.Close();
        pantalla.Show();
    }

    private void RefrescarMarca() => NegocioText.Text = Negocio.Nombre;

    private void Salir(object sender, RoutedEventArgs e) => Close();
}
