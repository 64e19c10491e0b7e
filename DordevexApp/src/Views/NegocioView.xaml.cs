/*
 * Edits the business details shown on tickets and their optional logo. The constructor fills the
 * boxes from Negocio. The logo buttons only change the pending state in _logoTemp and _quitarLogo
 * and update the preview; nothing touches disk until Guardar runs. Guardar first applies the
 * pending logo change, either copying the file next to the database as logo.<ext> or deleting it,
 * and then stores the text fields. The horarios checkbox is the exception: it writes its config
 * key as soon as it is toggled.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Dordevex.Data;
using Microsoft.Win32;

namespace Dordevex.App.Views;

/// <summary>Configura los datos del negocio que se usan en los tickets.</summary>
public partial class NegocioView : UserControl
{
    private string? _logoTemp;   // ruta del logo elegido (aún no guardado)
    /// <summary>
    /// Set by QuitarLogo and cleared by ElegirLogo, so the last button pressed wins; Guardar
    /// honours it only when no new logo is pending.
    /// </summary>
    private bool _quitarLogo;

    public NegocioView()
    {
        InitializeComponent();
        // The stored name shows as blank when it equals "Entrea", so Guardar's required-name check
        // makes the user type a name rather than save that value back.
        TxtNombre.Text    = Negocio.Nombre == "Entrea" ? "" : Negocio.Nombre;
        TxtDireccion.Text = Negocio.Direccion;
        TxtTelefono.Text  = Negocio.Telefono;
        TxtCorreo.Text    = Negocio.Correo;
        TxtRfc.Text       = Negocio.Rfc;
        MostrarLogo(Negocio.TieneLogo ? Negocio.LogoPath : null);
        // The null check on App.Db lets the view be built without a database, leaving the box
        // unchecked.
        ChkHorarios.IsChecked = App.Db != null && Modulos.HorariosActivo(App.Db);
    }

    private void ToggleHorarios(object sender, RoutedEventArgs e)
    {
        // The value is written at once, not on Guardar, so the horarios module changes even if the
        // rest of the form is never saved.
        new ConfigRepository(App.Db!).Set("modulo.horarios", ChkHorarios.IsChecked == true ? "1" : "0");
        Modulos.NotificarCambio();   // reconstruye la navegación al vuelo
    }

    private void ElegirLogo(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "Imágenes|*.png;*.jpg;*.jpeg;*.bmp" };
        if (dlg.ShowDialog() != true) return;
        _logoTemp = dlg.FileName;
        // Choosing a new file cancels an earlier Quitar, so Guardar copies the new logo instead of
        // deleting it.
        _quitarLogo = false;
        MostrarLogo(_logoTemp);
    }

    private void QuitarLogo(object sender, RoutedEventArgs e)
    {
        _logoTemp = null;
        _quitarLogo = true;
        MostrarLogo(null);
    }

    private void MostrarLogo(string? ruta)
    {
        // A path whose file no longer exists is treated like having no logo: the placeholder shows
        // and Quitar is disabled.
        if (!string.IsNullOrEmpty(ruta) && File.Exists(ruta))
        {
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            // OnLoad reads the whole file during EndInit and releases it, so Guardar can later
            // delete or overwrite logo.*. IgnoreImageCache makes a replaced file at the same path
            // show its new contents instead of a cached bitmap.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
            bmp.UriSource = new Uri(ruta);
            bmp.EndInit();
            LogoImg.Source = bmp;
            LogoImg.Visibility = Visibility.Visible;
            LogoPlaceholder.Visibility = Visibility.Collapsed;
            BtnQuitarLogo.IsEnabled = true;
        }
        else
        {
            LogoImg.Source = null;
            LogoImg.Visibility = Visibility.Collapsed;
            LogoPlaceholder.Visibility = Visibility.Visible;
            BtnQuitarLogo.IsEnabled = false;
        }
    }

    private void Guardar(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TxtNombre.Text)) { Msg("Escribe el nombre del negocio.", false); return; }

        // Logo: si se eligió uno nuevo, se copia a la carpeta de datos.
        try
        {
            // The logo lives in the same folder as the database file.
            var dir = Path.GetDirectoryName(App.Db!.DbPath)!;
            if (_logoTemp != null && File.Exists(_logoTemp))
            {
                var ext = Path.GetExtension(_logoTemp);
                // The saved name keeps the source extension, e.g. marca.PNG is saved as logo.PNG
                // in the data folder.
                var dest = Path.Combine(dir, "logo" + ext);
                // Borra logos previos con otra extensión; si se eligió el logo ya guardado, no
                // hay nada que copiar.
                if (!string.Equals(Path.GetFullPath(_logoTemp), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
                {
                    LimpiarLogosPrevios(dir);
                    File.Copy(_logoTemp, dest, true);
                }
                // Runs even when no copy happened, so choosing the logo that is already stored
                // still records its path.
                Negocio.GuardarLogo(App.Db, dest);
                _logoTemp = null;
            }
            else if (_quitarLogo)
            {
                LimpiarLogosPrevios(dir);
                Negocio.QuitarLogo(App.Db);
                _quitarLogo = false;
            }
        }
        catch (Exception ex) { Msg("No se pudo guardar el logo: " + ex.Message, false); return; }

        // Reached only if the logo step succeeded; any exception above returns early, so the text
        // fields are not saved either.
        Negocio.Guardar(App.Db!, TxtNombre.Text, TxtDireccion.Text, TxtTelefono.Text, TxtCorreo.Text, TxtRfc.Text);
        Msg("✔ Datos del negocio guardados.", true);
    }

    private static void LimpiarLogosPrevios(string dir)
    {
        // Removes every file matching logo.* in the data folder; a file that cannot be deleted is
        // skipped without notice.
        foreach (var f in Directory.GetFiles(dir, "logo.*"))
            try { File.Delete(f); } catch { /* puede estar en uso */ }
    }

    private void Msg(string text, bool ok)
    {
        // The colour comes from the application resource keyed "Ok" or "Danger", picked by ok.
        MsgText.Foreground = (System.Windows.Media.Brush)Application.Current.Resources[ok ? "Ok" : "Danger"];
        MsgText.Text = text;
    }
}
