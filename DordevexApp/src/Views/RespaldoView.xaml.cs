/*
 * Backs up and restores the program's data through RespaldoService, using zip files chosen by the
 * user. Backup writes the file and reports how many members and photos went into it. Restore first
 * reads the file's manifest to reject files that are not backups and to show their date and
 * counts, asks for confirmation, and then shuts the application down once the data has been
 * replaced.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Dordevex.Data;
using Microsoft.Win32;

namespace Dordevex.App.Views
{
         public partial class RespaldoView : UserControl
    {
          public RespaldoView()
          {
                          InitializeComponent();
                          MostrarUltimo();
          }

          private void MostrarUltimo()
          {
                          // UltimoRespaldo returns null when no automatic backup has been made
                          // yet; otherwise the date is shown with the day name, for example "lunes
                          // 03/06/2024 · 18:30".
                          var u = App.Db.UltimoRespaldo();
                          UltimoText.Text = u is null
                                              ? "Aún no hay respaldos automáticos."
                                              : $"Último respaldo automático: {u:dddd dd/MM/yyyy · HH:mm}";
          }

          private void Respaldar_Click(object sender, RoutedEventArgs e)
          {
                          // Characters that are not valid in file names are replaced with "_" so
                          // the business name can go into the suggested name together with today's
                          // date.
                          var nombre = string.Join("_", Negocio.Nombre.Split(Path.GetInvalidFileNameChars()));
                          var dlg = new SaveFileDialog
                          {
                                              Title = "Guardar respaldo en USB",
                                              Filter = "Respaldo de Entrea (*.zip)|*.zip",
                                              FileName = $"Entrea - {nombre} - {DateTime.Now:yyyy-MM-dd}.zip"
                          };
                          if (dlg.ShowDialog() != true) return;

                          try
                          {
                                              // Crear returns a summary whose member and photo
                                              // counts are shown to confirm what was saved.
                                              var m = new RespaldoService(App.Db).Crear(dlg.FileName);
                                              Msg($"✔ Respaldo guardado: {m.Socios} socio(s) y {m.Fotos} foto(s).\n{dlg.FileName}", ok: true);
                          }
                          catch (Exception ex)
                          {
                                              Msg("No se pudo crear el respaldo:\n" + ex.Message, ok: false);
                          }
          }

          private void Restaurar_Click(object sender, RoutedEventArgs e)
          {
                          var dlg = new OpenFileDialog
                          {
                                              Title = "Elegir un respaldo de Entrea",
                                              Filter = "Respaldo de Entrea (*.zip)|*.zip"
                          };
                          if (dlg.ShowDialog() != true) return;

                        // A null manifest means the file is not a recognized backup; nothing is
                        // restored.
                        var manifiesto = RespaldoService.LeerManifiesto(dlg.FileName);
                        if (manifiesto is null)
                        {
                                            MessageBox.Show("Ese archivo no es un respaldo de Entrea válido.", "Restaurar",
                                                                MessageBoxButton.OK, MessageBoxImage.Error);
                                            return;
                        }

                        var r = MessageBox.Show(
                                            $"Vas a restaurar el respaldo del {manifiesto.Fecha:dd/MM/yyyy HH:mm}\n" +
                                            $"({manifiesto.Socios} socios, {manifiesto.Fotos} fotos).\n\n" +
                                            "Esto REEMPLAZA toda la información actual. Se guardará una copia de lo que hay ahora antes de reemplazar.\n\n¿Continuar?",
                                            "Restaurar respaldo", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                        if (r != MessageBoxResult.Yes) return;

                        try { new RespaldoService(App.Db).Restaurar(dlg.FileName); }
                        catch (Exception ex)
                        {
                                            MessageBox.Show("No se pudo restaurar:\n" + ex.Message, "Restaurar",
                                                                MessageBoxButton.OK, MessageBoxImage.Error);
                                            return;
                        }

                        MessageBox.Show("Restauración lista. Entrea se cerrará ahora; vuelve a abrirlo para trabajar con la información restaurada.",
                                            "Restaurar", MessageBoxButton.OK, MessageBoxImage.Information);
                        // The data was replaced underneath the running app, so it closes, and the
                        // restored data is loaded when the user opens it again.
                        Application.Current.Shutdown();
          }

          /// <summary>
          /// ok picks the "Ok" or "Danger" brush from the application resources.
          /// </summary>
          private void Msg(string text, bool ok)
          {
                          MsgText.Foreground = (System.Windows.Media.Brush)Application.Current.Resources[ok ? "Ok" : "Danger"];
                          MsgText.Text = text;
                          MsgText.Visibility = Visibility.Visible;
          }
    }
}
