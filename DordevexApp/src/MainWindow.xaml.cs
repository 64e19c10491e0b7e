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

    private Seccion? _actual, _anterior;

    public MainWindow()
    {
        InitializeComponent();
        UsuarioText.Text = $"{AppSession.Current?.Nombre} · {(AppSession.IsAdmin ? "Dueño" : "Recepción")}";
        RefrescarMarca();
        Negocio.Cambiado += RefrescarMarca;
        Modulos.Cambiado += ConstruirMenu;
        Closed += (_, _) => { Negocio.Cambiado -= RefrescarMarca; Modulos.Cambiado -= ConstruirMenu; };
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
        yield return Cobros;
        yield return new("Venta", CrearVenta);
        yield return new("Socios", CrearSocios);
        yield return new("Nuevo socio", CrearNuevoSocio);
        yield return new("Por cobrar", CrearPorCobrar);
        if (Permitido("perm.recepcion_lector")) yield return new("Lector", () => new LectorView());
        if (Permitido("perm.recepcion_credenciales")) yield return new("Credenciales", () => new CredencialesView());
        // El checador y la asistencia solo existen con el módulo de horarios encendido.
        var horarios = Modulos.HorariosActivo(App.Db);
        if (horarios) yield return new("Checador", () => new ChecadorView());
        if (!dueno) yield break;
        if (horarios) yield return new("Asistencia", () => new AsistenciaView());
        yield return new("Reportes", () => new DashboardView());
        yield return new("Planes", () => new PlanesView());
        yield return Productos;
        yield return new("Correcciones", () => new CorreccionesView());
        yield return new("Ticket", () => new TicketView());
        yield return new("Respaldo", () => new RespaldoView());
        yield return new("Negocio", () => new NegocioView());
        yield return new("Usuarios", () => new UsuariosView());
        yield return new("Apariencia", () => new AparienciaView());
    }

    private Seccion Cobros => new("Cobros", () => CrearCobros());
    private Seccion Productos => new("Productos", () => new ProductosView());

    private CobrosView CrearCobros()
    {
        var v = new CobrosView();
        v.Cerrar += (_, _) => Volver();
        return v;
    }

    private UIElement CrearVenta()
    {
        var v = new VentaView();
        v.AbrirProductos += (_, _) => Abrir(Productos);
        return v;
    }

    private UIElement CrearNuevoSocio()
    {
        var v = new NuevoSocioView();
        v.Cerrar += (_, _) => Volver();
        return v;
    }

    private UIElement CrearSocios()
    {
        var v = new SociosView();
        v.Cobrar += (_, socioId) => CobrarA(socioId);
        v.Nuevo += (_, _) => Abrir(new("Nuevo socio", CrearNuevoSocio));
        return v;
    }

    private UIElement CrearPorCobrar()
    {
        var v = new PorCobrarView();
        v.Cobrar += (_, socioId) => CobrarA(socioId);
        return v;
    }

    /// <summary>Abre cobros con el socio ya elegido.</summary>
    private void CobrarA(long socioId)
    {
        var cobros = CrearCobros();
        Mostrar(Cobros, cobros);
        cobros.Preseleccionar(socioId);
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
                FontSize = 15, Margin = new Thickness(0, 0, 0, 2),
            };
            // Por referencia, para que siga al tema cuando Apariencia lo cambia.
            b.SetResourceReference(ForegroundProperty, s.Titulo == _actual?.Titulo ? "Accent" : "Text");
            b.Click += (_, _) => Abrir(s);
            MenuHost.Children.Add(b);
        }
    }

    private void Abrir(Seccion s) => Mostrar(s, s.Crear());

    private void Mostrar(Seccion s, UIElement vista)
    {
        if (s.Titulo != _actual?.Titulo) _anterior = _actual;
        _actual = s;
        Title = $"{Negocio.Nombre} · {s.Titulo}";
        Contenido.Content = vista;
        ConstruirMenu();
    }

    /// <summary>Regresa a la pantalla anterior (al cerrar cobros o el alta de socio).</summary>
    private void Volver()
    {
        if (_anterior is not null && _anterior.Titulo != _actual?.Titulo) Abrir(_anterior);
        else Abrir(Secciones().First());
    }

    /// <summary>
    /// La pantalla del socio muestra cada acceso evaluado: ocupa el segundo monitor si lo hay;
    /// si no, se abre como ventana normal detrás de la principal.
    /// </summary>
    private void AbrirPantallaSocio()
    {
        var pantalla = new PantallaSocioWindow { Title = "Pantalla del socio", Width = 1280, Height = 800, ShowActivated = false };
        pantalla.SetResourceReference(BackgroundProperty, "Bg");
        pantalla.SetResourceReference(ForegroundProperty, "Text");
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
