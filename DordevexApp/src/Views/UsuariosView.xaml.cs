/*
 * Lets the owner list, create, edit and remove system users through one form that switches between
 * new and edit mode. Selecting a row loads that user into the form and stores it in _editando,
 * while Nuevo clears both, so Guardar and Eliminar act on whatever _editando holds at that moment.
 * Each save or removal first runs its checks: blank or duplicate name, missing password on
 * creation, and the last-active-owner guard. After a write, the list is reloaded from the
 * repository and the form goes back to new mode.
 */
using System.Windows;
using System.Windows.Controls;
using Dordevex.Data;

namespace Dordevex.App.Views;

/// <summary>
/// Usuarios del sistema (solo el dueño): alta, edición, baja. Un nombre repetido se rechaza, el
/// último dueño activo no se puede degradar ni desactivar, y quien tiene movimientos se desactiva
/// en lugar de borrarse.
/// </summary>
public partial class UsuariosView : UserControl
{
    /// <summary>
    /// Row wrapper for the list, so the ListBox can bind to Texto instead of the raw Usuario.
    /// </summary>
    private sealed record Fila(Usuario U)
    {
        /// <summary>
        /// An active Admin shows as "name  ·  Dueño", and an inactive Trabajador shows as "name  ·
        /// Recepción  ·  inactivo".
        /// </summary>
        public string Texto => $"{U.Nombre}  ·  {(U.Rol == RolUsuario.Admin ? "Dueño" : "Recepción")}{(U.Activo ? "" : "  ·  inactivo")}";
    }

    /// <summary>
    /// Reads the password through Value and empties it through Clear, whichever of the two password
    /// controls is showing.
    /// </summary>
    private readonly RevealBox _pass;
    /// <summary>
    /// Null while creating a user; otherwise the user loaded by Seleccion.
    /// </summary>
    private Usuario? _editando;

    public UsuariosView()
    {
        InitializeComponent();
        // Comes after InitializeComponent because the controls it wraps exist only once that has
        // run.
        _pass = new RevealBox(PassBox, PassText, BtnVer);
        Cargar();
        // The view opens in new-user mode with an empty form.
        Nuevo(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Builds a new repository on every access.
    /// </summary>
    private UsuarioRepository Repo => new(App.Db);

    private void Cargar() => Lista.ItemsSource = Repo.GetAll().Select(u => new Fila(u)).ToList();

    private void Nuevo(object sender, RoutedEventArgs e)
    {
        _editando = null;
        Lista.SelectedItem = null;
        TituloText.Text = "Nuevo usuario";
        PassLabel.Text = "Contraseña";
        NombreBox.Text = "";
        _pass.Clear();
        // Index 0 is Recepción (Trabajador) and index 1 is Dueño (Admin), the same mapping that
        // Seleccion and Guardar use.
        CmbRol.SelectedIndex = 0;
        ChkActivo.IsChecked = true;
        BtnEliminar.IsEnabled = false;
    }

    private void Seleccion(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection in Nuevo or reloading the list also fires this event; a null item
        // returns here.
        if (Lista.SelectedItem is not Fila f) return;
        _editando = f.U;
        TituloText.Text = "Editar " + f.U.Nombre;
        PassLabel.Text = "Contraseña nueva (vacía = no cambia)";
        NombreBox.Text = f.U.Nombre;
        // The field starts empty, and Guardar passes whatever it holds straight to Update.
        _pass.Clear();
        CmbRol.SelectedIndex = f.U.Rol == RolUsuario.Admin ? 1 : 0;
        ChkActivo.IsChecked = f.U.Activo;
        BtnEliminar.IsEnabled = true;
        MsgText.Text = "";
    }

    /// <summary>¿Es el único dueño activo? Entonces no puede dejar de serlo.</summary>
    private bool EsUltimoDueno(Usuario u) =>
        u.Rol == RolUsuario.Admin && u.Activo && Repo.CountAdminsActivos() <= 1;

    private void Guardar(object sender, RoutedEventArgs e)
    {
        var nombre = NombreBox.Text.Trim();
        // Any index other than 1, including -1 when nothing is selected, becomes Trabajador.
        var rol = CmbRol.SelectedIndex == 1 ? RolUsuario.Admin : RolUsuario.Trabajador;
        // IsChecked is bool?, so an indeterminate null counts as inactive.
        var activo = ChkActivo.IsChecked == true;
        if (nombre.Length == 0) { Msg("Escribe el nombre de usuario.", false); return; }
        // Sends the trimmed name plus the edited user's id, or 0 when creating; on a match nothing
        // is written.
        if (Repo.ExisteNombre(nombre, _editando?.Id ?? 0)) { Msg("Ya hay un usuario con ese nombre.", false); return; }

        if (_editando is null)
        {
            // Only creation requires a password.
            if (_pass.Value.Length == 0) { Msg("Escribe la contraseña.", false); return; }
            Repo.Add(nombre, _pass.Value, rol);
            Msg("✔ Usuario creado.", true);
        }
        else
        {
            // The guard reads the stored role and state, not the form. With one active admin,
            // unchecking Activo or picking Recepción is refused, but a rename alone goes through.
            if (EsUltimoDueno(_editando) && (rol != RolUsuario.Admin || !activo))
            { Msg("Es el único dueño activo: no puede dejar de ser dueño ni desactivarse.", false); return; }
            Repo.Update(_editando.Id, nombre, rol, activo, _pass.Value);
            Msg("✔ Cambios guardados.", true);
        }
        Cargar();
        // Un formulario nuevo: el usuario editado ya no es el que se cargó.
        Nuevo(this, e);
    }

    private void Eliminar(object sender, RoutedEventArgs e)
    {
        if (_editando is null) return;
        // Runs before the confirmation dialog, so a refusal never asks the user to confirm first.
        if (EsUltimoDueno(_editando)) { Msg("Es el único dueño activo: no se puede eliminar.", false); return; }
        if (MessageBox.Show($"¿Eliminar al usuario {_editando.Nombre}?", "Eliminar usuario",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // If Delete returns false, the row is kept and rewritten as inactive with its stored name
        // and role and an empty password.
        if (!Repo.Delete(_editando.Id))
        {
            // Con movimientos se conserva para la auditoría: se desactiva.
            Repo.Update(_editando.Id, _editando.Nombre, _editando.Rol, false, "");
            Msg("Tiene movimientos registrados: se desactivó en lugar de borrarse.", true);
        }
        else Msg("✔ Usuario eliminado.", true);
        Cargar();
        Nuevo(this, e);
    }

    private void Msg(string texto, bool ok)
    {
        // The brush comes from the application-level resources "Ok" or "Danger".
        MsgText.Foreground = (System.Windows.Media.Brush)Application.Current.Resources[ok ? "Ok" : "Danger"];
        MsgText.Text = texto;
    }
}
