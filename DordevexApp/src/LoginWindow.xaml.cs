/*
 * Checks the typed user name and password through UsuarioRepository.Login. On success it stores
 * the user in AppSession.Current and closes with DialogResult true; otherwise it shows an error
 * and clears the password for another try.
 */
using System.Windows;
using Dordevex.Data;

namespace Dordevex.App;

/// <summary>Inicio de sesión: deja al usuario en AppSession.Current.</summary>
public partial class LoginWindow : Window
{
    private readonly RevealBox _pass;

    public LoginWindow()
    {
        InitializeComponent();
        _pass = new RevealBox(PassBox, PassText, BtnVer);
        NegocioText.Text = Negocio.Nombre;
        Loaded += (_, _) => UsuarioBox.Focus();
    }

    private void Entrar(object sender, RoutedEventArgs e)
    {
        var usuario = new UsuarioRepository(App.Db).Login(UsuarioBox.Text, _pass.Value);
        if (usuario is null)
        {
            MsgText.Text = "Usuario o contraseña incorrectos.";
            _pass.Clear();
            _pass.Focus();
            return;
        }
        AppSession.Current = usuario;
        // Setting DialogResult closes a window that was opened with ShowDialog.
        DialogResult = true;
    }
}
