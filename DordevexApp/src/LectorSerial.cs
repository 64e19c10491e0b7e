using System.IO.Ports;
using System.Text;

namespace Dordevex.App;

/// <summary>
/// Lector por cable en un puerto COM. Cada línea recibida va a <see cref="Lector"/>. Si el puerto
/// falla o se desconecta, sigue activo y reintenta abrirlo cada 5 s.
/// </summary>
internal static class LectorSerial
{
    private static readonly object Candado = new();
    private static readonly StringBuilder Pendiente = new();
    private static SerialPort? _puerto;
    private static Timer? _reintento;
    private static int _baudios;

    /// <summary>Encendido (aunque el puerto esté reintentando).</summary>
    public static bool Activo => PuertoActual is not null;
    public static string? PuertoActual { get; private set; }

    public static string[] Puertos() => SerialPort.GetPortNames().Order().ToArray();

    /// <summary>Abre el puerto; null si abrió, o el texto del error (y queda reintentando).</summary>
    public static string? Iniciar(string puerto, int baudios)
    {
        Detener();
        lock (Candado)
        {
            PuertoActual = puerto;
            _baudios = baudios;
            _reintento = new Timer(_ => Revisar(), null, 5000, 5000);
            return Abrir();
        }
    }

    public static void Detener()
    {
        lock (Candado)
        {
            _reintento?.Dispose();
            _reintento = null;
            Cerrar();
            PuertoActual = null;
        }
    }

    /// <summary>Respuesta al lector: "OK" enciende el LED verde y "NO" el rojo.</summary>
    public static void Responder(string comando)
    {
        lock (Candado)
        {
            try { if (_puerto is { IsOpen: true }) _puerto.WriteLine(comando); }
            catch (Exception) { Cerrar(); }   // el cable se cayó: el reintento lo vuelve a abrir
        }
    }

    private static void Revisar()
    {
        lock (Candado)
        {
            if (PuertoActual is null) return;
            if (_puerto is not { IsOpen: true } || !SerialPort.GetPortNames().Contains(PuertoActual)) Abrir();
        }
    }

    private static string? Abrir()
    {
        Cerrar();
        try
        {
            var p = new SerialPort(PuertoActual!, _baudios) { NewLine = "\n" };
            p.DataReceived += AlRecibir;
            p.Open();
            _puerto = p;
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    private static void Cerrar()
    {
        try { _puerto?.Dispose(); } catch (Exception) { }
        _puerto = null;
    }

    private static void AlRecibir(object sender, SerialDataReceivedEventArgs e)
    {
        string datos;
        try { datos = ((SerialPort)sender).ReadExisting(); }
        catch (Exception) { return; }
        lock (Pendiente)
        {
            Pendiente.Append(datos);
            // Una lectura termina en salto de línea; lo que quede sin él espera al siguiente envío.
            int fin;
            while ((fin = Pendiente.ToString().IndexOfAny(new[] { '\r', '\n' })) >= 0)
            {
                var linea = Pendiente.ToString(0, fin).Trim();
                Pendiente.Remove(0, fin + 1);
                if (linea.Length > 0) Lector.Recibir(linea);
            }
        }
    }
}
