/*
 * Runs the cash desk. A member is found by name search or card scan, their membership status is
 * drawn as a colored banner, and a payment is recorded for the chosen plan. The list selection
 * sets _socio, which Pagar requires. A NoExtiende plan records only a payment. Any other plan
 * first renews through MembresiaRepository and links the payment to that membership, while
 * PagarVisita charges with no member at all. After each charge the selection is cleared and a
 * success message is shown. A ticket is printed when the printer is active, and a print failure is
 * only appended to the message.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Dordevex.Data;

namespace Dordevex.App.Views
{
    /// <summary>Caja: registrar cuotas/membresías.</summary>
    public partial class CobrosView : UserControl
    {
        /// <summary>
        /// Member currently selected in the list. SocioSeleccionado sets it and LimpiarSeleccion
        /// clears it after every charge.
        /// </summary>
        private Socio? _socio;

        /// <summary>Color de "al corriente" del semáforo de estado.</summary>
        private static readonly Color COk =
            (Color)ColorConverter.ConvertFromString("#35f17a")!;

        /// <summary>Color de "vencida" del semáforo de estado.</summary>
        private static readonly Color CDanger =
            (Color)ColorConverter.ConvertFromString("#ed6a5e")!;

        /// <summary>Color de "congelada" del semáforo de estado.</summary>
        private static readonly Color CWarn =
            (Color)ColorConverter.ConvertFromString("#f5b060")!;

        /// <summary>Se pide cerrar la caja.</summary>
        public event EventHandler? Cerrar;

        public CobrosView()
        {
            InitializeComponent();
            // The order of these labels must match the MetodoPago values, because the selected
            // index is cast straight to that enum when charging.
            MetodoCombo.ItemsSource = new[] { "Efectivo", "Tarjeta", "Transferencia" };
            MetodoCombo.SelectedIndex = 0;
            if (App.Db != null)
            {
                // Plans are loaded once, when the view is built, and the first is preselected when
                // any exist.
                var planes = new PlanRepository(App.Db).Activos();
                PlanCombo.ItemsSource = planes;
                if (planes.Count > 0) PlanCombo.SelectedIndex = 0;
            }

            // Con la vista al frente, la lectora entrega el código aquí.
            Loaded += (_, _) => Lector.Empujar(OnScan);
            // OnScan is registered with Lector only while the view is loaded, so scans stop
            // reaching it once it leaves the screen.
            Unloaded += (_, _) => Lector.Quitar(OnScan);
        }

        /// <summary>
        /// Una credencial escaneada preselecciona al socio y revela su
        /// estado.
        /// </summary>
        private void OnScan(string codigo)
        {
            // A code matching nothing clears the search box and shows an error; a match goes
            // through the same path as an outside preselection.
            var socio = new SocioRepository(App.Db!).BuscarPorTarjetaOCodigo(codigo);
            if (socio == null)
            {
                BuscarBox.Clear();
                Error("Credencial no reconocida. Regístrala en el socio o búscalo por nombre.");
                return;
            }

            Preseleccionar(socio.Id);
        }

        /// <summary>Preselección externa del socio.</summary>
        public void Preseleccionar(long socioId)
        {
            // An unknown id leaves the current search and selection untouched.
            Socio? s = new SocioRepository(App.Db!).GetById(socioId);
            if (s == null) return;
            BuscarBox.Text = s.NombreCompleto;
            // The list is replaced by one holding only this member, and that item is selected.
            ListaSocios.ItemsSource = new[] { s };
            ListaSocios.SelectedItem = s;
        }

        private void Buscar(object sender, RoutedEventArgs e) => EjecutarBusqueda();
        private void BuscarKey(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) EjecutarBusqueda();
        }

        private void EjecutarBusqueda()
        {
            ListaSocios.ItemsSource =
                new SocioRepository(App.Db!).Buscar(BuscarBox.Text);
        }

        private void SocioSeleccionado(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, such as after the list is cleared, leaves _socio null and the
            // banner unchanged. Any change hides the previous message.
            _socio = ListaSocios.SelectedItem as Socio;
            MsgBox.Visibility = Visibility.Collapsed;
            if (_socio != null) MostrarEstado();
        }

        private void PlanCambio(object sender, SelectionChangedEventArgs e)
        {
            // Picking a plan overwrites the amount with its price, cents included when it has
            // them; the cashier can still edit it before charging.
            if (PlanCombo.SelectedItem is Plan p)
                MontoBox.Text = p.Precio.ToString("0.##");
        }

        private void MostrarEstado()
        {
            // The evaluation runs on every selection, so the banner reflects the membership as
            // stored at that moment.
            EvalAcceso ev = new MembresiaRepository(App.Db!).Evaluar(_socio!.Id);
            NombreSel.Text = _socio.NombreCompleto;

            Color color;
            string txt;
            // A frozen membership is checked first, so it shows the warning color whatever result
            // the access evaluation gave.
            if (ev.Membresia is { Estado: EstadoMembresia.Congelada })
            {
                color = CWarn;
                txt = $"CONGELADA desde {ev.Membresia.CongeladaDesde:dd/MM/yyyy}" +
                      "  ·  al cobrar se reanuda y se le devuelven los días pausados";
            }
            else (color, txt) =
                ev.Resultado switch
                {
                    ResultadoAcceso.Permitido =>
                        (COk, $"AL CORRIENTE  ·  vence {ev.Membresia!.FechaFin:dd/MM/yyyy}  ({ev.DiasRestantes} día(s))"),
                    ResultadoAcceso.Vencida =>
                        (CDanger, ev.Membresia == null ? "SIN MEMBRESÍA ACTIVA" : $"VENCIDA  ·  {ev.Mensaje}"),
                    ResultadoAcceso.FueraDeHorario =>
                        (CWarn, ev.Mensaje),
                    ResultadoAcceso.Inactivo =>
                        (CDanger, "SOCIO DADO DE BAJA"),
                    _ => (CDanger, ev.Mensaje),
                };
            // One brush colors the text and the border; the background uses the same color at
            // alpha 30 of 255, a faint tint.
            var b = new SolidColorBrush(color);
            EstadoSelText.Text = txt;
            EstadoSelText.Foreground = b;
            EstadoSelBorder.BorderBrush = b;
            EstadoSelBorder.Background = new SolidColorBrush(
                Color.FromArgb(30, color.R, color.G, color.B));
        }

        private void Pagar(object sender, RoutedEventArgs e)
        {
            // Checks run in the order member, plan, amount, and the first failure shows its
            // message and records nothing.
            if (_socio == null) { Error("Primero selecciona un socio de la lista."); return; }
            Plan? plan = PlanCombo.SelectedItem as Plan;
            if (plan == null) { Error("Selecciona un plan."); return; }

            // The amount is parsed with the current culture; zero, negative or unparsable input is
            // rejected.
            if (!decimal.TryParse(MontoBox.Text, out decimal monto) || monto <= 0)
            { Error("Captura un monto válido."); return; }

            // With no logged-in session the charge is attributed to user id 1.
            long byId = AppSession.Current?.Id ?? 1;
            // Captured before LimpiarSeleccion sets _socio to null, because the message and ticket
            // still need the name afterwards.
            string socioNombre = _socio.NombreCompleto;

            // El método de pago se lee una vez: el ticket sale con lo que se grabó.
            MetodoPago metodo = (MetodoPago)Math.Max(0, MetodoCombo.SelectedIndex);

            // Both branches record exactly one payment and print one ticket; only the else branch
            // changes the membership.
            if (plan.NoExtiende)
            {
                // Cargo extraordinario: se registra el pago, pero NO toca la
                // vigencia ni crea membresía.
                long pagoG = new PagoRepository(App.Db!).Registrar(
                    _socio.Id, null, monto, metodo, plan.Nombre, byId);

                // Clearing comes before Exito and ImprimirTicket, so the success message is
                // written last and any print warning is appended after it.
                LimpiarSeleccion();
                Exito($"✔  Cargo de {monto:C0} ({plan.Nombre}) registrado a {socioNombre}. No suma días de acceso.");
                ImprimirTicket(new TicketPrinter.DatosTicket(
                    Folio: pagoG.ToString(), Fecha: DateTime.Now, Socio: socioNombre,
                    Concepto: plan.Nombre, Monto: monto, Metodo: metodo.ToString(),
                    VigenciaHasta: null));
            }
            else
            {
                (long idMem, DateTime hasta) = new MembresiaRepository(App.Db!)
                    .Renovar(_socio.Id, plan, byId);

                string concepto = "Renovación " + plan.Nombre;
                // The payment is recorded after the renewal so it can carry the new membership id,
                // and the returned end date goes on the message and the ticket.
                long pagoId = new PagoRepository(App.Db!).Registrar(
                    _socio.Id, idMem, monto, metodo, concepto, byId);

                LimpiarSeleccion();
                Exito($"✔  Pago de {monto:C0} de {socioNombre} registrado.  Vigencia hasta {hasta:dd/MM/yyyy}.");
                ImprimirTicket(new TicketPrinter.DatosTicket(
                    Folio: pagoId.ToString(), Fecha: DateTime.Now, Socio: socioNombre,
                    Concepto: concepto, Monto: monto, Metodo: metodo.ToString(),
                    VigenciaHasta: hasta));
            }
        }

        // Cobro sin socio: visita o servicio suelto.
        private void PagarVisita(object sender, RoutedEventArgs e)
        {
            // Needs no selected member. The payment is stored with no member and no membership,
            // and any member already selected is cleared afterwards.
            Plan? plan = PlanCombo.SelectedItem as Plan;
            if (plan == null) { Error("Selecciona el plan/servicio a cobrar."); return; }

            if (!decimal.TryParse(MontoBox.Text, out decimal monto) || monto <= 0)
            { Error("Captura un monto válido."); return; }

            long byId = AppSession.Current?.Id ?? 1;
            // No selection, index -1, is clamped to 0, the first method in the combo.
            MetodoPago metodo = (MetodoPago)Math.Max(0, MetodoCombo.SelectedIndex);

            string concepto = "Visita/servicio: " + plan.Nombre;
            long pagoId = new PagoRepository(App.Db!).Registrar(
                null, null, monto, metodo, concepto, byId);

            LimpiarSeleccion();
            Exito($"✔  Cobro de {monto:C0} registrado ({plan.Nombre}, sin socio).");
            ImprimirTicket(new TicketPrinter.DatosTicket(
                Folio: pagoId.ToString(), Fecha: DateTime.Now, Socio: null,
                Concepto: concepto, Monto: monto, Metodo: metodo.ToString(),
                VigenciaHasta: null));
        }

        /// <summary>
        /// Imprime el comprobante del cobro recién grabado. El ticket es
        /// complementario: un fallo de la impresora no debe revertir un pago
        /// que ya quedó escrito.
        /// </summary>
        private void ImprimirTicket(TicketPrinter.DatosTicket d)
        {
            try
            {
                // An inactive printer skips printing without a message. An exception from creating
                // or using the printer only adds a warning, and the recorded payment stands.
                var impresora = new TicketPrinter(App.Db!);
                if (impresora.Activo) impresora.Imprimir(d);
            }
            catch (Exception ex)
            {
                // Appending keeps the success message just shown and adds the warning after it.
                MsgText.Text += "    ⚠ Ticket no impreso: " + ex.Message;
            }
        }

        private void LimpiarSeleccion()
        {
            _socio = null;
            BuscarBox.Clear();
            // Clearing the list also clears its selection. The name and the banner go back to
            // their neutral resource colors.
            ListaSocios.ItemsSource = null;
            NombreSel.Text = "Selecciona un socio";
            EstadoSelText.Text = "—";
            EstadoSelText.Foreground = (Brush)Application.Current.Resources["TextMuted"];
            EstadoSelBorder.BorderBrush = (Brush)Application.Current.Resources["Border"];
            EstadoSelBorder.Background = (Brush)Application.Current.Resources["Bg2"];
        }

        private void Exito(string msg)
        {
            MsgBox.BorderBrush = (Brush)Application.Current.Resources["Ok"];
            // The fill is alpha 26 of 255, so the box is only lightly shaded behind the colored
            // border and text.
            MsgBox.Background = new SolidColorBrush(Color.FromArgb(26, 53, 241, 122));
            MsgText.Foreground = (Brush)Application.Current.Resources["Ok"];
            MsgText.Text = msg;
            MsgBox.Visibility = Visibility.Visible;
        }

        private void Error(string msg)
        {
            MsgBox.BorderBrush = (Brush)Application.Current.Resources["Danger"];
            MsgBox.Background = new SolidColorBrush(Color.FromArgb(26, 237, 106, 94));
            MsgText.Foreground = (Brush)Application.Current.Resources["Danger"];
            MsgText.Text = msg;
            MsgBox.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Only raises Cerrar; the host decides what closing means, and nothing happens when no one
        /// has subscribed.
        /// </summary>
        private void CerrarClick(object sender, RoutedEventArgs e)
            => Cerrar?.Invoke(this, EventArgs.Empty);
    }
}
