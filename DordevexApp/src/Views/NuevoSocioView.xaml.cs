/*
 * Registers a new member from a single screen. The constructor fills the payment-method and plan
 * lists and, while the view is loaded, routes UIDs read by Lector into the credential box. Guardar
 * runs a fixed sequence: it creates the member with an optional RFID credential and copies the
 * optional photo under the new id. Then, when a plan and a positive amount are set, it renews the
 * membership, records the payment and tries to print a ticket. Errors from the photo copy or from
 * printing are swallowed so the earlier steps stand, and Cerrar fires after saving or on cancel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dordevex.Data;
using Microsoft.Win32;

namespace Dordevex.App.Views;

/// <summary>
/// Alta rápida de un socio desde el Panel (Pantalla 1): datos, foto, plan,
/// método de pago y credencial. En una sola pantalla, sin navegar. Emite
/// <see cref="Cerrar"/> al terminar o cancelar.
/// </summary>
public partial class NuevoSocioView : UserControl
{
    /// <summary>
    /// Path of the chosen or captured photo; Guardar copies it into the photos folder only after
    /// the member id exists.
    /// </summary>
    private string? _fotoTemp;

    /// <summary>
    /// Raised by both Guardar, after the save, and Cancelar; the host listens to it to dismiss the
    /// view.
    /// </summary>
    public event EventHandler? Cerrar;

    public NuevoSocioView()
    {
        InitializeComponent();
        // Guardar casts the selected index straight to MetodoPago, so the order of this list
        // decides the stored payment method.
        MetodoCombo.ItemsSource = new[] { "Efectivo", "Tarjeta", "Transferencia" };
        MetodoCombo.SelectedIndex = 0;

        if (App.Db != null)
        {
            var planes = new PlanRepository(App.Db).ActivosMembresias();
            PlanCombo.ItemsSource = planes;
            // With no active plans nothing is selected, and Guardar then skips the membership and
            // the payment.
            if (planes.Count > 0) PlanCombo.SelectedIndex = 0;
        }

        // Botón "simular" del acordeón solo en modo demo.
        if (App.Db != null && new ConfigRepository(App.Db).Get("demo.simulador") == "1")
            BtnSimularCred.Visibility = Visibility.Visible;

        // Con esta vista abierta, la pulsera "caída" a esta estación llena
        // directo el campo de credencial.
        Loaded += (_, _) => Lector.Empujar(OnUidLector);
        // Paired with the Loaded registration, so the handler stops receiving UIDs once the view
        // is unloaded.
        Unloaded += (_, _) => Lector.Quitar(OnUidLector);
    }

    private void OnUidLector(string uid) => CredDatoBox.Text = uid;

    private void PlanCambio(object sender, SelectionChangedEventArgs e)
    {
        // The "0.##" format drops trailing zeros, e.g. a price of 350.50 shows as "350.5" and 300
        // as "300".
        if (PlanCombo.SelectedItem is Plan plan)
            MontoBox.Text = plan.Precio.ToString("0.##");
    }

    private void ElegirFoto(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "Imágenes|*.jpg;*.jpeg;*.png;*.bmp" };
        if (dlg.ShowDialog() != true) return;
        _fotoTemp = dlg.FileName;
        var bmp = new System.Windows.Media.Imaging.BitmapImage();
        bmp.BeginInit();
        // OnLoad reads the file fully and releases it, so the source file is not held open while
        // the view shows it.
        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bmp.UriSource = new Uri(_fotoTemp);
        bmp.EndInit();
        FotoImg.Source = bmp;
        FotoImg.Visibility = Visibility.Visible;
        FotoPlaceholder.Visibility = Visibility.Collapsed;
    }

    private void TomarFoto(object sender, RoutedEventArgs e)
    {
        var cam = new CamaraWindow { Owner = Window.GetWindow(this) };
        // Cancelling the camera, or getting no file back, keeps any photo chosen before.
        if (cam.ShowDialog() != true || cam.FotoPath == null) return;
        _fotoTemp = cam.FotoPath;
        var bmp = new System.Windows.Media.Imaging.BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bmp.UriSource = new Uri(_fotoTemp);
        bmp.EndInit();
        FotoImg.Source = bmp;
        FotoImg.Visibility = Visibility.Visible;
        FotoPlaceholder.Visibility = Visibility.Collapsed;
    }

    private void SimularCredencial(object sender, RoutedEventArgs e)
    {
        // Takes the first eight hex digits of a new GUID and uppercases them, e.g. 3F9A0C1B.
        CredDatoBox.Text = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
    }

    private void Guardar(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NombreBox.Text)) { MsgText.Text = "El nombre es obligatorio."; return; }

        // With no logged-in session the records are attributed to user id 1.
        var uid = AppSession.Current?.Id ?? 1;
        var repo = new SocioRepository(App.Db!);
        var socio = new Socio
        {
            Nombre = NombreBox.Text.Trim(),
            ApellidoPaterno = ApPaternoBox.Text.Trim(),
            ApellidoMaterno = ApMaternoBox.Text.Trim(),
            Telefono = TelBox.Text.Trim(),
            Email = EmailBox.Text.Trim(),
            CreatedBy = uid
        };
        var creds = new List<Credencial>();
        // A blank credential box creates the member with no credentials.
        if (!string.IsNullOrWhiteSpace(CredDatoBox.Text))
            creds.Add(new Credencial { Tipo = TipoCredencial.Rfid, Dato = CredDatoBox.Text.Trim(), Etiqueta = "Alta" });

        // The member is saved first because the photo file name and the payment both need the
        // returned id.
        var socioId = repo.Add(socio, creds);

        // Foto (copia a la carpeta de fotos, como hace el resto de la app).
        if (_fotoTemp != null && File.Exists(_fotoTemp))
        {
            try
            {
                // The file is named after the member id with the source extension, e.g. id 42 and
                // foto.jpg give 42.jpg in FotosDir.
                var dest = Path.Combine(App.Db!.FotosDir, socioId + Path.GetExtension(_fotoTemp));
                File.Copy(_fotoTemp, dest, true);
                repo.SetFoto(socioId, dest);
            }
            catch { /* la foto es opcional; el alta no debe abortar por ella */ }
        }

        // Membresía + cobro + ticket (si hay plan y monto).
        if (PlanCombo.SelectedItem is Plan plan && decimal.TryParse(MontoBox.Text, out var monto) && monto > 0)
        {
            // Reached only with a selected plan and an amount that parses above zero; 0 or text
            // like "abc" saves the member without membership or payment. Renovar returns the
            // membership id that links the payment and the end date printed on the ticket.
            var (membresiaId, hasta) = new MembresiaRepository(App.Db!).Renovar(socioId, plan, uid);
            // Math.Max turns SelectedIndex -1 (nothing selected) into 0, the first method.
            var metodo = (MetodoPago)Math.Max(0, MetodoCombo.SelectedIndex);
            var concepto = "Inscripción " + plan.Nombre;
            // The payment is recorded before printing, so a printer error below leaves it stored.
            var cobroId = new PagoRepository(App.Db!).Registrar(socioId, membresiaId, monto, metodo, concepto, uid);
            try
            {
                var ticketPrinter = new TicketPrinter(App.Db!);
                // No ticket is printed when the printer reports itself inactive.
                if (ticketPrinter.Activo)
                    ticketPrinter.Imprimir(new TicketPrinter.DatosTicket(
                        cobroId.ToString(), DateTime.Now, socio.NombreCompleto,
                        concepto, monto, metodo.ToString(), hasta, null));
            }
            catch { /* impresora apagada / sin papel: el cobro ya quedó */ }
        }

        // Fires even if the photo copy or the ticket failed, because those errors were swallowed
        // above.
        Cerrar?.Invoke(this, EventArgs.Empty);
    }

    private void Cancelar(object sender, RoutedEventArgs e)
        => Cerrar?.Invoke(this, EventArgs.Empty);
}
