/*
 * A WPF user control with four sections, switched by buttons: who is clocked in now, hours worked
 * over a date range, creating and editing employees (with card, QR code and photo), and manual
 * correction of one employee's clock records for one day. Each section builds its rows in code: it
 * clears a host panel, runs a fresh repository query on App.Db and adds the results, so nothing is
 * cached between visits. The editor keeps its own state: the employee id (0 means unsaved), a
 * pending photo path and a card-capture flag. The hours range and the correction day are kept
 * apart from it. Any section switch or unload detaches the capture handler from Lector, so a
 * capture never outlives the visible editor.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dordevex.Data;
using Microsoft.Win32;

namespace Dordevex.App.Views
{
    public partial class AsistenciaView : UserControl
    {
        /// <summary>
        /// Id of the employee loaded in the editor. Every credential action refuses to run while it
        /// is 0, until GuardarEmpleado stores the id returned by Add.
        /// </summary>
        long _empId = 0;          // 0 = nuevo
        /// <summary>
        /// Holds a path chosen in CambiarFoto. It is copied into App.Db.FotosDir only on save, and
        /// loading or resetting the editor discards it.
        /// </summary>
        string? _fotoTemp;        // foto elegida sin guardar todavía
        /// <summary>
        /// True while OnUidCaptura is handed to Lector. Every path that ends a capture passes the
        /// same delegate to Lector.Quitar, clears this flag and restores the button text.
        /// </summary>
        bool _capturando;         // enrolando una tarjeta

        // Rango activo para Reportes de horas
        DateTime _desde = DateTime.Today, _hasta = DateTime.Today;

        // Día seleccionado en Modificar checadas
        DateTime _corregirDia = DateTime.Today;

        public AsistenciaView()
        {
            InitializeComponent();
            // Detaching on Unloaded keeps a pending card capture from calling OnUidCaptura after
            // the control is gone.
            Unloaded += (_, _) =>
            {
                if (_capturando) { Lector.Quitar(OnUidCaptura); _capturando = false; }
            };
            // Gives the editor fields and LblCredencial their empty state before any section is
            // shown. CancelarCaptura inside it does nothing here because _capturando starts false.
            NuevoEmpleado(this, new RoutedEventArgs());   // estado inicial del editor
            SecAdentro(this, new RoutedEventArgs());
        }

        /// <summary>Para que ENTREA-shot muestre la pantalla de empleados.</summary>
        public void MostrarEmpleadosParaShot() => SecEmpleados(this, new RoutedEventArgs());

        /// <summary>Para que ENTREA-shot muestre la pantalla de horas.</summary>
        public void MostrarHorasParaShot() => SecHoras(this, new RoutedEventArgs());

        // ============================================================
        // Secciones
        // ============================================================
        void SecAdentro(object sender, RoutedEventArgs e)
        {
            Seccion(PanelAdentro, BtnSecAdentro);
            CargarAdentro();
        }

        void SecHoras(object sender, RoutedEventArgs e)
        {
            Seccion(PanelHoras, BtnSecHoras);
            // Entering the hours section always resets the range to today; the last chosen range
            // is not kept.
            RangoHoy(this, e);
        }

        void SecEmpleados(object sender, RoutedEventArgs e)
        {
            Seccion(PanelEmpleados, BtnSecEmpleados);
            CargarEmpleados();
        }

        void SecCorregir(object sender, RoutedEventArgs e)
        {
            Seccion(PanelCorregir, BtnSecCorregir);
            // Each visit reloads the employee list and returns the correction day to today.
            CargarComboCorregir();
        }

        /// <summary>Cancela la enrolada de tarjeta si estaba en curso.</summary>
        void CancelarCaptura()
        {
            if (!_capturando) return;
            Lector.Quitar(OnUidCaptura);
            _capturando = false;
            BtnTarjeta.Content = "📇 Enrolar tarjeta";
        }

        /// <summary>
        /// Shows only the given panel and highlights only its button. The other buttons get a
        /// transparent background and the TextMuted brush.
        /// </summary>
        void Seccion(UIElement panel, Button activo)
        {
            CancelarCaptura();
            foreach (var p in new UIElement[] { PanelAdentro, PanelHoras, PanelEmpleados, PanelCorregir })
                p.Visibility = p == panel ? Visibility.Visible : Visibility.Collapsed;

            var normal = (Brush)Application.Current.Resources["TextMuted"];
            // Assumes the Accent resource is a SolidColorBrush; any other brush type makes this
            // cast throw.
            var acentoColor = ((SolidColorBrush)Application.Current.Resources["Accent"]).Color;
            foreach (var b in new[] { BtnSecAdentro, BtnSecHoras, BtnSecEmpleados, BtnSecCorregir })
            {
                b.Background = Brushes.Transparent;
                b.Foreground = normal;
            }
            // Alpha 34 of 255 is about 13% opacity, so the active button gets a faint tint of the
            // accent colour while its text uses the full Accent brush.
            activo.Background = new SolidColorBrush(Color.FromArgb(34, acentoColor.R, acentoColor.G, acentoColor.B));
            activo.Foreground = (Brush)Application.Current.Resources["Accent"];
        }

        // ============================================================
        // A — Quién está adentro ahora
        // ============================================================
        void CargarAdentro()
        {
            AdentroHost.Children.Clear();
            // An empty result shows a single muted message instead of rows.
            var dentro = new ChecadaRepository(App.Db).DentroAhora();
            if (dentro.Count == 0)
            {
                AdentroHost.Children.Add(Texto("Nadie está adentro en este momento.", "TextMuted", 15));
                return;
            }
            foreach (var e in dentro)
            {
                var fila = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };

                // Entries flagged DiaPrevio show day and month plus a warning in the Warn colour.
                // Other entries show only the time.
                var hora = Texto(
                    e.DiaPrevio ? $"desde {e.Desde:dd/MM HH:mm} · ⚠ sin salida" : $"desde las {e.Desde:HH:mm}",
                    e.DiaPrevio ? "Warn" : "Accent", 14);
                hora.FontFamily = (FontFamily)Application.Current.Resources["Mono"];
                // The time is docked right and added before the name, so the name, as DockPanel's
                // last child, fills the remaining width and is trimmed with an ellipsis.
                DockPanel.SetDock(hora, Dock.Right);
                fila.Children.Add(hora);

                fila.Children.Add(Texto(e.Nombre + "  ·  " + (string.IsNullOrWhiteSpace(e.Puesto) ? "Empleado" : e.Puesto), "Text", 15));
                AdentroHost.Children.Add(fila);
            }
        }

        // ============================================================
        // B — Resumen de horas
        // ============================================================
        void RangoHoy(object sender, RoutedEventArgs e)
        {
            _desde = _hasta = DateTime.Today;
            RangoLabel.Text = $"Hoy · {DateTime.Today:dd/MM/yyyy}";
            CargarHoras();
        }

        void RangoSemana(object sender, RoutedEventArgs e)
        {
            _hasta = DateTime.Today;     // los últimos 7 días, incluido hoy
            // AddDays(-6) with today included gives seven calendar days, e.g. the 20th as today
            // yields the 14th through the 20th.
            _desde = DateTime.Today.AddDays(-6);
            RangoLabel.Text = $"7 días · {_desde:dd/MM} – {_hasta:dd/MM}";
            CargarHoras();
        }

        void RangoQuincena(object sender, RoutedEventArgs e)
        {
            _hasta = DateTime.Today;
            // AddDays(-14) gives fifteen days counting today, e.g. the 20th back to the 6th.
            _desde = DateTime.Today.AddDays(-14);
            RangoLabel.Text = $"15 días · {_desde:dd/MM} – {_hasta:dd/MM}";
            CargarHoras();
        }

        void CargarHoras()
        {
            HorasHost.Children.Clear();
            var lista = new ChecadaRepository(App.Db).HorasTrabajadas(_desde, _hasta);
            if (lista.Count == 0)
            {
                HorasHost.Children.Add(Texto("Sin checadas en el rango.", "TextMuted", 15));
                return;
            }

            // Hours are summed as doubles and turned back into a TimeSpan, so fractions survive:
            // 7.5h plus 8.25h gives 15.75h, shown as "15h 45m".
            var total = TimeSpan.FromHours(lista.Sum(h => h.Horas.TotalHours));
            var cab = new DockPanel { Margin = new Thickness(8, 0, 8, 12) };
            var totalValor = Texto(FmtHoras(total), "Accent", 20);
            totalValor.FontFamily = (FontFamily)Application.Current.Resources["Mono"];
            totalValor.FontWeight = FontWeights.Bold;
            DockPanel.SetDock(totalValor, Dock.Right);
            cab.Children.Add(totalValor);
            var totalTxt = Texto($"TOTAL · {lista.Count} empleado(s)", "Text", 16);
            totalTxt.FontWeight = FontWeights.Bold;
            cab.Children.Add(totalTxt);
            HorasHost.Children.Add(cab);

            HorasHost.Children.Add(new Border { Height = 1, Background = (Brush)Application.Current.Resources["Border"], Margin = new Thickness(0, 0, 0, 10) });
            HorasHost.Children.Add(Texto("Toca un empleado para ver su detalle día por día.", "TextFaint", 12));

            // The largest employee total sets the full bar width. The 0.1-hour floor avoids
            // dividing by zero when everyone in the list has zero hours.
            double maxH = Math.Max(0.1, lista.Max(h => h.Horas.TotalHours));
            foreach (var h in lista)
                HorasHost.Children.Add(FilaHoras(h, maxH));
        }

        /// <summary>
        /// Builds one clickable row: the name and the hours text on top, and a proportional bar
        /// below. Rows with open entries use the Warn colour in both parts.
        /// </summary>
        Button FilaHoras(HorasEmpleado h, double maxH)
        {
            var g = new Grid();
            g.RowDefinitions.Add(new RowDefinition());
            g.RowDefinitions.Add(new RowDefinition());

            var top = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            var horasTxt = Texto(FmtHoras(h.Horas) + (h.Incompletas > 0 ? $"   · ⚠ {h.Incompletas} abierto(s)" : ""),
                h.Incompletas > 0 ? "Warn" : "Ok", 15);
            horasTxt.FontFamily = (FontFamily)Application.Current.Resources["Mono"];
            DockPanel.SetDock(horasTxt, Dock.Right);
            top.Children.Add(horasTxt);
            top.Children.Add(Texto(h.Nombre + "  ·  " + (string.IsNullOrWhiteSpace(h.Puesto) ? "Empleado" : h.Puesto), "Text", 15));
            Grid.SetRow(top, 0);
            g.Children.Add(top);

            var barra = new Grid { Height = 8, Margin = new Thickness(0, 7, 0, 2) };
            // frac is capped at 1 and both star weights are kept at 0.001 or more, so neither
            // column gets a zero weight. E.g. 4h against an 8h maximum gives 0.5 and 0.5, so the
            // bar fills half the row.
            var frac = Math.Min(1.0, h.Horas.TotalHours / maxH);
            barra.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.001, frac), GridUnitType.Star) });
            barra.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.001, 1 - frac), GridUnitType.Star) });
            var llena = new Border
            {
                Background = (Brush)Application.Current.Resources[h.Incompletas > 0 ? "Warn" : "Accent"],
                CornerRadius = new CornerRadius(4)
            };
            Grid.SetColumn(llena, 0);
            barra.Children.Add(llena);
            Grid.SetRow(barra, 1);
            g.Children.Add(barra);

            var boton = new Button
            {
                Content = g,
                Margin = new Thickness(0, 0, 0, 8),
                Style = (Style)FindResource("FilaClicable")
            };
            // The handler captures this row's id and name, but AbrirTimesheet reads _desde and
            // _hasta when clicked, which still match because any range change rebuilds these rows.
            boton.Click += (_, _) => AbrirTimesheet(h.EmpleadoId, h.Nombre);
            return boton;
        }

        /// <summary>Abre el detalle del rango dentro del rango activo de arriba.</summary>
        void AbrirTimesheet(long empId, string nombre)
        {
            // Lists one row per day returned by TimesheetDe. The header total is summed again from
            // those days, not taken from the summary row.
            var dias = new ChecadaRepository(App.Db).TimesheetDe(empId, _desde, _hasta);
            var filas = dias.Select(d => new DetalleWindow.Fila
            {
                Principal = d.Dia.ToString("dddd dd/MM/yyyy"),
                Secundario = d.Turnos,
                Valor = FmtHoras(d.Horas) + (d.Abierto ? "  · ⚠ abierto" : ""),
                ValorColor = (Brush)Application.Current.Resources[d.Abierto ? "Warn" : "Ok"]
            }).ToList();
            var total = TimeSpan.FromHours(dias.Sum(d => d.Horas.TotalHours));
            DetalleWindow.Mostrar(Window.GetWindow(this), "Horas · " + nombre,
                RangoLabel.Text + "  ·  total " + FmtHoras(total), filas);
        }

        /// <summary>
        /// Whole hours are truncated and TimeSpan.Minutes shown with two digits, so seconds are
        /// dropped: 1h 59m 50s prints "1h 59m" and 26.5h prints "26h 30m".
        /// </summary>
        static string FmtHoras(TimeSpan t) => $"{(int)t.TotalHours}h {t.Minutes:00}m";

        // ============================================================
        // C — Empleados (alta y edición)
        // ============================================================
        void CargarEmpleados()
        {
            // The handler is detached while ItemsSource is replaced, so any selection change
            // caused by the new list does not load an employee into the editor.
            EmpleadosList.SelectionChanged -= EmpleadoSeleccionado;
            EmpleadosList.ItemsSource = new EmpleadoRepository(App.Db).Listar(soloActivos: false)
                .Select(e => new EmpFila(e.Id, e.NombreCompleto + (string.IsNullOrWhiteSpace(e.Puesto) ? "" : "  ·  " + e.Puesto) + (e.Activo ? "" : "   (inactivo)"))).ToList();
            EmpleadosList.SelectionChanged += EmpleadoSeleccionado;
        }

        void EmpleadoSeleccionado(object sender, SelectionChangedEventArgs e)
        {
            // A selection cleared to null is ignored. Loading another employee cancels any active
            // capture, so a card read afterwards is not enrolled to the newly loaded one.
            if (EmpleadosList.SelectedItem is not EmpFila f) return;
            CancelarCaptura();
            var emp = new EmpleadoRepository(App.Db).GetById(f.Id);
            if (emp == null) return;

            _empId = emp.Id;
            _fotoTemp = null;
            FormTitulo.Text = "Editar empleado";
            TxtNombre.Text = emp.Nombre;
            TxtApPat.Text = emp.ApellidoPaterno;
            TxtApMat.Text = emp.ApellidoMaterno;
            TxtPuesto.Text = emp.Puesto;
            TxtTel.Text = emp.Telefono;
            // The PIN box is always left empty. A PIN is only written when one is typed, never
            // read back into the form.
            TxtPin.Clear();
            ChkActivo.IsChecked = emp.Activo;
            BtnEliminar.IsEnabled = true;
            EmpMsg.Visibility = Visibility.Collapsed;
            RefrescarCredencial();
        }

        void NuevoEmpleado(object sender, RoutedEventArgs e)
        {
            CancelarCaptura();
            _empId = 0;
            _fotoTemp = null;
            FormTitulo.Text = "Nuevo empleado";
            foreach (var tb in new[] { TxtNombre, TxtApPat, TxtApMat, TxtPuesto, TxtTel, TxtPin }) tb.Clear();
            ChkActivo.IsChecked = true;
            BtnEliminar.IsEnabled = false;
            EmpMsg.Visibility = Visibility.Collapsed;
            LblCredencial.Text = "Guarda el empleado para poder enrolar su tarjeta o código.";
            // Clearing the selection with the handler detached stops EmpleadoSeleccionado from
            // reloading an employee into the form that was just emptied.
            if (EmpleadosList.SelectedItem != null)
            {
                EmpleadosList.SelectionChanged -= EmpleadoSeleccionado;
                EmpleadosList.SelectedItem = null;
                EmpleadosList.SelectionChanged += EmpleadoSeleccionado;
            }
        }

        void GuardarEmpleado(object sender, RoutedEventArgs e)
        {
            var nombre = TxtNombre.Text.Trim();
            // Only the first name is required; the other fields are saved trimmed, even when
            // empty.
            if (nombre.Length == 0) { EmpError("Escribe el nombre del empleado."); return; }

            var repo = new EmpleadoRepository(App.Db);
            var emp = new Empleado
            {
                Id = _empId,
                Nombre = nombre,
                ApellidoPaterno = TxtApPat.Text.Trim(),
                ApellidoMaterno = TxtApMat.Text.Trim(),
                Puesto = TxtPuesto.Text.Trim(),
                Telefono = TxtTel.Text.Trim(),
                Activo = ChkActivo.IsChecked == true,
                CreatedBy = AppSession.Current?.Id
            };

            // For a new record, the id returned by Add is kept in _empId, so later saves call
            // Update and credentials can be enrolled.
            if (_empId == 0) _empId = repo.Add(emp);
            else repo.Update(emp);

            // An empty PIN box leaves any stored PIN unchanged.
            if (TxtPin.Text.Trim().Length > 0)
                repo.SetPin(_empId, TxtPin.Text.Trim());

            // The photo is copied as emp_ plus the id plus the original extension, e.g. id 12 with
            // foto.JPG gives emp_12.JPG, replacing any earlier copy. A failure in the copy or in
            // SetFoto is swallowed, and the employee stays saved without the new photo.
            if (_fotoTemp != null && File.Exists(_fotoTemp))
            {
                try
                {
                    var nuevo = Path.Combine(App.Db.FotosDir, $"emp_{_empId}{Path.GetExtension(_fotoTemp)}");
                    File.Copy(_fotoTemp, nuevo, true);
                    repo.SetFoto(_empId, nuevo);
                }
                catch { /* seguimos sin foto */ }
                // Cleared whether or not the copy worked, so a failed photo has to be chosen
                // again.
                _fotoTemp = null;
            }

            // The list is reloaded so new or renamed entries appear. The editor keeps the saved
            // employee, now in edit mode.
            CargarEmpleados();
            FormTitulo.Text = "Editar empleado";
            BtnEliminar.IsEnabled = true;
            TxtPin.Clear();
            RefrescarCredencial();
            EmpOk("✔ Empleado guardado.");
        }

        void EliminarEmpleado(object sender, RoutedEventArgs e)
        {
            if (_empId == 0) return;
            var repo = new EmpleadoRepository(App.Db);
            var r = MessageBox.Show($"¿Eliminar a \"{TxtNombre.Text}\"?", "Confirmar",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (r != MessageBoxResult.Yes) return;

            // When Delete returns false, the employee is marked inactive and their credentials
            // deactivated instead, keeping existing records.
            if (!repo.Delete(_empId))
            {
                // Tiene checadas o credenciales: mejor desactivarlo que perder el historial.
                repo.SetActivo(_empId, false);
                new EmpleadoCredencialRepository(App.Db).DesactivarDe(_empId);
                MessageBox.Show("El empleado tiene checadas registradas, así que se DESACTIVÓ en lugar de borrarse (para no perder el historial).",
                    "Desactivado", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            CargarEmpleados();
            // In every outcome the editor goes back to the empty new-employee form.
            NuevoEmpleado(this, e);
        }

        void RefrescarCredencial()
        {
            if (_empId == 0) { LblCredencial.Text = "Guarda el empleado para poder enrolar su tarjeta o código."; return; }
            var cred = new EmpleadoCredencialRepository(App.Db);
            var tarjeta = cred.TarjetaDe(_empId);
            var codigo = cred.CodigoDe(_empId);
            // Each missing credential shows a dash, so the label always has two lines.
            LblCredencial.Text = (tarjeta != null ? "Tarjeta: " + tarjeta : "Tarjeta: — ")
                               + "\n" + (codigo != null ? "Código QR: " + codigo : "Código QR: —");
        }

        void EnrolarTarjeta(object sender, RoutedEventArgs e)
        {
            if (_empId == 0) { EmpError("Guarda el empleado primero."); return; }
            // A second click while capturing cancels the capture instead of starting another.
            if (_capturando)
            {   // segundo clic = cancelar
                Lector.Quitar(OnUidCaptura);
                _capturando = false;
                BtnTarjeta.Content = "📇 Enrolar tarjeta";
                return;
            }
            // The flag and the button text are set before handing the delegate to Lector, so a
            // cancel or unload that follows finds the state consistent.
            _capturando = true;
            BtnTarjeta.Content = "Acerca la tarjeta… (clic para cancelar)";
            Lector.Empujar(OnUidCaptura);
            EmpOk("Acerca la tarjeta al lector para enrolarla.");
        }

        void OnUidCaptura(string uid)
        {
            // The handler removes itself first, so one capture consumes exactly one UID.
            Lector.Quitar(OnUidCaptura);
            _capturando = false;
            BtnTarjeta.Content = "📇 Enrolar tarjeta";

            if (_empId == 0) { EmpError("Guarda el empleado primero."); return; }

            var cred = new EmpleadoCredencialRepository(App.Db);
            // EstaTomado gets both the UID and the current id. A true result stops here, and no
            // credential is changed.
            if (cred.EstaTomado(uid, _empId))
            {
                EmpError("Esa tarjeta ya está asignada a un socio o a otro empleado.");
                return;
            }

            cred.AsignarTarjeta(_empId, uid);
            RefrescarCredencial();
            EmpOk("✔ Tarjeta enrolada.");
        }

        void GenerarCodigo(object sender, RoutedEventArgs e)
        {
            if (_empId == 0) { EmpError("Guarda el empleado primero."); return; }
            var cred = new EmpleadoCredencialRepository(App.Db);
            // Each click generates a code and assigns it to the employee; the label is then
            // refreshed from the repository.
            cred.GenerarYAsignarCodigo(_empId);
            RefrescarCredencial();
            EmpOk("✔ Código QR generado. Ya puedes imprimir la credencial.");
        }

        void ImprimirCredencial(object sender, RoutedEventArgs e)
        {
            if (_empId == 0) { EmpError("Guarda el empleado primero."); return; }
            var repo = new EmpleadoRepository(App.Db);
            var cred = new EmpleadoCredencialRepository(App.Db);
            var emp = repo.GetById(_empId)!;
            var codigo = cred.CodigoDe(_empId);
            // Printing needs a QR code; a null or empty code stops here with a message.
            if (string.IsNullOrEmpty(codigo)) { EmpError("Genera el código QR antes de imprimir la credencial."); return; }

            var datos = new CredencialPrinter.DatosCredencial(
                emp.NombreCompleto, codigo,
                string.IsNullOrEmpty(emp.FotoPath) ? null : emp.FotoPath,
                emp.Puesto);
            try
            {
                // The printer name is read from the config key "credencial.impresora". A blank
                // value passes null instead of a name.
                var imp = new ConfigRepository(App.Db).Get("credencial.impresora");
                new CredencialPrinter().Imprimir(new[] { datos }, PlantillaCredencial.Color, false,
                    string.IsNullOrWhiteSpace(imp) ? null : imp);
                EmpOk("✔ Credencial enviada a impresión.");
            }
            catch (Exception ex)
            {
                // Any exception from reading the config or printing is shown as a message, and the
                // editor stays as it is.
                EmpError("No se pudo imprimir: " + ex.Message);
            }
        }

        void CambiarFoto(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp" };
            if (dlg.ShowDialog() != true) return;
            // Only the path is stored; nothing is copied or saved until GuardarEmpleado runs.
            _fotoTemp = dlg.FileName;
            EmpOk("Foto lista. Guarda para aplicarla.");
        }

        // ============================================================
        // D — Modificar checadas
        // ============================================================
        void CargarComboCorregir()
        {
            // Same detach-and-reattach pattern as CargarEmpleados, so filling the combo does not
            // trigger a load.
            CmbEmpCorregir.SelectionChanged -= CorregirCambio;
            CmbEmpCorregir.ItemsSource = new EmpleadoRepository(App.Db).Listar(soloActivos: false)
                .Select(e => new EmpFila(e.Id, e.NombreCompleto)).ToList();
            CmbEmpCorregir.SelectionChanged += CorregirCambio;
            // No rows are shown until an employee is picked, because the host is cleared and
            // nothing is queried here.
            _corregirDia = DateTime.Today;
            ActualizarDiaLabel();
            CorregirHost.Children.Clear();
        }

        void CorregirCambio(object sender, SelectionChangedEventArgs e) => CargarCorregir();

        /// <summary>
        /// Day navigation has no bounds; each step reloads the selected employee's records for the
        /// new day.
        /// </summary>
        void DiaAnterior(object sender, RoutedEventArgs e) { _corregirDia = _corregirDia.AddDays(-1); ActualizarDiaLabel(); CargarCorregir(); }
        void DiaSiguiente(object sender, RoutedEventArgs e) { _corregirDia = _corregirDia.AddDays(1); ActualizarDiaLabel(); CargarCorregir(); }
        void ActualizarDiaLabel() => DiaLabel.Text = _corregirDia.ToString("ddd dd/MM/yyyy");

        /// <summary>
        /// Returns 0 when nothing is selected, the same sentinel the editor uses for "no employee".
        /// </summary>
        long CorregirEmpId() => (CmbEmpCorregir.SelectedItem as EmpFila)?.Id ?? 0;

        void CargarCorregir()
        {
            CorregirHost.Children.Clear();
            var empId = CorregirEmpId();
            if (empId == 0) { CorregirHost.Children.Add(Texto("Elige un empleado.", "TextMuted", 15)); return; }

            // The range runs from the selected day to that same day, so only one day is queried.
            var lista = new ChecadaRepository(App.Db).DeEmpleadoEnRango(empId, _corregirDia, _corregirDia);
            if (lista.Count == 0) { CorregirHost.Children.Add(Texto("Sin checadas ese día.", "TextMuted", 15)); return; }

            foreach (var c in lista)
            {
                var fila = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };

                var btnQuitar = new Button { Content = "Eliminar", Style = (Style)Application.Current.Resources["BtnPeligro"],
                    FontSize = 12, MinHeight = 32, Padding = new Thickness(12, 2, 12, 2), Tag = c.Id };
                // Each button's handler captures its own record through c. After a deletion the
                // whole list is rebuilt from the repository.
                btnQuitar.Click += (_, _) => { new ChecadaRepository(App.Db).Eliminar(c.Id); CargarCorregir(); };
                DockPanel.SetDock(btnQuitar, Dock.Right);
                fila.Children.Add(btnQuitar);

                // Any type other than Entrada is shown as SALIDA.
                var tipo = c.Tipo == TipoChecada.Entrada ? "ENTRADA" : "SALIDA";
                var txt = $"{tipo}  ·  {c.Fecha:HH:mm}" + (c.Origen == OrigenChecada.Manual ? "  · manual" : "")
                          + (c.Incompleta ? "  · ⚠ abierta" : "");
                fila.Children.Add(Texto(txt, c.Tipo == TipoChecada.Entrada ? "Ok" : "Accent", 15));
                CorregirHost.Children.Add(fila);
            }
        }

        void MostrarAgregar(object sender, RoutedEventArgs e)
        {
            if (CorregirEmpId() == 0)
            {
                CorregirHost.Children.Clear();
                CorregirHost.Children.Add(Texto("Elige un empleado primero.", "Danger", 15));
                return;
            }
            CmbTipoAgregar.SelectedIndex = 0;
            // The time box is prefilled with the current time, which is then combined with the
            // selected day, not with today.
            TxtHoraAgregar.Text = DateTime.Now.ToString("HH:mm");
            AgregarPanel.Visibility = Visibility.Visible;
        }

        void CancelarAgregar(object sender, RoutedEventArgs e)
        {
            AgregarPanel.Visibility = Visibility.Collapsed;
        }

        void ConfirmarAgregar(object sender, RoutedEventArgs e)
        {
            var empId = CorregirEmpId();
            if (empId == 0) return;

            // An invalid time shows an error in place of the list and leaves the add panel open so
            // it can be corrected.
            if (!TimeOnly.TryParse(TxtHoraAgregar.Text.Trim(), out var hora))
            {
                CorregirHost.Children.Clear();
                CorregirHost.Children.Add(Texto("Hora inválida (usa HH:mm, ej. 08:30).", "Danger", 15));
                return;
            }

            // Index 1 means Salida. Any other index, including -1 for no selection, is treated as
            // Entrada.
            var tipo = CmbTipoAgregar.SelectedIndex == 1 ? TipoChecada.Salida : TipoChecada.Entrada;
            // The selected day's date plus the parsed time, e.g. that day at 08:30. Seconds are
            // taken from the parsed value.
            var fecha = _corregirDia.Date.Add(hora.ToTimeSpan());
            new ChecadaRepository(App.Db).AgregarManual(empId, tipo, fecha, AppSession.Current?.Id, "corrección manual");

            AgregarPanel.Visibility = Visibility.Collapsed;
            CargarCorregir();
        }

        // ============================================================
        // Helpers
        // ============================================================
        static TextBlock Texto(string t, string colorKey, double size) => new()
        {
            Text = t, FontSize = size, VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)Application.Current.Resources[colorKey], TextTrimming = TextTrimming.CharacterEllipsis
        };

        /// <summary>
        /// EmpError and EmpOk share one message block, so each message replaces the previous one
        /// and sets its colour.
        /// </summary>
        void EmpError(string m) { EmpMsg.Text = m; EmpMsg.Foreground = (Brush)Application.Current.Resources["Danger"]; EmpMsg.Visibility = Visibility.Visible; }
        void EmpOk(string m) { EmpMsg.Text = m; EmpMsg.Foreground = (Brush)Application.Current.Resources["Ok"]; EmpMsg.Visibility = Visibility.Visible; }

        /// <summary>
        /// The list and combo show ToString, so each item displays its text without a template.
        /// </summary>
        sealed record EmpFila(long Id, string Texto)
        {
            public override string ToString() => Texto;
        }
    }
}
