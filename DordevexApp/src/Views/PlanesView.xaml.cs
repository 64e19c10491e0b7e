/*
 * Code-behind for a plan editor. It loads plans from a PlanRepository into a list as Fila rows,
 * fills an edit form when a row is selected, and validates the form and saves it back as a Plan.
 * The _editandoId field is the shared state that ties the handlers together: 0 means the form
 * creates a new plan, and any other value is the plan that Save, Deactivate and Delete act on.
 * Allowed weekdays are kept as a 7-bit mask that is read from and painted onto seven toggle
 * buttons. After a successful save, deactivate or delete, the list is reloaded and the form is
 * reset through Nuevo_Click, while moving a plan reselects it instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dordevex.Data;

namespace Dordevex.App.Views;

public partial class PlanesView : UserControl
{
    // ---------- helpers ----------
    public sealed class Fila
    {
        public long Id { get; init; }
        public string Nombre { get; init; } = "";
        public decimal Precio { get; init; }
        public TipoVigencia Vigencia { get; init; }
        public int DiasVigencia { get; init; }
        public int MesesVigencia { get; init; }
        public CategoriaPlan Categoria { get; init; }
        public TipoAcceso Acceso { get; init; }
        public int Dias { get; init; }
        public bool Activo { get; init; }
        public string HoraInicio { get; init; } = "";
        public string HoraFin { get; init; } = "";
        // Texto ya formateado para la lista (con el símbolo y la etiqueta de vigencia)
        public string PrecioTexto => Precio.ToString("C0");
        /// <summary>
        /// Meses reads MesesVigencia and Cargo shows a fixed label, while every other value falls
        /// through to DiasVigencia. For example, MesesVigencia 3 gives "3 meses" and DiasVigencia 1
        /// gives "1 día".
        /// </summary>
        public string VigenciaTexto => Vigencia switch
        {
            TipoVigencia.Meses => MesesVigencia == 1 ? "1 mes" : $"{MesesVigencia} meses",
            TipoVigencia.Cargo => "Cargo",
            _ => DiasVigencia == 1 ? "1 día" : $"{DiasVigencia} días",
        };
        public string EstadoTexto => !Activo ? "Inactivo" : "Activo";
    }

    /// <summary>
    /// Bits 0 through 6 are all set: 1+2+4+8+16+32+64 = 127.
    /// </summary>
    private const int TodosLosDias = 127;   // Lun…Dom
    /// <summary>
    /// Bits 0 through 4 are set (1+2+4+8+16 = 31), which are the first five buttons in the bit
    /// order below.
    /// </summary>
    private const int LunesAViernes = 31;   // Lun…Vie

    // Checkboxes en orden de bit: Lun=1 … Dom=64
    private System.Windows.Controls.Primitives.ToggleButton[] BotonesDia
        => new[] { ChkD0, ChkD1, ChkD2, ChkD3, ChkD4, ChkD5, ChkD6 };

    /// <summary>
    /// Box i sets bit i, so checking only the first and third boxes gives 1|4 = 5. An indeterminate
    /// (null) box counts as unchecked.
    /// </summary>
    private int LeerDias()
    {
        int mask = 0;
        var ys = BotonesDia;
        for (int i = 0; i < 7; i++)
            if (ys[i].IsChecked == true) mask |= 1 << i;
        return mask;
    }

    /// <summary>
    /// This is the inverse of LeerDias. Bits above 6 are ignored, so 31 checks the first five boxes
    /// and clears the last two.
    /// </summary>
    private void PintarDias(int mask)
    {
        var ys = BotonesDia;
        for (int i = 0; i < 7; i++)
            ys[i].IsChecked = (mask & (1 << i)) != 0;
    }

    /// <summary>
    /// Set by row selection and cleared by Nuevo_Click or an empty selection. It becomes Plan.Id on
    /// save and picks Add or Update.
    /// </summary>
    private long _editandoId;                        // 0 = nuevo
    private readonly PlanRepository _repo = new(App.Db);

    public PlanesView()
    {
        // InitializeComponent must run first because Recargar and Nuevo_Click use the named
        // controls. Nuevo_Click then leaves the form in new-plan state.
        InitializeComponent();
        Recargar();
        Nuevo_Click(this, new RoutedEventArgs());
    }

    // ---------- carga y selección ----------
    private void Recargar()
    {
        // Replacing ItemsSource clears the selection. If the handler stayed attached, that would
        // run the no-selection branch, zero _editandoId and disable the buttons in the middle of a
        // reload.
        Lista.SelectionChanged -= Lista_SelectionChanged;
        Lista.ItemsSource = _repo.Todos().Select(p => new Fila
        {
            Id = p.Id, Nombre = p.Nombre, Precio = p.Precio, Vigencia = p.Vigencia,
            DiasVigencia = p.DiasVigencia, MesesVigencia = p.MesesVigencia,
            Categoria = p.Categoria, Acceso = p.Acceso, HoraInicio = p.HoraInicio,
            HoraFin = p.HoraFin, Dias = p.Dias, Activo = p.Activo
        }).ToList();
        Lista.SelectionChanged += Lista_SelectionChanged;
    }

    private void Lista_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // No selection, which includes the null that Nuevo_Click sets, only clears the id and
        // disables the buttons. The form fields keep whatever they hold.
        if (Lista.SelectedItem is not Fila f)
        {
            _editandoId = 0;
            BtnDesactivar.IsEnabled = false;
            BtnEliminar.IsEnabled = false;
            return;
        }
        _editandoId = f.Id;
        TxtTitulo.Text = "Editar plan";
        TxtNombre.Text = f.Nombre;
        // "0.##" drops trailing zeros and the currency symbol that PrecioTexto adds, so 350.50
        // shows as 350.5 and Guardar_Click can parse it back.
        TxtPrecio.Text = f.Precio.ToString("0.##");
        TxtDias.Text = f.DiasVigencia.ToString();
        TxtMeses.Text = f.MesesVigencia.ToString();
        // This relies on the combo items being listed in the same order as the enum values.
        CmbTipoVigencia.SelectedIndex = (int)f.Vigencia;   // Días=0, Meses=1
        CmbCategoria.SelectedIndex = (int)f.Categoria;
        ChkActivo.IsChecked = f.Activo;
        // Deactivate is offered only while the plan is active.
        BtnDesactivar.IsEnabled = f.Activo;
        BtnEliminar.IsEnabled = true;
        var conHorario = f.Acceso == TipoAcceso.Horario;
        ChkHorario.IsChecked = conHorario;
        // A plan without a schedule shows every day checked, so switching the schedule on starts
        // from the full mask.
        PintarDias(conHorario ? f.Dias : TodosLosDias);
        TxtHoraIni.Text = f.HoraInicio;
        TxtHoraFin.Text = f.HoraFin;
        PanelHorario.Visibility = conHorario ? Visibility.Visible : Visibility.Collapsed;
        TxtMsg.Visibility = Visibility.Collapsed;
    }

    // ---------- vigencia ----------
    private void TipoVigencia_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when nothing is selected, and Math.Max clamps it to 0 before the
        // cast.
        var tipo = (TipoVigencia)Math.Max(0, CmbTipoVigencia.SelectedIndex);
        // Cargo hides both the days panel and the months panel.
        PanelDias.Visibility = tipo == TipoVigencia.Dias ? Visibility.Visible : Visibility.Collapsed;
        PanelMeses.Visibility = tipo == TipoVigencia.Meses ? Visibility.Visible : Visibility.Collapsed;
        TxtVigenciaHelp.Text = tipo switch
        {
            TipoVigencia.Meses => "Vence el mismo día del mes (paga el 15 → vence el 15), sin importar 28/30/31.",
            TipoVigencia.Cargo => "Solo cobra (inscripción, penalización). NO le suma días de acceso al socio; se cobra en Cobros.",
            _ => "Vence a los N días de pagar (o de su vencimiento actual si renueva antes).",
        };
    }

    private void Horario_Toggled(object sender, RoutedEventArgs e)
    {
        var on = ChkHorario.IsChecked == true;
        PanelHorario.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // Guardar_Click rejects an empty mask, so turning the schedule on with no days checked
        // restores all seven.
        if (on && LeerDias() == 0) PintarDias(TodosLosDias);   // que nunca quede sin días
    }

    private void DiasLV_Click(object sender, RoutedEventArgs e) => PintarDias(LunesAViernes);
    private void DiasTodos_Click(object sender, RoutedEventArgs e) => PintarDias(TodosLosDias);

    /// <summary>
    /// Selecciona el primer plan CON horario y lo deja listo para editar.
    /// </summary>
    public void SeleccionarConHorario()
    {
        // ItemsSource is the List<Fila> built by Recargar. Before the first load this returns
        // without doing anything.
        if (Lista.ItemsSource is not IEnumerable<Fila> filas) return;
        // When no plan matches, FirstOrDefault gives null, which clears the selection and sends
        // the handler down its no-selection path.
        var conHorario = filas.FirstOrDefault(f => f.Acceso == TipoAcceso.Horario);
        Lista.SelectedItem = conHorario;   // dispara Lista_SelectionChanged
    }

    /// <summary>
    /// Selecciona el primer plan de vigencia MENSUAL (calendario).
    /// </summary>
    public void SeleccionarMesCalendario()
    {
        if (Lista.ItemsSource is not IEnumerable<Fila> filas) return;
        var mes = filas.FirstOrDefault(f => f.Vigencia == TipoVigencia.Meses);
        Lista.SelectedItem = mes;   // dispara Lista_SelectionChanged
    }

    /// <summary>
    /// Selecciona el primer plan de Cargo (inscripción/penalización) para editarlo.
    /// </summary>
    public void SeleccionarCargo()
    {
        if (Lista.ItemsSource is not IEnumerable<Fila> filas) return;
        var cargo = filas.FirstOrDefault(f => f.Vigencia == TipoVigencia.Cargo);
        Lista.SelectedItem = cargo;   // dispara Lista_SelectionChanged
    }

    // ---------- acciones ----------
    private void Nuevo_Click(object sender, RoutedEventArgs e)
    {
        _editandoId = 0;
        TxtTitulo.Text = "Nuevo plan";
        TxtNombre.Clear();
        TxtPrecio.Clear();
        // These defaults fill both duration boxes, so the value the user types survives a switch
        // between days and months.
        TxtDias.Text = "30";
        TxtMeses.Text = "1";
        CmbTipoVigencia.SelectedIndex = 0;
        CmbCategoria.SelectedIndex = 0;
        ChkActivo.IsChecked = true;            // opción por defecto: activado
        BtnDesactivar.IsEnabled = false;
        BtnEliminar.IsEnabled = false;
        ChkHorario.IsChecked = false;
        PanelHorario.Visibility = Visibility.Collapsed;
        PintarDias(TodosLosDias);
        TxtHoraIni.Clear();
        TxtHoraFin.Clear();
        TxtMsg.Visibility = Visibility.Collapsed;
        // If a row was selected, this fires the handler's no-selection branch. That branch repeats
        // the reset of the id and buttons and leaves the fields set above untouched.
        Lista.SelectedItem = null;
    }

    private void Guardar_Click(object sender, RoutedEventArgs e)
    {
        var nombre = TxtNombre.Text.Trim();
        if (nombre.Length == 0) { Error("Escribe el nombre del plan."); return; }
        // The price is parsed with the current culture. Zero is allowed and negative values are
        // rejected.
        if (!decimal.TryParse(TxtPrecio.Text, out var precio) || precio < 0) { Error("Captura un precio válido."); return; }

        var vigencia = (TipoVigencia)Math.Max(0, CmbTipoVigencia.SelectedIndex);
        int dias, meses;
        if (vigencia == TipoVigencia.Meses)
        {
            if (!int.TryParse(TxtMeses.Text, out meses) || meses < 1) { Error("La duración debe ser de al menos 1 mes."); return; }
            // In months mode the days value is not used, so bad input falls back to 30 instead of
            // blocking the save.
            if (!int.TryParse(TxtDias.Text, out dias) || dias < 1) dias = 30;   // los días quedan sin uso
        }
        else if (vigencia == TipoVigencia.Cargo)
        {
            // Cargo no vence: la vigencia no aplica. Se guardan defaults inocuos.
            dias = 30;
            meses = 1;
        }
        else
        {
            if (!int.TryParse(TxtDias.Text, out dias) || dias < 1) { Error("La vigencia debe ser de al menos 1 día."); return; }
            // The same fallback applies in reverse: in days mode an invalid months value becomes
            // 1.
            if (!int.TryParse(TxtMeses.Text, out meses) || meses < 1) meses = 1;        // los meses quedan sin uso
        }

        // Without a schedule the plan is saved as free access with all seven days and empty hours.
        var acceso = TipoAcceso.Libre;
        var dias7 = TodosLosDias;
        string ini = "", fin = "";
        if (ChkHorario.IsChecked == true)
        {
            acceso = TipoAcceso.Horario;
            dias7 = LeerDias();
            if (dias7 == 0) { Error("Selecciona al menos un día permitido."); return; }
            ini = TxtHoraIni.Text.Trim();
            fin = TxtHoraFin.Text.Trim();
            bool tieneIni = ini.Length > 0, tieneFin = fin.Length > 0;
            // Both hours must be given or both left blank. Blank hours mean the schedule limits
            // only the days.
            if (tieneIni != tieneFin) { Error("Captura AMBAS horas (desde y hasta), o deja las dos en blanco."); return; }
            if (tieneIni)
            {
                if (!TimeOnly.TryParse(ini, out var t1) || !TimeOnly.TryParse(fin, out var t2))
                { Error("Las horas deben tener formato HH:mm (por ejemplo 06:00 y 08:00)."); return; }
                // Equal times and ranges that cross midnight, such as 22:00 to 02:00, are
                // rejected.
                if (t2 <= t1) { Error("La hora 'hasta' debe ser mayor que la hora 'desde'."); return; }
                // Times are stored normalized, so "6:00" is saved as "06:00".
                ini = t1.ToString("HH:mm"); fin = t2.ToString("HH:mm");
            }
        }

        var p = new Plan
        {
            Id = _editandoId, Nombre = nombre, Precio = precio, Vigencia = vigencia,
            DiasVigencia = dias, MesesVigencia = meses,
            Categoria = (CategoriaPlan)Math.Max(0, CmbCategoria.SelectedIndex),
            Acceso = acceso, Dias = dias7, HoraInicio = ini, HoraFin = fin, Activo = ChkActivo.IsChecked == true
        };

        // An _editandoId of 0 inserts a new plan; any other value updates the row with that Id.
        if (_editandoId == 0) _repo.Add(p);
        else _repo.Update(p);

        Recargar();
        // The form is cleared after saving, ready for a new plan.
        Nuevo_Click(this, e);
    }

    private void Subir_Click(object sender, RoutedEventArgs e) => Mover(-1);
    private void Bajar_Click(object sender, RoutedEventArgs e) => Mover(+1);

    /// <summary>
    /// Mueve el plan seleccionado una posición y MANTIENE la selección sobre él (aunque
    /// la recarga reordene la lista): busca su nueva posición por Id.
    /// </summary>
    private void Mover(int dir)
    {
        // dir is -1 for up and +1 for down. The repository applies the change in order.
        if (Lista.SelectedItem is not Fila f) { Error("Selecciona un plan de la lista para moverlo."); return; }
        var id = f.Id;
        _repo.Mover(id, dir);
        Recargar();
        // Recargar builds new Fila objects, so the old reference would not match anything. Looking
        // the row up by Id reselects it, and the handler then refills the form from that fresh
        // row.
        if (Lista.ItemsSource is IEnumerable<Fila> filas)
            Lista.SelectedItem = filas.FirstOrDefault(x => x.Id == id); // _editandoId se conserva intacto
    }

    private void Desactivar_Click(object sender, RoutedEventArgs e)
    {
        // This does nothing unless a plan is loaded in the form.
        if (_editandoId == 0) return;
        if (MessageBox.Show(
                $"¿Desactivar el plan \"{TxtNombre.Text}\"? Dejará de aparecer al cobrar (no se borra el historial).",
                "Confirmar", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        _repo.SetActivo(_editandoId, false);
        Recargar();
        Nuevo_Click(this, e);
    }

    private void Eliminar_Click(object sender, RoutedEventArgs e)
    {
        if (_editandoId == 0) return;
        var nombre = TxtNombre.Text.Trim();
        // Plans already used by members cannot be deleted. The user is pointed to deactivation
        // instead.
        if (_repo.TieneHistorial(_editandoId))
        {
            MessageBox.Show(
                $"No se puede eliminar \"{nombre}\" porque ya hay socios con membresías de este plan " +
                "(se perdería su nombre en el corte de caja y los reportes).\n\n" +
                "Usa \"Desactivar\" para ocultarlo al cobrar sin perder el historial.",
                "Eliminar plan", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show(
                $"¿Eliminar el plan \"{nombre}\"? Ningún socio lo ha usado, así que se borra por completo.\n\nEsto NO se puede deshacer.",
                "Eliminar plan", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // This point is reached only after the history check and the user's confirmation.
        _repo.Delete(_editandoId);
        Recargar();
        Nuevo_Click(this, e);
    }

    private void Error(string msg)
    {
        // The message stays visible until a selection or Nuevo_Click hides it again.
        TxtMsg.Foreground = (System.Windows.Media.Brush)Application.Current.Resources["Danger"];
        TxtMsg.Text = msg;
        TxtMsg.Visibility = Visibility.Visible;
    }
}
