using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Dordevex.App;

/// <summary>Modal genérico de "detalle": muestra una lista de filas (nombre → valor) en una ventana con
/// el estilo de Entrea.</summary>
public partial class DetalleWindow : Window
{
    /// <summary>Una fila: principal (izquierda, destacada), secundario opcional y valor (derecha).</summary>
    public sealed class Fila
    {
        public string Principal { get; init; } = "";
        public string Secundario { get; init; } = "";
        public string Valor { get; init; } = "";
        /// <summary>
        /// Gray is the default when the caller sets no color for the value.
        /// </summary>
        public Brush ValorColor { get; init; } = Brushes.Gray;
    }

    private DetalleWindow(string titulo, string subtitulo, IReadOnlyList<Fila> filas)
    {
        InitializeComponent();
        TxtTitulo.Text = titulo;
        TxtSub.Text = subtitulo;
        Lista.ItemsSource = filas;
        // An empty list hides the scroller and shows "Sin registros." in the same grid row.
        bool vacio = filas.Count == 0;
        TxtVacio.Visibility = vacio ? Visibility.Visible : Visibility.Collapsed;
        Scroll.Visibility = vacio ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Abre el modal centrado sobre la ventana principal.</summary>
    public static void Mostrar(Window owner, string titulo, string subtitulo, IReadOnlyList<Fila> filas)
    {
        var w = new DetalleWindow(titulo, subtitulo, filas);
        // With no owner, CenterOwner in the XAML has nothing to center on.
        if (owner is not null) w.Owner = owner;
        // ShowDialog blocks until the window closes.
        w.ShowDialog();
    }

    /// <summary>Crea el modal sin owner y sin mostrarlo.</summary>
    internal static DetalleWindow ParaShot(string titulo, string subtitulo, IReadOnlyList<Fila> filas)
        => new DetalleWindow(titulo, subtitulo, filas);

    private void Header_Drag(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is pressed, so the state is checked first.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void Cerrar_Click(object sender, RoutedEventArgs e) => Close();
}
