using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OpenCvSharp;

namespace Dordevex.App;

/// <summary>
/// Imagen en vivo de la primera cámara (OpenCvSharp); "Tomar foto" la guarda en un archivo y
/// deja su ruta en <see cref="FotoPath"/>.
/// </summary>
public partial class CamaraWindow : System.Windows.Window
{
    private readonly DispatcherTimer _cuadros = new() { Interval = TimeSpan.FromMilliseconds(66) };
    private VideoCapture? _camara;
    // Se crea dentro del try: sin el nativo de OpenCV, crear un Mat ya lanza.
    private Mat? _cuadro;

    /// <summary>Ruta de la foto tomada; null si no se tomó.</summary>
    public string? FotoPath { get; private set; }

    public CamaraWindow()
    {
        InitializeComponent();
        try
        {
            _cuadro = new Mat();
            _camara = new VideoCapture(0);
            if (!_camara.IsOpened()) throw new InvalidOperationException("la cámara no respondió");
            _cuadros.Tick += (_, _) => MostrarCuadro();
            _cuadros.Start();
        }
        catch (Exception ex)
        {
            _camara?.Dispose();
            _camara = null;
            BtnTomar.IsEnabled = false;
            MsgText.Text = "No se pudo abrir la cámara (" + ex.Message + "). Revisa que esté conectada y que otro programa no la esté usando, o elige una foto del equipo.";
        }
        Closed += (_, _) => { _cuadros.Stop(); _camara?.Dispose(); _cuadro?.Dispose(); };
    }

    private void MostrarCuadro()
    {
        if (_camara is null || _cuadro is null || !_camara.Read(_cuadro) || _cuadro.Empty()) return;
        var img = new BitmapImage();
        img.BeginInit();
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.StreamSource = new MemoryStream(_cuadro.ImEncode(".bmp"));
        img.EndInit();
        VistaImg.Source = img;
    }

    private void Tomar(object sender, RoutedEventArgs e)
    {
        if (_cuadro is null || _cuadro.Empty()) { MsgText.Text = "Aún no llega imagen de la cámara."; return; }
        var ruta = Path.Combine(Path.GetTempPath(), $"dordevex_foto_{Guid.NewGuid():N}.jpg");
        Cv2.ImWrite(ruta, _cuadro);
        FotoPath = ruta;
        DialogResult = true;
    }
}
