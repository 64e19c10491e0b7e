/*
 * Code-behind for a WPF view that lists every member as a markable row, generates missing codes,
 * previews a credential, prints the marked credentials, or hands one member's QR image to
 * WhatsApp. Cargar fills the shared _filas list from the database. Each later action reads the
 * Marcado and Codigo state of the rows and then calls Actualizar, which recomputes the counters
 * and the preview. The chosen printer and the reception permission persist through
 * ConfigRepository keys, so later sessions reuse them. When App.Db is null the constructor leaves
 * the list empty.
 */
using System.Windows;
using System.Windows.Controls;
using Dordevex.Data;

namespace Dordevex.App.Views;

public partial class CredencialesView : UserControl
{
    public CredencialesView()
    {
        InitializeComponent();
        // Index 0 means the color template, because Plantilla returns black-and-white only for
        // index 1.
        CmbPlantilla.SelectedIndex = 0;
        CargarImpresoras();
        if (AppSession.IsAdmin && App.Db is not null)
        {
            ChkPermRecepcion.Visibility = Visibility.Visible;
            // The stored value must be exactly "1" for the box to be checked. A missing or
            // different value leaves it unchecked, and only admins see the box at all.
            ChkPermRecepcion.IsChecked = new ConfigRepository(App.Db).Get("perm.recepcion_credenciales") == "1";
        }
        if (App.Db is not null) Cargar();
    }

    private void CambioPermRecepcion(object sender, RoutedEventArgs e)
    {
        if (App.Db is null) return;
        // An indeterminate (null) checkbox state is stored as "0".
        new ConfigRepository(App.Db).Set("perm.recepcion_credenciales", (ChkPermRecepcion.IsChecked ?? false) ? "1" : "0");
    }

    private bool DobleCara => ChkDoble.IsChecked ?? false;
    private PlantillaCredencial Plantilla => CmbPlantilla.SelectedIndex == 1
        ? PlantillaCredencial.BlancoNegro : PlantillaCredencial.Color;
    /// <summary>
    /// The default entry's display text doubles as a sentinel. Selecting it yields null, and null
    /// later means "print to the system default".
    /// </summary>
    private string? Impresora => (CmbImpresora.SelectedItem as string) is { } p && p != PredeterminadaTexto
        ? p : null;

    private const string PredeterminadaTexto = "Predeterminada del sistema";

    private void CargarImpresoras()
    {
        // While this flag is set, CambioImpresora ignores selection changes. Without it, filling
        // the combo and restoring the selection would write back to the saved setting during load.
        _cargandoImpresoras = true;
        try
        {
            CmbImpresora.Items.Add(PredeterminadaTexto);
            try
            {
                // If printer enumeration throws, the exception is swallowed and the combo holds
                // only the default entry.
                foreach (string nombre in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                    CmbImpresora.Items.Add(nombre);
            }
            catch { }

            var guardada = App.Db is not null
                ? new ConfigRepository(App.Db).Get("credencial.impresora") ?? ""
                : "";
            // A saved printer that is no longer installed falls back to the default entry. For
            // example, a saved "Oficina" that is missing from Items selects "Predeterminada del
            // sistema".
            CmbImpresora.SelectedItem = !string.IsNullOrEmpty(guardada) && CmbImpresora.Items.Contains(guardada)
                ? guardada : PredeterminadaTexto;
        }
        finally
        {
            _cargandoImpresoras = false;
        }
    }

    private void CambioImpresora(object sender, SelectionChangedEventArgs e)
    {
        if (_cargandoImpresoras || App.Db is null) return;
        // The default entry is saved as an empty string, which CargarImpresoras treats as "nothing
        // saved".
        new ConfigRepository(App.Db).Set("credencial.impresora", Impresora ?? "");
    }
    private bool _cargandoImpresoras;

    private void Cargar()
    {
        var repo = new SocioRepository(App.Db!);
        _filas.Clear();
        // Contar's result is passed to Listar, raised to 1 when the table is empty. Each row also
        // costs one CodigoDe lookup.
        foreach (var s in repo.Listar(Math.Max(1, repo.Contar())))
            _filas.Add(new Fila
            {
                Id = s.Id,
                Nombre = s.NombreCompleto,
                Telefono = s.Telefono,
                FotoPath = s.FotoPath,
                Codigo = repo.CodigoDe(s.Id),
            });
        // Reassigning the same List reference would not refresh the ListBox, and neither List nor
        // Codigo raises change notifications. Clearing ItemsSource first forces a full rebind.
        ListaSocios.ItemsSource = null;
        ListaSocios.ItemsSource = _filas;
        Actualizar();
    }

    private void Actualizar()
    {
        var marcados = _filas.Count(f => f.Marcado);
        var sinCodigo = _filas.Count(f => string.IsNullOrEmpty(f.Codigo));
        ContadorText.Text = $"{_filas.Count} socio(s) · {marcados} seleccionado(s) · {sinCodigo} sin código";

        if (marcados > 0)
        {
            var porHoja = CredencialPrinter.PorHoja(DobleCara);
            // With 7 marked rows and a PorHoja of 4, the count is Ceiling(1.75), which gives 2
            // sheets. The double-sided flag feeds PorHoja, so the count depends on it.
            var hojas = (int)Math.Ceiling(marcados / (double)porHoja);
            HojasText.Text = $"Se imprimirán {marcados} credencial(es): {hojas} hoja(s) carta, {porHoja} por hoja.";
        }
        else HojasText.Text = "Marca a los socios que quieras imprimir.";

        RefrescarPreview();
    }

    // ---------------------------------------------------------------- vista previa

    private void RefrescarPreview()
    {
        if (PreviewImg is null) return;   // evento durante la creación
        try
        {
            var primero = _filas.FirstOrDefault(f => f.Marcado);
            // The preview shows the first marked row, or CredencialPrinter's sample when nothing
            // is marked. A missing code is rendered as "SIN-CODIGO", and only the front side is
            // drawn.
            var datos = primero is null
                ? CredencialPrinter.Muestra()
                : new CredencialPrinter.DatosCredencial(primero.Nombre, primero.Codigo ?? "SIN-CODIGO", primero.FotoPath);

            var ruta = new CredencialPrinter().GuardarMuestraPng(datos, Plantilla, anverso: true);
            var img = new System.Windows.Media.Imaging.BitmapImage();
            img.BeginInit();
            // OnLoad reads the whole file into memory, so the PNG is not held open.
            // IgnoreImageCache makes WPF read the file again even when it reuses an already-loaded
            // path.
            img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            img.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
            img.UriSource = new Uri(ruta);
            img.EndInit();
            PreviewImg.Source = img;
        }
        catch (Exception ex)
        {
            Msg("No se pudo generar la vista previa: " + ex.Message, false);
        }
    }

    private void CambioPlantilla(object sender, SelectionChangedEventArgs e) => RefrescarPreview();
    /// <summary>
    /// The double-sided flag changes how many credentials fit per sheet, so this handler recomputes
    /// the sheet text as well as the preview.
    /// </summary>
    private void CambioDoble(object sender, RoutedEventArgs e) => Actualizar();

    /// <summary>Marcar / desmarcar al dar clic sobre el renglón.</summary>
    private void FilaClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A click on anything other than a row element whose DataContext is a Fila is ignored.
        if (sender is not FrameworkElement { DataContext: Fila f }) return;
        f.Marcado = !f.Marcado;
        Actualizar();
    }

    private void TodosClick(object sender, RoutedEventArgs e)
    {
        // An indeterminate "select all" state counts as unmarking every row.
        var marcar = ChkTodos.IsChecked ?? false;
        foreach (var f in _filas) f.Marcado = marcar;
        Actualizar();
    }

    // ---------------------------------------------------------------- códigos

    private void GenerarFaltantes(object sender, RoutedEventArgs e)
    {
        var repo = new SocioRepository(App.Db!);
        // Si hay marcados con quienes trabajar; si no, todos los que no tengan código
        var objetivos = _filas.Any(f => f.Marcado)
            ? _filas.Where(f => f.Marcado && string.IsNullOrEmpty(f.Codigo)).ToList()
            : _filas.Where(f => string.IsNullOrEmpty(f.Codigo)).ToList();

        // This is also reached when rows are marked but every marked row already has a code.
        // Unmarked rows without codes are left alone in that case.
        if (objetivos.Count == 0)
        {
            Msg("Todos los socios elegidos ya tienen código.", true);
            return;
        }

        var hechos = 0;
        foreach (var f in objetivos)
        {
            try
            {
                // The loop stops at the first failure. Codes assigned before it stay on their rows
                // and are shown after the rebind below.
                f.Codigo = repo.GenerarYAsignarCodigo(f.Id);
                hechos++;
            }
            catch (Exception ex) { Msg($"Se generaron {hechos} y falló en {f.Nombre}: {ex.Message}", false); break; }
        }

        // Codigo was changed in place without notification, so the list is rebound to show the new
        // codes.
        ListaSocios.ItemsSource = null;
        ListaSocios.ItemsSource = _filas;
        Actualizar();
        // The success message appears only when every target got a code. Otherwise the failure
        // message written inside the loop stays visible, since Actualizar does not touch MsgText.
        if (hechos == objetivos.Count) Msg($"✔ Se generaron {hechos} código(s). Ya puedes imprimir.", true);
    }

    // ---------------------------------------------------------------- impresión

    private void Imprimir(object sender, RoutedEventArgs e)
    {
        var elegidos = _filas.Where(f => f.Marcado).ToList();
        if (elegidos.Count == 0) { Msg("Primero marca a los socios que quieres imprimir.", false); return; }

        var sinCodigo = elegidos.Where(f => string.IsNullOrEmpty(f.Codigo)).ToList();
        if (sinCodigo.Count > 0)
        {
            Msg($"{sinCodigo.Count} socio(s) marcado(s) no tienen código. Usa \"Generar códigos faltantes\" primero.", false);
            return;
        }

        // The check just above guarantees that every chosen row has a code, which justifies the
        // null-forgiving operator.
        var datos = elegidos.Select(f => new CredencialPrinter.DatosCredencial(f.Nombre, f.Codigo!, f.FotoPath)).ToList();

        var impresora = Impresora;

        // Protección: si se va a imprimir con la PREDETERMINADA pero esa es la
        // térmica del ticket, el QR sale cortado. Se advierte antes de imprimir.
        if (impresora is null)
        {
            var pred = ImpresoraPredeterminada();
            var ticket = new ConfigRepository(App.Db!).Get("ticket.impresora") ?? "";
            // When no ticket printer is configured, this check is skipped and the general
            // confirmation below is shown instead. The names are compared case-insensitively.
            if (!string.IsNullOrEmpty(ticket)
                && string.Equals(pred, ticket, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    $"La impresora predeterminada ({pred}) es la del ticket (térmica): " +
                    $"las credenciales saldrían cortadas.\n\n" +
                    $"Arriba, en “Impresora de credenciales”, elige tu impresora de hojas.",
                    "Elige la impresora de credenciales", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var r = MessageBox.Show(
                $"No elegiste impresora de credenciales.\n\n" +
                $"Se usará la predeterminada del sistema: {pred}.\n" +
                $"Si esa es la térmica del ticket, el QR saldrá cortado.\n\n¿Continuar?",
                "Impresora de credenciales", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Any answer other than Yes cancels printing.
            if (r != MessageBoxResult.Yes) return;
        }

        try
        {
            new CredencialPrinter().Imprimir(datos, Plantilla, DobleCara, impresora);
            // A null printer is reported by the name of the current system default.
            Msg($"✔ Se enviaron {datos.Count} credencial(es) a {impresora ?? ImpresoraPredeterminada()}.", true);
        }
        catch (Exception ex) { Msg("No se pudo imprimir: " + ex.Message, false); }
    }

    private static string ImpresoraPredeterminada()
    {
        try
        {
            var s = new System.Drawing.Printing.PrinterSettings();
            // Returns "(ninguna)" both when the default settings are invalid and when querying
            // them throws.
            return s.IsValid ? s.PrinterName : "(ninguna)";
        }
        catch { return "(ninguna)"; }
    }

    private void EnviarWhatsApp(object sender, RoutedEventArgs e)
    {
        var marcados = _filas.Where(f => f.Marcado).ToList();
        // Exactly one marked row is required, and zero or several marked rows get different
        // messages.
        if (marcados.Count != 1)
        {
            Msg(marcados.Count == 0
                ? "Marca al socio al que le quieres mandar su QR."
                : "Se manda de uno en uno: deja marcado solo un socio.", false);
            return;
        }

        var f = marcados[0];
        if (string.IsNullOrEmpty(f.Codigo))
        {
            Msg("Ese socio todavía no tiene código. Usa \"Generar códigos faltantes\".", false);
            return;
        }
        if (!Telefonos.EsEnviable(f.Telefono))
        {
            Msg(f.Nombre + " no tiene un teléfono válido (se necesitan 10 dígitos). Corrígelo en su ficha.", false);
            return;
        }

        try
        {
            // The image is built before Enviar is called, and any exception from either step lands
            // in the catch below.
            var imagen = WhatsAppQr.GenerarImagenVertical(f.Nombre, f.Codigo!);
            // Se abre el chat y la imagen queda lista para pegarla con Ctrl+V.
            var error = WhatsAppQr.Enviar(f.Telefono, f.Nombre, imagen);

            // Enviar signals failure by returning a message, which is shown as-is. A null return
            // means the chat was opened.
            if (error is not null)
            {
                Msg(error, false);
                return;
            }

            Msg("✔ Chat de " + f.Nombre + " abierto. La imagen ya está copiada: pega con Ctrl+V y envía.", true);
            MessageBox.Show(
                "Se abrió el chat de " + f.Nombre + " en WhatsApp y su credencial YA ESTÁ COPIADA.\n\n" +
                "En la ventana de WhatsApp solo tienes que:\n\n" +
                "   1.  Pegar con  Ctrl + V\n" +
                "   2.  Presionar Enviar\n\n" +
                "(La imagen no se manda sola: hay que pegarla.)",
                "Pega la credencial en WhatsApp", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { Msg("No se pudo preparar el envío: " + ex.Message, false); }
    }

    private void Msg(string text, bool ok)
    {
        // The color comes from the application resources "Ok" or "Danger". A resource that is
        // missing or not a Brush yields null.
        MsgText.Foreground = Application.Current.Resources[ok ? "Ok" : "Danger"] as System.Windows.Media.Brush;
        MsgText.Text = text;
    }

    /// <summary>Un socio en la lista: su código (o la falta del mismo).</summary>
    public sealed class Fila : System.ComponentModel.INotifyPropertyChanged
    {
        private bool _marcado;
        public string Nombre { get; init; } = "";
        public string Telefono { get; init; } = "";
        public string? FotoPath { get; init; }
        public long Id { get; init; }
        /// <summary>
        /// Codigo has a plain setter with no notification, which is why callers rebind ListaSocios
        /// after changing it.
        /// </summary>
        public string? Codigo { get; set; }

        /// <summary>Muestra bonita: el código o "sin código".</summary>
        public string EstadoCodigo => string.IsNullOrEmpty(Codigo) ? "sin código" : Codigo!;

        // Marcado para imprimir. INotifyPropertyChanged porque el renglón lo
        // pinta distinto y el contador se actualiza al instante.
        public bool Marcado
        {
            get => _marcado;
            // Assigning the current value returns early, so PropertyChanged fires only on a real
            // change.
            set { if (_marcado == value) return; _marcado = value;
                  PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Marcado))); }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// _filas is the single list that every handler reads and mutates. It is also what ListaSocios
    /// binds to.
    /// </summary>
    private readonly List<Fila> _filas = new();
}
