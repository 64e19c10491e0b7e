/*
 * Shows the member list and a detail panel for the selected member, and handles edits, photos,
 * card and code assignment, freezing, deletion and Excel import. _socio holds the selected member,
 * and Mostrar reloads it from the database and repaints the panel after each action. Reader input
 * reaches OnUid while the view is loaded; _esperandoTarjeta decides whether a read assigns the
 * card to the selected member or just finds its owner. Cobrar and Nuevo are raised so the host
 * window can open other screens.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dordevex.Data;
using Microsoft.Win32;

namespace Dordevex.App.Views;

/// <summary>
/// Socios: buscar, ver el estado de su membresía, pagos y visitas, y atenderlo (cobrar,
/// congelar, editar, foto, tarjeta o código, baja) o importar el directorio desde Excel.
/// </summary>
public partial class SociosView : UserControl
{
    /// <summary>Pide abrir cobros con este socio ya elegido.</summary>
    public event EventHandler<long>? Cobrar;
    /// <summary>Pide abrir el alta de un socio nuevo.</summary>
    public event EventHandler? Nuevo;

    /// <summary>
    /// The member shown in the detail panel; null when nothing is selected, which hides the panel.
    /// </summary>
    private Socio? _socio;
    /// <summary>
    /// Set by the assign-card button and cleared by the next read or by a selection change.
    /// </summary>
    private bool _esperandoTarjeta;

    public SociosView()
    {
        InitializeComponent();
        if (App.Db != null) ListaSocios.ItemsSource = new SocioRepository(App.Db).Listar();
        // OnUid is handed to Lector on Loaded and taken back on Unloaded, tying reads to the time
        // this view is on screen.
        Loaded += (_, _) => Lector.Empujar(OnUid);
        Unloaded += (_, _) => Lector.Quitar(OnUid);
    }

    /// <summary>Selecciona el primer socio de la lista (capturas de pantalla).</summary>
    public void DemoSeleccion()
    {
        // Does nothing on an empty list.
        if (ListaSocios.Items.Count > 0) ListaSocios.SelectedIndex = 0;
    }

    private void Buscar(object sender, RoutedEventArgs e) => EjecutarBusqueda();
    private void BuscarKey(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) EjecutarBusqueda(); }

    private void EjecutarBusqueda()
    {
        var repo = new SocioRepository(App.Db);
        // A blank search box falls back to Listar instead of searching.
        ListaSocios.ItemsSource = string.IsNullOrWhiteSpace(BuscarBox.Text) ? repo.Listar() : repo.Buscar(BuscarBox.Text);
    }

    private void SocioSeleccionado(object sender, SelectionChangedEventArgs e)
    {
        _socio = ListaSocios.SelectedItem as Socio;
        // Changing the selection cancels a pending card assignment.
        _esperandoTarjeta = false;
        MsgText.Text = "";
        Mostrar();
    }

    /// <summary>Con "Asignar tarjeta" pendiente, la lectura se asigna al socio; si no, busca al dueño de la tarjeta.</summary>
    private void OnUid(string uid)
    {
        var repo = new SocioRepository(App.Db);
        var dueno = repo.BuscarPorTarjetaOCodigo(uid);
        // Without a pending assignment, or with no member selected, a read only looks up the
        // card's owner and selects them, narrowing the list to that one member.
        if (!_esperandoTarjeta || _socio is null)
        {
            if (dueno is null) { Msg("Tarjeta no registrada: " + uid, false); return; }
            Seleccionar(dueno);
            return;
        }
        _esperandoTarjeta = false;
        // The card is refused if another member or an employee credential already matches it;
        // reading the selected member's own card passes and is assigned again.
        if ((dueno is not null && dueno.Id != _socio.Id) || new EmpleadoCredencialRepository(App.Db).BuscarPorTarjetaOCodigo(uid) is not null)
        { Msg("Esa tarjeta ya es de otra persona.", false); Mostrar(); return; }
        repo.AsignarTarjeta(_socio.Id, uid);
        Mostrar();
        Msg("✔ Tarjeta asignada.", true);
    }

    private void Seleccionar(Socio s)
    {
        // Replacing the list with the single member lets SelectedIndex 0 select it, which raises
        // SocioSeleccionado and shows the detail.
        ListaSocios.ItemsSource = new[] { s };
        ListaSocios.SelectedIndex = 0;
    }

    /// <summary>Vuelve a leer al socio elegido y pinta sus datos, estado, acciones e historial.</summary>
    private void Mostrar()
    {
        DetallePanel.Visibility = _socio is null ? Visibility.Collapsed : Visibility.Visible;
        VacioText.Visibility = _socio is null ? Visibility.Visible : Visibility.Collapsed;
        if (_socio is null) return;
        var repo = new SocioRepository(App.Db);
        // Keeps the old object if the row can no longer be found.
        _socio = repo.GetById(_socio.Id) ?? _socio;
        var s = _socio;

        NombreText.Text = s.NombreCompleto;
        NombreBox.Text = s.Nombre; ApPaternoBox.Text = s.ApellidoPaterno; ApMaternoBox.Text = s.ApellidoMaterno;
        TelBox.Text = s.Telefono; EmailBox.Text = s.Email; NotasBox.Text = s.Notas;
        ChkActivo.IsChecked = s.Activo;
        MostrarFoto(s.FotoPath);
        TarjetaText.Text = repo.TarjetaDe(s.Id) ?? "Sin tarjeta";
        BtnTarjeta.Content = _esperandoTarjeta ? "Acerca la tarjeta…" : "Asignar tarjeta";
        CodigoText.Text = repo.CodigoDe(s.Id) ?? "Sin código";

        var ev = new MembresiaRepository(App.Db).Evaluar(s.Id);
        // The status chooses a text and a color resource: a frozen membership shows its freeze
        // date in Warn; an allowed evaluation shows the end date and days left in Ok; anything
        // else uses Danger, with SIN MEMBRESÍA when there is no membership and the result is
        // Vencida, or otherwise the evaluation message in capitals.
        var congelada = ev.Membresia is { Estado: EstadoMembresia.Congelada };
        (EstadoText.Text, var color) =
            congelada ? ($"CONGELADA desde {ev.Membresia!.CongeladaDesde:dd/MM/yyyy}", "Warn")
            : ev.Permitido ? ($"AL CORRIENTE · vence {ev.Membresia?.FechaFin:dd/MM/yyyy} ({ev.DiasRestantes} día(s))", "Ok")
            : (ev.Membresia is null && ev.Resultado == ResultadoAcceso.Vencida ? "SIN MEMBRESÍA" : ev.Mensaje.ToUpperInvariant(), "Danger");
        EstadoText.Foreground = (Brush)Application.Current.Resources[color];
        // Freezing is offered only for an active membership whose end date is today or later; one
        // that ended yesterday hides the button.
        BtnCongelar.Visibility = ev.Membresia is { Estado: EstadoMembresia.Activa } m && m.FechaFin.Date >= DateTime.Today
            ? Visibility.Visible : Visibility.Collapsed;
        BtnDescongelar.Visibility = congelada ? Visibility.Visible : Visibility.Collapsed;

        PagosList.ItemsSource = new PagoRepository(App.Db).HistorialDe(s.Id)
            .Select(p => $"{p.Fecha:dd/MM/yy}  ·  {p.Concepto}  ·  {p.Monto:C0}").ToList();
        // Allowed visits read as entró; refused ones show the note stored with the access.
        VisitasList.ItemsSource = new AccesoRepository(App.Db).HistorialDe(s.Id)
            .Select(a => $"{a.Fecha:dd/MM/yy HH:mm}  ·  {(a.Resultado == ResultadoAcceso.Permitido ? "entró" : a.Nota)}").ToList();
    }

    private void MostrarFoto(string ruta)
    {
        var hay = !string.IsNullOrEmpty(ruta) && File.Exists(ruta);
        FotoPlaceholder.Visibility = hay ? Visibility.Collapsed : Visibility.Visible;
        // Clearing the source first means a missing file leaves only the placeholder, not the
        // previous member's photo.
        FotoImg.Source = null;
        if (!hay) return;
        var img = new BitmapImage();
        img.BeginInit();
        // OnLoad reads the whole file now and releases it, and IgnoreImageCache skips WPF's image
        // cache, so a photo overwritten under the same name appears with its new content.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        img.UriSource = new Uri(ruta);
        img.EndInit();
        FotoImg.Source = img;
    }

    private void CobrarClick(object sender, RoutedEventArgs e) { if (_socio is not null) Cobrar?.Invoke(this, _socio.Id); }

    private void NuevoSocio(object sender, RoutedEventArgs e) => Nuevo?.Invoke(this, EventArgs.Empty);

    private void Congelar(object sender, RoutedEventArgs e)
    {
        var ok = new MembresiaRepository(App.Db).Congelar(_socio!.Id);
        // Mostrar runs before the message so the panel already shows the new state.
        Mostrar();
        Msg(ok ? "✔ Membresía congelada: los días pausados se le devuelven al descongelar." : "No se pudo congelar.", ok);
    }

    private void Descongelar(object sender, RoutedEventArgs e)
    {
        var fin = new MembresiaRepository(App.Db).Descongelar(_socio!.Id);
        Mostrar();
        // Descongelar returns the new end date, or null when it fails.
        Msg(fin is null ? "No se pudo descongelar." : $"✔ Membresía reanudada: ahora vence el {fin:dd/MM/yyyy}.", fin is not null);
    }

    private void GuardarDatos(object sender, RoutedEventArgs e)
    {
        // Only the first name is required; the other fields are saved trimmed even when empty.
        if (string.IsNullOrWhiteSpace(NombreBox.Text)) { Msg("El nombre es obligatorio.", false); return; }
        var s = _socio!;
        s.Nombre = NombreBox.Text.Trim(); s.ApellidoPaterno = ApPaternoBox.Text.Trim(); s.ApellidoMaterno = ApMaternoBox.Text.Trim();
        s.Telefono = TelBox.Text.Trim(); s.Email = EmailBox.Text.Trim(); s.Notas = NotasBox.Text.Trim();
        s.Activo = ChkActivo.IsChecked == true;
        new SocioRepository(App.Db).Update(s);
        Mostrar();
        Msg("✔ Datos guardados.", true);
    }

    private void ElegirFoto(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "Imágenes|*.jpg;*.jpeg;*.png;*.bmp" };
        if (dlg.ShowDialog() == true) GuardarFoto(dlg.FileName);
    }

    private void TomarFoto(object sender, RoutedEventArgs e)
    {
        var cam = new CamaraWindow { Owner = Window.GetWindow(this) };
        if (cam.ShowDialog() == true && cam.FotoPath is not null) GuardarFoto(cam.FotoPath);
    }

    /// <summary>Copia la foto a la carpeta de fotos con el id del socio por nombre, como el alta.</summary>
    private void GuardarFoto(string origen)
    {
        try
        {
            // The file is named after the member id plus the source extension, e.g. 42.jpg, and
            // overwrites an earlier file of that name.
            var dest = Path.Combine(App.Db.FotosDir, _socio!.Id + Path.GetExtension(origen));
            File.Copy(origen, dest, true);
            new SocioRepository(App.Db).SetFoto(_socio.Id, dest);
            Mostrar();
        }
        catch (Exception ex) { Msg("No se pudo guardar la foto: " + ex.Message, false); }
    }

    private void AsignarTarjeta(object sender, RoutedEventArgs e)
    {
        // The next read in OnUid is taken as this member's new card.
        _esperandoTarjeta = true;
        BtnTarjeta.Content = "Acerca la tarjeta…";
        Msg("Acerca la tarjeta nueva al lector.", true);
    }

    private void GenerarCodigo(object sender, RoutedEventArgs e)
    {
        // Mostrar picks up the new code before the message reports it.
        var codigo = new SocioRepository(App.Db).GenerarYAsignarCodigo(_socio!.Id);
        Mostrar();
        Msg($"✔ Código {codigo} asignado (el anterior deja de servir).", true);
    }

    private void Eliminar(object sender, RoutedEventArgs e)
    {
        var s = _socio!;
        if (MessageBox.Show($"¿Eliminar a {s.NombreCompleto}?", "Eliminar socio", MessageBoxButton.YesNo, MessageBoxImage.Warning)
            != MessageBoxResult.Yes) return;
        var repo = new SocioRepository(App.Db);
        // When Delete returns false, the user may mark the member inactive instead, which keeps
        // the row.
        if (!repo.Delete(s.Id))
        {
            if (MessageBox.Show("Tiene cobros o visitas registrados y no se puede borrar.\n\n¿Darlo de baja (inactivo) en su lugar?",
                    "Eliminar socio", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes) return;
            s.Activo = false;
            repo.Update(s);
            Mostrar();
            Msg("✔ Socio dado de baja.", true);
            return;
        }
        // After a real delete the selection is cleared and the list reloaded, so Mostrar hides the
        // detail panel.
        _socio = null;
        EjecutarBusqueda();
        Mostrar();
    }

    private void DescargarPlantilla(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog { Title = "Guardar plantilla de socios", Filter = "Excel (*.xlsx)|*.xlsx", FileName = "Socios.xlsx" };
        if (dlg.ShowDialog() != true) return;
        // The active membership plans are passed to the template generator.
        try { ExcelSocios.GenerarPlantilla(dlg.FileName, Negocio.Nombre, new PlanRepository(App.Db).ActivosMembresias()); }
        catch (Exception ex) { Msg("No se pudo guardar la plantilla: " + ex.Message, false); return; }
        Msg("✔ Plantilla guardada. Llénala con tus socios y regrésala con \"Importar Excel…\".", true);
    }

    private void ImportarExcel(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = "Importar socios desde Excel", Filter = "Excel (*.xlsx)|*.xlsx" };
        if (dlg.ShowDialog() != true) return;
        ResultadoImportacionSocios res;
        try
        {
            // Passes the session user's id, or 1 when there is no session user.
            res = ImportadorSocios.Importar(new SocioRepository(App.Db), new PlanRepository(App.Db).ActivosMembresias(),
                AppSession.Current?.Id ?? 1, ExcelSocios.LeerFilas(dlg.FileName));
        }
        catch (Exception ex) { MessageBox.Show("No se pudo leer el archivo:\n" + ex.Message, "Importar socios", MessageBoxButton.OK, MessageBoxImage.Error); return; }
        // The list is reloaded before the summary so imported members show at once; any row errors
        // are listed under the summary and switch the icon to a warning.
        EjecutarBusqueda();
        MessageBox.Show(res.Resumen + (res.Errores.Count > 0 ? "\n\n" + string.Join("\n", res.Errores) : ""),
            "Importar socios", MessageBoxButton.OK, res.Errores.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    private void Msg(string texto, bool ok)
    {
        MsgText.Foreground = (Brush)Application.Current.Resources[ok ? "Ok" : "Danger"];
        MsgText.Text = texto;
    }
}
