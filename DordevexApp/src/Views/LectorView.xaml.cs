/*
 * Configures the card readers and shows the result of each card read while the view is on screen.
 * Settings are read from ConfigRepository as "1"/"0" strings and written back the same way by
 * Guardar. Guardar then starts or stops the serial reader and the keyboard reader at once. While
 * the view is loaded, OnUid receives each read through Lector and looks the member up by card or
 * code. OnCrudo shows the raw line alongside it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dordevex.Data;

namespace Dordevex.App.Views
{
    public partial class LectorView : UserControl
    {
        public LectorView()
        {
            InitializeComponent();

            var config = new ConfigRepository(App.Db);
            // Only the exact string "1" ticks a box. A missing or any other value leaves it
            // unchecked.
            ChkActivo.IsChecked = config.Get("lector.activo") == "1";
            ChkTeclado.IsChecked = config.Get("lector.teclado") == "1";
            ChkSimulador.IsChecked = config.Get("demo.simulador") == "1";
            // The saved port is passed in so it is reselected if the system still lists it.
            CargarPuertos(config.Get("lector.puerto"));

            // El registro de recepción por lector es decisión del dueño: el control de permisos
            // (relacionar una tarjeta con un socio) no se entrega solo por abrir esta pantalla.
            if (AppSession.IsAdmin)
            {
                // The checkbox is shown and loaded only for admins.
                ChkPermRecepcion.Visibility = Visibility.Visible;
                ChkPermRecepcion.IsChecked = config.Get("perm.recepcion_lector") == "1";
            }

            if (LectorSerial.Activo)
            {
                UltimoText.Text = "…";
                SocioText.Text = $"Lector activo en {LectorSerial.PuertoActual}. Acerca una tarjeta.";
            }

            // Attaching on Loaded and detaching on Unloaded keeps the events from updating a view
            // that has left the screen. Each new load attaches them again.
            Loaded += (_, _) => { Lector.Empujar(OnUid); Lector.LineaCruda += OnCrudo; };
            Unloaded += (_, _) => { Lector.Quitar(OnUid); Lector.LineaCruda -= OnCrudo; };
        }

        private void OnCrudo(string linea) => CrudoText.Text = linea;

        private void CambioPermRecepcion(object sender, RoutedEventArgs e)
        {
            // This is the only handler here that checks App.Db for null.
            if (App.Db == null) return;
            new ConfigRepository(App.Db).Set("perm.recepcion_lector", ChkPermRecepcion.IsChecked == true ? "1" : "0");
        }

        private void CargarPuertos(string? seleccionado)
        {
            CmbPuerto.ItemsSource = LectorSerial.Puertos();
            // The cast assumes Puertos returns a string array. An unknown saved port falls back to
            // the first entry, and an empty list leaves nothing selected.
            if (!string.IsNullOrEmpty(seleccionado) &&
                ((string[])CmbPuerto.ItemsSource).Contains(seleccionado))
                CmbPuerto.SelectedItem = seleccionado;
            else if (CmbPuerto.Items.Count > 0)
                CmbPuerto.SelectedIndex = 0;
        }

        private void RefrescarPuertos(object sender, RoutedEventArgs e)
            => CargarPuertos(CmbPuerto.SelectedItem as string);

        private void Guardar(object sender, RoutedEventArgs e)
        {
            bool activo = ChkActivo.IsChecked == true;
            bool teclado = ChkTeclado.IsChecked == true;
            string puerto = CmbPuerto.SelectedItem as string ?? "";

            var config = new ConfigRepository(App.Db);
            // All four settings are saved before any reader is started, so they persist even when
            // opening the port fails.
            config.Set("lector.activo", activo ? "1" : "0");
            config.Set("lector.puerto", puerto);
            config.Set("lector.teclado", teclado ? "1" : "0");
            config.Set("demo.simulador", ChkSimulador.IsChecked == true ? "1" : "0");

            // Lector USB (teclado HID): arranca/detiene al instante, no necesita reinicio.
            if (teclado) LectorTeclado.Iniciar(); else LectorTeclado.Detener();

            if (activo)
            {
                // Returning here leaves the serial reader as it was, although the keyboard reader
                // has already been switched.
                if (string.IsNullOrEmpty(puerto))
                {
                    Msg("Elige el puerto del lector de Valsarix.", false);
                    return;
                }
                // El lector se mantiene activo aunque se caiga el cable (reintenta cada 5 s).
                string? error = LectorSerial.Iniciar(puerto, 115200);
                if (error != null)
                {
                    Msg($"No se pudo abrir {puerto}: {error}\n" +
                        $"Seguiré reintentando solo cada 5 s (si tienes el lector abierto en otro programa, ciérralo).", false);
                    return;
                }
                Msg($"✔ Guardado. Lector de Valsarix activo en {puerto}. Acerca una tarjeta para probar.", true);
                return;
            }

            // When the cable reader is off, the serial reader is always stopped. The message then
            // depends only on the keyboard option.
            LectorSerial.Detener();
            Msg(teclado
                ? "✔ Guardado. Lector de otras marcas (USB) activo. Acerca una tarjeta para probar."
                : "Lector desactivado.", true);
        }

        // Secuencia visual pensada para que el dueño diga "sí, los LEDs están bien conectados":
        // verde de inmediato y, a los 3 segundos, rojo. Así no depende de acertar un solo
        // destello fugaz, y si no pasa nada de verdad sabe que hay que revisar el cable.
        private void ProbarLeds(object sender, RoutedEventArgs e)
        {
            // The LED test needs the serial reader to be running.
            if (!LectorSerial.Activo)
            {
                Msg("Primero activa y guarda el lector por cable (los LEDs viajan por ese puerto).", false);
                return;
            }
            LectorSerial.Responder("OK");
            Msg("Debe encender el VERDE… enseguida el ROJO.", true);

            // Each click creates its own timer, which stops itself on the first tick, so "NO" is
            // sent once three seconds after "OK".
            var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            t.Tick += (_, _) =>
            {
                t.Stop();
                LectorSerial.Responder("NO");
                Msg("✔ Si viste verde y luego rojo, los LEDs están bien conectados.", true);
            };
            t.Start();
        }

        private void OnUid(string uid)
        {
            UltimoText.Text = uid;
            // The same lookup accepts a card UID or a member code. Unknown cards get the "Warn"
            // brush and a hint to assign them.
            var socio = new SocioRepository(App.Db).BuscarPorTarjetaOCodigo(uid);
            if (socio == null)
            {
                SocioText.Foreground = (System.Windows.Media.Brush)Application.Current.Resources["Warn"];
                SocioText.Text = "Tarjeta NO registrada — asígnala a un socio al darlo de alta.";
            }
            else
            {
                SocioText.Foreground = (System.Windows.Media.Brush)Application.Current.Resources["Ok"];
                SocioText.Text = "Socio: " + socio.NombreCompleto;
            }
        }

        private void Msg(string text, bool ok)
        {
            MsgText.Foreground = (System.Windows.Media.Brush)Application.Current.Resources[ok ? "Ok" : "Danger"];
            MsgText.Text = text;
        }
    }
}
