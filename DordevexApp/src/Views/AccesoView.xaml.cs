using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Dordevex.Data;

namespace Dordevex.App.Views;

/// <summary>
/// Pantalla de espera en la puerta: cada tarjeta o código del lector se busca, se evalúa, se
/// registra en la bitácora, se muestra, se avisa a la pantalla del socio y se responde al lector
/// con el LED verde o rojo. Con la prueba vencida queda en PAUSADO y no deja pasar a nadie.
/// Con el módulo de horarios, el gafete de un empleado registra su checada.
/// </summary>
public partial class AccesoView : UserControl
{
    private const string Espera = "Acerca la tarjeta o el código QR al lector.";
    private readonly DispatcherTimer _reset = new() { Interval = TimeSpan.FromSeconds(6) };

    public AccesoView()
    {
        InitializeComponent();
        _reset.Tick += (_, _) => { _reset.Stop(); Pantalla.Reset(); EstadoText.Text = Espera; };
        EstadoText.Text = Pausado
            ? "PAUSADO · El periodo de prueba terminó: no se permite ningún acceso hasta activar la licencia."
            : Espera;
        if (Pausado) EstadoText.Foreground = (System.Windows.Media.Brush)Application.Current.Resources["Danger"];
        if (App.Db != null && new ConfigRepository(App.Db).Get("demo.simulador") == "1")
            BtnSimular.Visibility = Visibility.Visible;
        Loaded += (_, _) => Lector.Empujar(OnUid);
        Unloaded += (_, _) => { Lector.Quitar(OnUid); _reset.Stop(); };
    }

    private static bool Pausado => App.Licencia?.Vencida ?? false;

    /// <summary>Muestra un resultado dado, sin bitácora ni lector (capturas de pantalla).</summary>
    public void MostrarParaCaptura(EvalAcceso e) => Pantalla.Mostrar(e);

    private void OnUid(string uid)
    {
        if (Pausado) { LectorSerial.Responder("NO"); return; }

        var socios = new SocioRepository(App.Db);
        var socio = socios.BuscarPorTarjetaOCodigo(uid);
        if (socio is null && Modulos.HorariosActivo(App.Db)
            && new EmpleadoCredencialRepository(App.Db).BuscarPorTarjetaOCodigo(uid) is { } empleado)
        {
            Checar(empleado);
            return;
        }
        EvalAcceso ev;
        if (socio is null)
        {
            ev = new EvalAcceso { Resultado = ResultadoAcceso.Desconocido, Mensaje = "Credencial no reconocida" };
            new AccesoRepository(App.Db).Registrar(null, null, ev.Resultado, uid);
        }
        else
        {
            ev = new MembresiaRepository(App.Db).Evaluar(socio.Id);
            var tipo = socios.TarjetaDe(socio.Id) == uid ? TipoCredencial.Rfid : TipoCredencial.Codigo;
            new AccesoRepository(App.Db).Registrar(socio.Id, tipo, ev.Resultado, ev.Mensaje);
        }

        Pantalla.Mostrar(ev);
        _reset.Stop();
        _reset.Start();
        AccesoBus.Publicar(ev);
        LectorSerial.Responder(ev.Permitido ? "OK" : "NO");
    }

    /// <summary>La checada del empleado, como en el checador: no va a la bitácora de accesos ni a la pantalla del socio.</summary>
    private void Checar(Empleado empleado)
    {
        var r = new ChecadaRepository(App.Db).Registrar(empleado.Id, OrigenChecada.Escaneo,
            reboteSegundos: Modulos.ReboteSegundos(App.Db), maxTurnoHoras: Modulos.MaxTurnoHoras(App.Db));
        var estado = r.Ignorada ? "YA REGISTRADA" : r.Tipo == TipoChecada.Entrada ? "ENTRADA" : "SALIDA";
        Pantalla.Reset();
        EstadoText.Text = $"{empleado.NombreCompleto}   ·   {estado}   ·   {r.Hora:HH:mm}";
        _reset.Stop();
        _reset.Start();
        LectorSerial.Responder("OK");
    }

    /// <summary>Modo demostración: una tarjeta al azar de un socio, como si la hubiera leído el lector.</summary>
    private void SimularLectura(object sender, RoutedEventArgs e)
    {
        var socios = new SocioRepository(App.Db);
        var socio = socios.Listar().OrderBy(_ => Random.Shared.Next()).FirstOrDefault();
        var dato = socio is null ? null : socios.TarjetaDe(socio.Id) ?? socios.CodigoDe(socio.Id);
        OnUid(dato ?? Guid.NewGuid().ToString("N")[..8].ToUpperInvariant());
    }
}
