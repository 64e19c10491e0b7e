/*
 * Shows the result of an access check on a second screen: an idle panel with the gym's name or
 * logo, and a result panel with the member's photo or initials, name, reason and a PASE/NO PASE
 * bar in green or red. Mostrar switches to the result panel and Reset switches back. The branding
 * is kept up to date by RefrescarMarca, which runs whenever the static Negocio.Cambiado event
 * fires while the view is loaded.
 */
using System;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dordevex.Data;

namespace Dordevex.App.Views
{
    /// <summary>
    /// Pantalla del "lector virtual": muestra el resultado de un acceso (la foto del socio,
    /// nombre + apellido, y PASE/NO PASE).
    /// </summary>
    public partial class SocioScreenView : UserControl
        {
                /// <summary>
                /// Green for allowed and red for denied; Mostrar paints the ring, the PASE text and
                /// the bar with one of these.
                /// </summary>
                static readonly Color COk     = (Color)ColorConverter.ConvertFromString("#35f17a");
            static readonly Color CDanger = (Color)ColorConverter.ConvertFromString("#ed6a5e");

            public SocioScreenView()
            {
                        InitializeComponent();
                        RefrescarMarca();
                        // The branding follows Negocio changes while the view is alive. The
                        // handler is removed on Unloaded so the static event does not keep this
                        // view referenced, and added again (with a refresh) on Loaded.
                        Negocio.Cambiado += RefrescarMarca;
                        // The handler is removed before it is added, so the subscription made in
                        // the constructor and the one made when the view loads never both stay
                        // attached.
                        Loaded += (_, _) => { Negocio.Cambiado -= RefrescarMarca; Negocio.Cambiado += RefrescarMarca; RefrescarMarca(); };
                        Unloaded += (_, _) => Negocio.Cambiado -= RefrescarMarca;
            }

            /// Aplica la identidad del gym: nombre + logo en reposo y encabezado de resultado.
            void RefrescarMarca()
                {
                        GymText.Text = Negocio.Nombre;
                        if (Negocio.TieneLogo)
                        {
                                        var img = new BitmapImage();
                                        img.BeginInit();
                                        // OnLoad reads the whole file into memory and releases it;
                                        // IgnoreImageCache makes a logo replaced at the same path
                                        // be read again instead of coming from WPF's image cache.
                                        img.CacheOption = BitmapCacheOption.OnLoad;
                                        img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                                        img.UriSource = new Uri(Negocio.LogoPath);
                                        img.EndInit();
                                        IdleLogo.Source = img;
                                        IdleLogo.Visibility = System.Windows.Visibility.Visible;
                                        IdleMarca.Visibility = System.Windows.Visibility.Collapsed;
                                        MarcaMark.Visibility = System.Windows.Visibility.Collapsed;
                        }
                        else
                        {
                                        IdleLogo.Source = null;
                                        IdleLogo.Visibility = System.Windows.Visibility.Collapsed;
                                        // Without a logo, the business name is shown as text in
                                        // its place.
                                        IdleMarca.Text = Negocio.Nombre;
                                        IdleMarca.Visibility = System.Windows.Visibility.Visible;
                                        MarcaMark.Visibility = System.Windows.Visibility.Visible;
                        }
            }

            ///  Pinta el resultado del acceso
            public void Mostrar(EvalAcceso e)
            {
                        // The result panel replaces the idle panel until Reset is called.
                        IdlePanel.Visibility = System.Windows.Visibility.Collapsed;
                        ResultPanel.Visibility = System.Windows.Visibility.Visible;

                        bool ok = e.Permitido;
                        var col = ok ? COk : CDanger;
                        var colBrush = new SolidColorBrush(col);
                        // The same color at alpha 26 of 255 (about 10%), used as a faint fill
                        // behind the bar.
                        var softBrush = new SolidColorBrush(Color.FromArgb(26, col.R, col.G, col.B));

                        // e.Socio is null for an access with no matching member, which shows the
                        // unregistered-visitor text and "?" as initials.
                        NombreText.Text = e.Socio?.NombreCompleto ?? "Visitante no registrado";
                        AvatarInitials.Text = Iniciales(e.Socio);
                        MostrarFoto(e.Socio?.FotoPath);

                        AvatarRing.Stroke = colBrush;

                        // The days remaining are added only on an allowed access that has them.
                        // For example, with 5 days the text becomes "<Mensaje>   ·   vence en 5
                        // día(s)"; on a denied access only Mensaje is shown.
                        MotivoText.Text = e.Mensaje + (ok && e.DiasRestantes is int d ? $"   ·   vence en {d} día(s)" : "");
                        PaseText.Text = ok ? "PASE" : "NO PASE";
                        PaseText.Foreground = colBrush;
                        PaseBar.BorderBrush = colBrush;
                        PaseBar.Background = softBrush;
            }

            /// Regresa a la pantalla de espera.
            public void Reset()
            {
                        // Only the panels are switched; the fields keep the last result until the
                        // next Mostrar call replaces them all.
                        ResultPanel.Visibility = System.Windows.Visibility.Collapsed;
                        IdlePanel.Visibility = System.Windows.Visibility.Visible;
            }

            void MostrarFoto(string? fotoPath)
                {
                        // An empty path or a missing file hides the image. Source is left as it
                        // was, but it is not visible.
                        if (!string.IsNullOrEmpty(fotoPath) && File.Exists(fotoPath))
                        {
                                        var img = new BitmapImage();
                                        img.BeginInit();
                                        img.CacheOption = BitmapCacheOption.OnLoad;
                                        img.UriSource = new Uri(fotoPath);
                                        img.EndInit();
                                        AvatarImg.Source = img;
                                        AvatarImg.Visibility = System.Windows.Visibility.Visible;
                        }
                        else
                        {
                                        AvatarImg.Visibility = System.Windows.Visibility.Collapsed;
                        }
            }

            /// <summary>
            /// Uses the first letter of Nombre and of ApellidoPaterno, in upper case: "ana" and
            /// "López" give "AL". If either one is empty, only the other letter is used, and if
            /// both are empty the result is "?".
            /// </summary>
            static string Iniciales(Socio? s)
            {
                        if (s is null) return "?";
                        string a = string.IsNullOrEmpty(s.Nombre) ? "" : s.Nombre.Substring(0, 1);
                        string b = string.IsNullOrEmpty(s.ApellidoPaterno) ? "" : s.ApellidoPaterno.Substring(0, 1);
                        var r = (a + b).ToUpperInvariant();
                        return string.IsNullOrEmpty(r) ? "?" : r;
            }
          }
}
