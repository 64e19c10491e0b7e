/*
 * Runs a reception check-in kiosk with three panels, a grid of employee tiles, an optional PIN pad
 * and a confirmation, and Estado shows one at a time. A tile click reloads the employee. If they
 * have a PIN, the pad collects digits into _pin and ConfirmarPin verifies them; otherwise the
 * check is recorded at once. Checar records through ChecadaRepository, MostrarConfirm shows an
 * entry, an exit or an already-recorded check, and _reset returns to the tiles after four seconds.
 * Both timers run only while the view is loaded.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Dordevex.Data;

namespace Dordevex.App.Views
{
    /// <summary>
    /// Check-in de empleados en el checador de recepción.
    /// El empleado toca su tile; si tiene PIN, lo captura en un numpad.
    /// </summary>
    public partial class ChecadorView : UserControl
    {
        /// <summary>
        /// Employee whose PIN is being typed. OnTile sets it before showing the pad, and
        /// ConfirmarPin verifies and records against it.
        /// </summary>
        private long _pinEmpleadoId;

        /// <summary>Reloj vivo. Se pausa al salir de escena para no correr en vano.</summary>
        private readonly DispatcherTimer _reloj = new() { Interval = TimeSpan.FromSeconds(1) };

        /// <summary>Confirmación visible unos segundos y vuelve a los tiles sola.</summary>
        private readonly DispatcherTimer _reset = new() { Interval = TimeSpan.FromSeconds(4) };

        /// <summary>
        /// Digits typed so far, at most eight; PinDisplay only ever shows bullets of the same
        /// length.
        /// </summary>
        private readonly StringBuilder _pin = new();

        public ChecadorView()
        {
            InitializeComponent();
            // The day name in this format follows the current culture.
            _reloj.Tick += (_, _) => RelojText.Text = DateTime.Now.ToString("dddd dd/MM · HH:mm:ss");
            _reset.Tick += (_, _) =>
            {
                _reset.Stop();
                VolverATiles();
            };
            // Setting the text now keeps the clock from being blank during the second before the
            // first tick.
            RelojText.Text = DateTime.Now.ToString("dddd dd/MM · HH:mm:ss");

            // Con App.Db listo, los tiles se arman desde el constructor; el
            // Loaded los refresca al volver a la escena.
            if (App.Db != null) Construir();
            // The constructor build plus this one can build the tiles twice on first show;
            // Construir clears TilesHost first, so no tile is duplicated.
            // A confirmation still showing when the view comes back gets its countdown again.
            Loaded += (_, _) => { _reloj.Start(); Construir(); if (PanelConfirm.Visibility == Visibility.Visible) _reset.Start(); };
            // Stopping _reset here keeps a pending confirmation from calling VolverATiles after
            // the view has left the screen; Loaded restarts it.
            Unloaded += (_, _) => { _reloj.Stop(); _reset.Stop(); };
        }

        private void Construir()
        {
            // Clearing first makes repeated calls from the constructor, Loaded and VolverATiles
            // harmless; with no database the grid stays empty.
            TilesHost.Children.Clear();
            if (App.Db == null) return;
            // The list is read again on every build, so changes made elsewhere show up the next
            // time the tiles come back.
            List<Empleado> lista = new EmpleadoRepository(App.Db).Listar(true);

            if (lista.Count == 0)
            {
                TilesHost.Children.Add(new TextBlock
                {
                    Text = "Aún no hay empleados. Agrégalos en Asistencia → Empleados.",
                    Foreground = (Brush)Application.Current.Resources["TextMuted"],
                    FontSize = 15,
                });
                return;
            }

            foreach (Empleado e in lista) TilesHost.Children.Add(Tile(e));
        }

        private Button Tile(Empleado e)
        {
            // The initials sit inside a 74-pixel border whose corner radius is half that size, 37,
            // which draws it as a full circle.
            var ini = new TextBlock
            {
                Text = Iniciales(e),
                FontSize = 30,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)Application.Current.Resources["Accent"],
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };

            var circulo = new Border
            {
                Width = 74,
                Height = 74,
                CornerRadius = new CornerRadius(37),
                Background = (Brush)Application.Current.Resources["Bg3"],
                Child = ini,
                HorizontalAlignment = HorizontalAlignment.Center,
            };

            var nombre = new TextBlock
            {
                Text = e.NombreCompleto,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)Application.Current.Resources["Text"],
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 8, 0, 0),
            };

            var puesto = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(e.Puesto) ? "Empleado" : e.Puesto,
                FontSize = 11,
                Foreground = (Brush)Application.Current.Resources["TextFaint"],
                TextAlignment = TextAlignment.Center,
            };

            var stack = new StackPanel { Margin = new Thickness(10) };
            stack.Children.Add(circulo);
            stack.Children.Add(nombre);
            stack.Children.Add(puesto);

            var b = new Button
            {
                Content = stack,
                Width = 168,
                Height = 168,
                Margin = new Thickness(8),
                Tag = e.Id,
                Style = (Style)FindResource("TileEmpleado"),
            };
            // Only the id is passed, so OnTile decides on the PIN from current data rather than
            // from what was loaded when the tile was built.
            b.Click += (_, _) => OnTile(e.Id);
            return b;
        }

        private void OnTile(long empleadoId)
        {
            if (App.Db == null) return;
            var repo = new EmpleadoRepository(App.Db);
            Empleado? e = repo.GetById(empleadoId);
            // An employee who can no longer be found makes the click do nothing.
            if (e == null) return;

            if (e.TienePin)
            {
                _pinEmpleadoId = empleadoId;
                // Each attempt starts from an empty buffer and a cleared error, and the name shows
                // whose PIN is being asked for.
                _pin.Clear();
                PinDisplay.Text = "";
                PinError.Text = "";
                PinNombre.Text = e.NombreCompleto;
                Estado(tiles: false, pin: true, confirm: false);
                return;
            }

            Checar(empleadoId);
        }

        private void Digito(object sender, RoutedEventArgs e)
        {
            if (_pin.Length >= 8) return;
            // The digit comes from the button's own caption, so each numpad button's content must
            // be the digit it enters.
            _pin.Append(((Button)sender).Content?.ToString());
            PinDisplay.Text = new string('•', _pin.Length);
            PinError.Text = "";
        }

        private void Borrar(object sender, RoutedEventArgs e)
        {
            // Backspace on an empty buffer changes nothing; the display is redrawn either way.
            if (_pin.Length > 0) _pin.Remove(_pin.Length - 1, 1);
            PinDisplay.Text = new string('•', _pin.Length);
        }

        private void ConfirmarPin(object sender, RoutedEventArgs e)
        {
            if (App.Db == null) return;
            var repo = new EmpleadoRepository(App.Db);
            // On a match the confirmation replaces the pad; on a mismatch the pad stays open with
            // an error and an empty buffer for another try.
            if (repo.VerificarPin(_pinEmpleadoId, _pin.ToString()))
            {
                Checar(_pinEmpleadoId);
                return;
            }
            PinError.Text = "PIN incorrecto";
            _pin.Clear();
            PinDisplay.Text = "";
        }

        /// <summary>
        /// Leaves _pin and _pinEmpleadoId as they are; OnTile resets both before the pad is shown
        /// again.
        /// </summary>
        private void CancelarPin(object sender, RoutedEventArgs e) => VolverATiles();

        private void Checar(long empleadoId)
        {
            // Callers check App.Db before getting here. The rebound and max-shift values come from
            // Modulos on every call, so a settings change applies to the next check-in without
            // reopening the view.
            ResultadoChecada r = new ChecadaRepository(App.Db).Registrar(
                empleadoId,
                OrigenChecada.Pin,
                createdBy: null,
                reboteSegundos: Modulos.ReboteSegundos(App.Db),
                maxTurnoHoras: Modulos.MaxTurnoHoras(App.Db));
            MostrarConfirm(r);
        }

        private void MostrarConfirm(ResultadoChecada r)
        {
            // An ignored check still carries a type, but its label and muted color win. For
            // example, Ignorada with Tipo Entrada shows "YA REGISTRADA" in TextMuted, not
            // "ENTRADA" in Ok.
            bool entrada = r.Tipo == TipoChecada.Entrada;
            Brush color = (Brush)Application.Current.Resources[entrada ? "Ok" : "Accent"];

            ConfEstado.Text = r.Ignorada ? "YA REGISTRADA" : (entrada ? "ENTRADA" : "SALIDA");
            ConfEstado.Foreground = r.Ignorada ? (Brush)Application.Current.Resources["TextMuted"] : color;
            ConfNombre.Text = r.Empleado.NombreCompleto;
            ConfSub.Text = $"{(string.IsNullOrWhiteSpace(r.Empleado.Puesto) ? "Empleado" : r.Empleado.Puesto)}   ·   {r.Hora:HH:mm}";

            Estado(tiles: false, pin: false, confirm: true);
            // Stopping before starting restarts the four-second countdown, so a check made during
            // a confirmation gets its full display time.
            _reset.Stop();
            _reset.Start();
        }

        private void VolverATiles()
        {
            Estado(tiles: true, pin: false, confirm: false);
            Construir();
        }

        /// <summary>
        /// Every caller passes exactly one true flag, so exactly one panel is visible afterwards.
        /// </summary>
        private void Estado(bool tiles, bool pin, bool confirm)
        {
            PanelTiles.Visibility = tiles ? Visibility.Visible : Visibility.Collapsed;
            PanelPin.Visibility = pin ? Visibility.Visible : Visibility.Collapsed;
            PanelConfirm.Visibility = confirm ? Visibility.Visible : Visibility.Collapsed;
        }

        private static string Iniciales(Empleado e)
        {
            // Takes the first letter of the first name and of the paternal surname and upper-cases
            // them, so "ana" and "lópez" give "AL". With both empty it returns "?", so the circle
            // is never blank.
            string a = string.IsNullOrEmpty(e.Nombre) ? "" : e.Nombre.Substring(0, 1);
            string b = string.IsNullOrEmpty(e.ApellidoPaterno) ? "" : e.ApellidoPaterno.Substring(0, 1);
            string s = (a + b).ToUpperInvariant();
            return s.Length == 0 ? "?" : s;
        }
    }
}
