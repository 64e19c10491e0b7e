/*
 * Lets the user create, edit, deactivate and reorder products, and import them in bulk from a
 * spreadsheet template. Every change goes through the shared repository; Recargar then rebuilds
 * the list from scratch as Fila rows, and Nuevo_Click puts the form back into new-product mode.
 * The field _editandoId ties the form to the list: 0 means the next save adds a product, and any
 * other value is the id of the row loaded for editing. Spreadsheet reading and the merge into the
 * repository are handed to ExcelProductos and ImportadorProductos; this view only picks files and
 * reports the results.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dordevex.Data;

namespace Dordevex.App.Views
{
         public partial class ProductosView : UserControl
    {
          private readonly ProductoRepository _repo = new ProductoRepository(App.Db);
          /// <summary>
          /// 0 while the form holds a new product; otherwise the id of the selected row.
          /// Guardar_Click uses it to choose between Add and Update, and Desactivar_Click does
          /// nothing while it is 0.
          /// </summary>
          private long _editandoId;

          public ProductosView()
                      {
                                      InitializeComponent();
                                      // The list is loaded before Nuevo_Click runs, so the view
                                      // opens with every product shown and an empty form ready for
                                      // a new product.
                                      Recargar();
                                      Nuevo_Click(this, new RoutedEventArgs());
          }

          private void Recargar()
          {
                          // Replacing ItemsSource changes the selection, so the handler is
                          // detached first and the old selection does not reach the form while the
                          // list is rebuilt.
                          Lista.SelectionChanged -= Lista_SelectionChanged;
                          // Each product is copied into a new Fila. After a reload, rows are new
                          // objects, so a row can only be found again by its Id.
                          Lista.ItemsSource = _repo.Todos()
                                              .Select(p => new Fila { Id = p.Id, Nombre = p.Nombre, Precio = p.Precio, Stock = p.Stock, Activo = p.Activo })
                                              .ToList();
                          Lista.SelectionChanged += Lista_SelectionChanged;
          }

          // Fila de la lista

          public sealed class Fila
          {
                          public long Id { get; init; }
                          public string Nombre { get; init; } = "";
                          public decimal Precio { get; init; }
                          public int Stock { get; init; }
                          public bool Activo { get; init; }
                          /// <summary>
                          /// Currency format with no decimals in the current culture; the form
                          /// itself shows the exact price.
                          /// </summary>
                          public string PrecioTexto => Precio.ToString("C0");
                          public string EstadoTexto => Activo ? "Activo" : "Inactivo";
          }

          // Selección / nuevo / guardar

          private void Lista_SelectionChanged(object sender, SelectionChangedEventArgs e)
          {
                          if (Lista.SelectedItem is not Fila f) return;
                          _editandoId = f.Id;
                          TxtTitulo.Text = "Editar producto";
                          TxtNombre.Text = f.Nombre;
                          // "0.##" drops trailing zeros, so 12.50 shows as "12.5" and 12.00 as
                          // "12", which decimal.TryParse in Guardar_Click reads back as the same
                          // value.
                          TxtPrecio.Text = f.Precio.ToString("0.##");
                          TxtStock.Text = f.Stock.ToString();
                          ChkActivo.IsChecked = f.Activo;
                          BtnDesactivar.IsEnabled = f.Activo;
                          TxtMsg.Visibility = Visibility.Collapsed;
          }

          private void Nuevo_Click(object sender, RoutedEventArgs e)
          {
                          _editandoId = 0;
                          TxtTitulo.Text = "Nuevo producto";
                          TxtNombre.Clear();
                          TxtPrecio.Clear();
                          TxtStock.Text = "0";
                          ChkActivo.IsChecked = true;
                          BtnDesactivar.IsEnabled = false;
                          TxtMsg.Visibility = Visibility.Collapsed;
                          Lista.SelectedItem = null;
          }

          private void Guardar_Click(object sender, RoutedEventArgs e)
          {
                          // Checks run in order and stop at the first failure. The name is
                          // trimmed, so "  Café " is saved as "Café" and a name of only spaces is
                          // rejected.
                          var nombre = TxtNombre.Text.Trim();
                          if (nombre.Length == 0) { Error("Escribe el nombre del producto."); return; }
                          // Parsing uses the current culture. A negative price, or text that is
                          // not a number, stops the save before anything reaches the repository.
                          if (!decimal.TryParse(TxtPrecio.Text, out var precio) || precio < 0)
                                          { Error("Captura un precio válido."); return; }
                          if (!int.TryParse(TxtStock.Text, out var stock))
                                          { Error("Captura las existencias (número entero)."); return; }

                          var p = new Producto
                          {
                                              Id = _editandoId,
                                              Nombre = nombre,
                                              Precio = precio,
                                              Stock = stock,
                                              Activo = ChkActivo.IsChecked == true
                          };
                          // After a save the list is reloaded and the form is cleared, so two
                          // saves in a row create two products instead of editing the first one
                          // twice.
                          if (_editandoId == 0) _repo.Add(p); else _repo.Update(p);
                          Recargar();
                          Nuevo_Click(this, e);
          }

          private void Subir_Click(object sender, RoutedEventArgs e) => Mover(-1);
          private void Bajar_Click(object sender, RoutedEventArgs e) => Mover(+1);

          /// <summary>
          /// dir is -1 for up and +1 for down. The repository does the actual move; this method
          /// checks the selection, then reloads the list and selects the row again.
          /// </summary>
          private void Mover(int dir)
          {
                          if (Lista.SelectedItem is not Fila f)
                          {
                                              Error("Selecciona un producto de la lista para moverlo.");
                                              return;
                          }
                          var id = f.Id;
                          _repo.Mover(id, dir);
                          // Recargar builds new Fila objects, so the old row object is no longer
                          // in the list; the row is matched by its saved id.
                          Recargar();
                          // Volver a seleccionar la misma fila en su nueva posición
                          if (Lista.ItemsSource is IEnumerable<Fila> rows)
                                      Lista.SelectedItem = rows.FirstOrDefault(x => x.Id == id);
          }

          private void Desactivar_Click(object sender, RoutedEventArgs e)
          {
                          // Only a product loaded from the list can be deactivated; in new-product
                          // mode the button is disabled and this check returns early.
                          if (_editandoId == 0) return;
                          if (MessageBox.Show(
                                              $"¿Desactivar \"{TxtNombre.Text}\"? Dejará de aparecer en Venta (no se borra el historial).",
                                              "Confirmar", MessageBoxButton.YesNo, MessageBoxImage.Warning)
                                      != MessageBoxResult.Yes) return;
                          // The product is marked inactive instead of being deleted; it stays in
                          // the list with the "Inactivo" status text.
                          _repo.SetActivo(_editandoId, false);
                          Recargar();
                          Nuevo_Click(this, e);
          }

          // Excel

          private void DescargarPlantilla_Click(object sender, RoutedEventArgs e)
          {
                          // Characters that are not valid in file names are replaced with "_", so
                          // a business named "Gym A/B" suggests "Productos - Gym A_B.xlsx".
                          var dlg = new Microsoft.Win32.SaveFileDialog
                          {
                                              Title = "Guardar plantilla de productos",
                                              Filter = "Excel (*.xlsx)|*.xlsx",
                                              FileName = $"Productos - {string.Join("_", Negocio.Nombre.Split(Path.GetInvalidFileNameChars()))}.xlsx"
                          };
                          if (dlg.ShowDialog() != true) return;
                          try
                          {
                                              ExcelProductos.GenerarPlantilla(dlg.FileName, Negocio.Nombre);
                          }
                          catch (Exception ex)
                          {
                                              MessageBox.Show("No se pudo guardar la plantilla:\n" + ex.Message, "Descargar plantilla",
                                                                  MessageBoxButton.OK, MessageBoxImage.Error);
                                              return;
                          }

                        if (MessageBox.Show(
                                            "Plantilla guardada. Llénala con tus productos y regrésala con \"Importar Excel…\".\n\n¿Abrirla ahora?",
                                            "Descargar plantilla", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                        {
                                            // Opens the file with the program Windows associates
                                            // with .xlsx. If that fails, the error is ignored
                                            // because the template is already saved.
                                            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); }
                                            catch { /* que lo abra el usuario a mano */ }
                        }
          }

          private void ImportarExcel_Click(object sender, RoutedEventArgs e)
          {
                          var dlg = new Microsoft.Win32.OpenFileDialog
                          {
                                              Title = "Importar productos desde Excel",
                                              Filter = "Excel (*.xlsx)|*.xlsx"
                          };
                          if (dlg.ShowDialog() != true) return;

                          List<FilaProductoExcel> filas;
                          // A file that cannot be read stops the import before the repository is
                          // touched.
                          try { filas = ExcelProductos.LeerFilas(dlg.FileName); }
                          catch (Exception ex) {
                                              MessageBox.Show("No se pudo leer el archivo:\n" + ex.Message, "Importar productos",
                                                                  MessageBoxButton.OK, MessageBoxImage.Error);
                                              return;
                          }

                          // Importar returns the counts of new and updated products plus one
                          // message per rejected row; the list and form are refreshed before the
                          // summary is shown.
                          var r = ImportadorProductos.Importar(_repo, filas);
                          Recargar();
                          Nuevo_Click(this, e);

                        var msg = new System.Text.StringBuilder();
                          msg.AppendLine($"{r.Nuevos} producto(s) nuevo(s), {r.Actualizados} actualizado(s).");
                          if (r.Errores.Count > 0)
                          {
                                              msg.AppendLine();
                                              msg.AppendLine("Filas que NO se importaron:");
                                              // Only the first 15 errors are listed so the message
                                              // box stays readable. With 20 errors, 15 lines
                                              // appear, followed by "… y 5 más.".
                                              foreach (var err in r.Errores.Take(15)) msg.AppendLine("• " + err);
                                              if (r.Errores.Count > 15) msg.AppendLine($"… y {r.Errores.Count - 15} más.");
                          }
                          MessageBox.Show(msg.ToString().TrimEnd(), "Importar productos",
                                              MessageBoxButton.OK, r.Errores.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
          }

          /// <summary>
          /// Shows a validation message in red using the app's "Danger" brush; Nuevo_Click and a
          /// new selection hide it again.
          /// </summary>
          private void Error(string msg)
          {
                          TxtMsg.Foreground = (System.Windows.Media.Brush)Application.Current.Resources["Danger"];
                          TxtMsg.Text = msg;
                          TxtMsg.Visibility = Visibility.Visible;
          }
    }
}
