/*
 * Lets the signed-in user replace the factory account. It checks the new name and password,
 * updates that user's record while keeping their role, sets setup.admin_pendiente to "0", and logs
 * in again with the new credentials. Any failed check shows its message and leaves everything
 * unchanged.
 */
using System.Windows;
using Dordevex.Data;

namespace Dordevex.App;

/// <summary>
/// En el primer arranque el dueño reemplaza el usuario ADMIN/admin de fábrica; al guardar se
/// limpia el ajuste setup.admin_pendiente.
/// </summary>
public partial class CambiarCredencialesWindow : Window
{
    private readonly RevealBox _pass1, _pass2;

    public CambiarCredencialesWindow()
    {
        InitializeComponent();
        _pass1 = new RevealBox(PassBox1, PassText1, BtnVer1);
        _pass2 = new RevealBox(PassBox2, PassText2, BtnVer2);
        UsuarioBox.Text = AppSession.Current?.Nombre ?? "";
    }

    private void Guardar(object sender, RoutedEventArgs e)
    {
        var yo = AppSession.Current!;
        var nombre = UsuarioBox.Text.Trim();
        var repo = new UsuarioRepository(App.Db);
        if (nombre.Length == 0) { MsgText.Text = "Escribe el nombre de usuario."; return; }
        if (repo.ExisteNombre(nombre, yo.Id)) { MsgText.Text = "Ese nombre de usuario ya existe."; return; }
        if (_pass1.Value.Length == 0) { MsgText.Text = "Escribe la contraseña nueva."; return; }
        // Reusing the factory password "admin" is rejected even when both boxes match.
        if (_pass1.Value == "admin") { MsgText.Text = "Usa una contraseña distinta de la de fábrica."; return; }
        if (_pass1.Value != _pass2.Value) { MsgText.Text = "Las contraseñas no coinciden."; return; }

        // The role stays the session's own role. The record is saved as active with the new
        // password.
        repo.Update(yo.Id, nombre, yo.Rol, true, _pass1.Value);
        new ConfigRepository(App.Db).Set("setup.admin_pendiente", "0");
        // Logs in again so AppSession.Current holds the renamed user instead of the stale one.
        AppSession.Current = repo.Login(nombre, _pass1.Value);
        DialogResult = true;
    }
}
