using System.Windows;
using Dordevex.Data;

namespace Dordevex.App;

/// <summary>
/// Two credential templates, one in color and one black and white.
/// </summary>
public enum PlantillaCredencial { Color, BlancoNegro }

/// <summary>
/// Arranque: base de datos, tema, datos del negocio, licencia, inicio de sesión y ventana principal.
/// </summary>
public partial class App : Application
{
    /// <summary>Días de la licencia de prueba.</summary>
    public const int DiasPrueba = 15;

    public static Database Db { get; private set; } = null!;
    public static Licencia Licencia { get; private set; } = null!;

    public static void UseDb(Database db) => Db = db;
    public static void UseLicense(Licencia licencia) => Licencia = licencia;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Mientras hay diálogos de arranque, cerrar uno no debe terminar el programa.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // --smoke: prueba de humo de la capa de servicio (reporte en %TEMP%\dordevex_smoke.txt).
        // --shot <archivo.png> [vista] [extra]: captura de una pantalla, con su propia base y licencia.
        if (e.Args.Length > 0 && e.Args[0] == "--smoke") { SmokeTest.Run(); Shutdown(); return; }
        if (e.Args.Length > 1 && e.Args[0] == "--shot")
        {
            ScreenshotTool.Run(e.Args[1], e.Args.ElementAtOrDefault(2) ?? "bienvenida", e.Args.ElementAtOrDefault(3) ?? "");
            Shutdown();
            return;
        }

        UseDb(new Database());
        Db.Initialize();
        Tema.Cargar(Db);
        Negocio.Cargar(Db);
        UseLicense(Licencia.Crear(Db.DataDir, DiasPrueba));
        if (Licencia.Vencida) new ActivacionWindow(true).ShowDialog();

        if (new LoginWindow().ShowDialog() != true) { Shutdown(); return; }
        if (new ConfigRepository(Db).Get("setup.admin_pendiente") == "1"
            && new CambiarCredencialesWindow().ShowDialog() != true)
        { Shutdown(); return; }

        IniciarLectores();
        var main = new MainWindow();
        MainWindow = main;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.Show();
    }

    /// <summary>Enciende los lectores que los ajustes lector.* dejaron activos.</summary>
    private static void IniciarLectores()
    {
        var config = new ConfigRepository(Db);
        if (config.Get("lector.teclado") == "1") LectorTeclado.Iniciar();
        if (config.Get("lector.activo") == "1" && config.Get("lector.puerto") is { Length: > 0 } puerto)
            LectorSerial.Iniciar(puerto, 115200);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        LectorSerial.Detener();
        base.OnExit(e);
    }
}
