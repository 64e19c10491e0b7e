/*
 * A sales screen that lists active products from the database as tappable tiles, builds an
 * in-memory cart from those taps, and on checkout records the sale, reloads the product list and
 * can print a ticket. The cart list _carrito is the one piece of shared state. Every handler that
 * changes the cart calls RefrescarCarrito, which rebuilds the cart rows and the total from
 * scratch. Exito and Error restyle and fill one shared message box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dordevex.Data;

namespace Dordevex.App.Views;

public partial class VentaView : UserControl
{
    /// <summary>
    /// Raised by the products button, which only admins see; what happens next is up to whoever
    /// subscribes.
    /// </summary>
    public event EventHandler? AbrirProductos;

    /// <summary>
    /// Holds one line per product id, because repeated taps increment an existing line; the cart
    /// rows wrap these same objects.
    /// </summary>
    private readonly List<VentaItem> _carrito = new();

    /// <summary>Venta desde el stock real de productos.</summary>
    public VentaView()
    {
        InitializeComponent();
        MetodoCombo.ItemsSource = new[] { "Efectivo", "Tarjeta", "Transferencia" };
        MetodoCombo.SelectedIndex = 0;
        BtnProductos.Visibility = AppSession.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
        // Products are not loaded until App.Db has been assigned.
        if (App.Db != null) CargarProductos();
    }

    private void AbrirProductos_Click(object sender, RoutedEventArgs e) => AbrirProductos?.Invoke(this, EventArgs.Empty);

    private void CargarProductos()
    {
        // The stock label is faint while units remain and uses the warning brush at zero or
        // negative stock.
        var muted = (System.Windows.Media.Brush)Application.Current.Resources["TextFaint"];
        var warn = (System.Windows.Media.Brush)Application.Current.Resources["Warn"];
        var prods = new ProductoRepository(App.Db!).Activos();
        ProductosPanel.ItemsSource = prods.Select(p => new ProductoFila
        {
            Producto = p,
            StockBrush = p.Stock > 0 ? muted : warn,
        }).ToList();
        VacioPanel.Visibility = prods.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ProductoClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ProductoFila f) return;
        // A repeated tap increments the existing line instead of adding a duplicate; three taps on
        // one product give one line with Cantidad 3.
        var existente = _carrito.FirstOrDefault(i => i.ProductoId == f.Producto.Id);
        if (existente == null)
            _carrito.Add(new VentaItem { ProductoId = f.Producto.Id, Nombre = f.Producto.Nombre, PrecioUnit = f.Producto.Precio, Cantidad = 1 });
        else
            existente.Cantidad++;
        // Clears any earlier success or error message once the cart changes.
        MsgBox.Visibility = Visibility.Collapsed;
        RefrescarCarrito();
    }

    private void MasClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not CarritoFila f)
            return;
        f.Item.Cantidad++;
        RefrescarCarrito();
    }

    private void MenosClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not CarritoFila f)
            return;
        f.Item.Cantidad--;
        // A quantity that drops to zero removes the line, so the cart never keeps zero-quantity
        // items.
        if (f.Item.Cantidad <= 0) _carrito.Remove(f.Item);
        RefrescarCarrito();
    }

    private void QuitarClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not CarritoFila f)
            return;
        _carrito.Remove(f.Item);
        RefrescarCarrito();
    }

    private void RefrescarCarrito()
    {
        // The rows expose computed properties, so a new list is built and reassigned on each call
        // to make the displayed quantities and amounts update.
        var filas = _carrito.Select(i => new CarritoFila { Item = i }).ToList();
        CarritoList.ItemsSource = filas;
        CarritoVacio.Visibility = _carrito.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        var total = _carrito.Sum(i => i.Importe);
        TotalText.Text = total.ToString("C0");
    }

    private void Cobrar(object sender, RoutedEventArgs e)
    {
        if (_carrito.Count == 0)
        {
            Error("El carrito está vacío. Toca un producto para agregarlo.");
            return;
        }
        // Falls back to operator id 1 when there is no current session.
        long operadorId = AppSession.Current?.Id ?? 1;
        // The combo index is cast by position, so the item order must match MetodoPago's
        // numbering; an unselected combo (-1) becomes 0.
        var metodo = (MetodoPago)Math.Max(0, MetodoCombo.SelectedIndex);
        // The copy keeps the sold items after the cart is cleared below; the ticket summary is
        // built from it.
        var items = _carrito.ToList();     // copia: el resumen del ticket usa esto aún tras limpiar
        // The displayed and printed total is the one Registrar returns, not a local sum of the
        // cart.
        var (ventaId, total) = new VentaRepository(App.Db!).Registrar(items, metodo, operadorId);
        _carrito.Clear();
        RefrescarCarrito();
        CargarProductos();                 // el stock de productos por vender cambia
        Exito($"✔  Venta de {total:C0} registrada.");

        // Ticket: la venta ya está guardada; si la impresora falla, se avisa sin revertir.
        try
        {
            var tp = new TicketPrinter(App.Db!);
            if (tp.Activo)
            {
                // Produces a summary such as "2x Pan, 1x Leche".
                var resumen = string.Join(", ", items.Select(i => $"{i.Cantidad}x {i.Nombre}"));
                var renglones = items.Select(i => new TicketPrinter.Renglon(i.Nombre, i.Cantidad, i.PrecioUnit)).ToList();
                tp.Imprimir(new TicketPrinter.DatosTicket(ventaId.ToString(), DateTime.Now,
                    null, resumen, total, metodo.ToString(), null, renglones));
            }
        }
        catch (Exception ex)
        {
            // Appends to the success text rather than replacing it, so the message still shows
            // that the sale was registered.
            MsgText.Text += $"    ⚠ Ticket no impreso: {ex.Message}";
        }
    }

    private void Exito(string msg)
    {
        MsgBox.BorderBrush = (System.Windows.Media.Brush)Application.Current.Resources["Ok"];
        // Alpha 0x1A is 26 of 255, so the box tint is roughly a tenth opaque.
        MsgBox.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x1A, 0x35, 0xF1, 0x7A));
        MsgText.Foreground = (System.Windows.Media.Brush)Application.Current.Resources["Ok"];
        MsgText.Text = msg;
        MsgBox.Visibility = Visibility.Visible;
    }

    private void Error(string msg)
    {
        MsgBox.BorderBrush = (System.Windows.Media.Brush)Application.Current.Resources["Danger"];
        MsgBox.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x1A, 0xED, 0x6A, 0x5E));
        MsgText.Foreground = (System.Windows.Media.Brush)Application.Current.Resources["Danger"];
        MsgText.Text = msg;
        MsgBox.Visibility = Visibility.Visible;
    }

    /// <summary>Fila de la grid de productos (ViewModel mínimo para binding).</summary>
    public sealed class ProductoFila
    {
        public Producto Producto { get; init; } = null!;

        public string Nombre => Producto.Nombre;
        public string PrecioTexto => Producto.Precio.ToString("C0");
        /// <summary>
        /// Zero or negative stock reads "sin existencias".
        /// </summary>
        public string StockTexto => Producto.Stock > 0 ? $"quedan {Producto.Stock}" : "sin existencias";
        public System.Windows.Media.Brush StockBrush { get; init; } = System.Windows.Media.Brushes.Gray;
    }

    /// <summary>Fila del carrito.</summary>
    public sealed class CarritoFila
    {
        public VentaItem Item { get; init; } = null!;
        public string Nombre => Item.Nombre;
        public int Cantidad => Item.Cantidad;
        /// <summary>
        /// The amount comes from VentaItem.Importe and is shown as currency without decimals.
        /// </summary>
        public string ImporteTexto => Item.Importe.ToString("C0");
    }
}
