/*
 * Builds the correction screen, which lists payments and access records within a date range and
 * lets the operator void a payment or delete a visit. The range fields are set by the three range
 * buttons and read by Cargar, which queries both repositories and rebuilds both lists as display
 * rows. Each action asks for confirmation, calls the repository, reloads the lists whatever the
 * outcome, and then reports in the shared MsgBox panel. Loading happens only when App.Db is set.
 */
using Dordevex.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace Dordevex.App.Views;


/// <summary>
/// Corrección de errores del operador: anular un cobro por accidente y
/// borrar visitas repetidas del registro. Cada acción avisa qué revierte
/// antes de aplicarse.
/// </summary>
public partial class CorreccionesView : UserControl
{
    /// <summary>
    /// Both bounds start at today, so the first load shows only today's records; SetRango later
    /// moves _desde back and resets _hasta to today.
    /// </summary>
    private DateTime _desde = DateTime.Today;
    private DateTime _hasta = DateTime.Today;

    public CorreccionesView()
    {
        InitializeComponent();
        MarcarRango(BtnHoy);
        // Without a database the lists keep no items source, because Cargar relies on App.Db being
        // non-null.
        if (App.Db is not null) Cargar();
    }


    private void RangoHoy(object sender, RoutedEventArgs e) => SetRango(BtnHoy, 0);
    /// <summary>
    /// Counting today, 6 days back gives a seven-day window, and 29 days back for the month button
    /// gives thirty days.
    /// </summary>
    private void RangoSemana(object sender, RoutedEventArgs e) => SetRango(BtnSemana, 6);
    private void RangoMes(object sender, RoutedEventArgs e) => SetRango(BtnMes, 29);

    private void SetRango(Button b, int diasAtras)
    {
        _desde = DateTime.Today.AddDays(-diasAtras);
        _hasta = DateTime.Today;
        MarcarRango(b);
        // Hides any earlier result message so it is not read as belonging to the new range.
        MsgBox.Visibility = Visibility.Collapsed;
        if (App.Db is not null) Cargar();
    }

    private void MarcarRango(Button activo)
    {
        Brush acento = (Brush)Application.Current.Resources["Accent"];
        Brush tenue = (Brush)Application.Current.Resources["TextMuted"];
        foreach (Button b in new[] { BtnHoy, BtnSemana, BtnMes })
            b.Foreground = b == activo ? acento : tenue;
    }

    private void Cargar()
    {
        // TipoTag prefers "membresía" when both flags are set and stays empty when neither is,
        // which hides the tag through TagVisible; C0 formats the amount as currency with no
        // decimals in the current culture.
        List<PagoFila> pagos = new PagoRepository(App.Db!).Corregibles(_desde, _hasta)
            .Select(p => new PagoFila
            {
                Id = p.Id,
                Quien = p.Quien,
                Concepto = p.Concepto,
                FechaTexto = p.Fecha.ToString("dd/MM/yyyy · HH:mm"),
                MetodoMonto = $"{p.Metodo} · {p.Monto:C0}",
                TipoTag = p.EsMembresia ? "membresía" : p.EsVenta ? "venta" : "",
                Monto = p.Monto,
                EsVenta = p.EsVenta,
                EsMembresia = p.EsMembresia
            })
            .ToList();
        ListaPagos.ItemsSource = pagos;
        PagosVacio.Visibility = pagos.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // The colors are taken out of the Ok and Danger brushes so that each row gets its own new
        // brush; these resources must be SolidColorBrush for the cast to work.
        var okC = ((SolidColorBrush)Application.Current.Resources["Ok"]).Color;
        var dangerC = ((SolidColorBrush)Application.Current.Resources["Danger"]).Color;
        List<AccesoFila> accesos = new AccesoRepository(App.Db!).Corregibles(_desde, _hasta)
            .Select(a =>
            {
                // Only a Permitido result counts as an entry; any other result gets the cross and
                // the danger color.
                bool entro = a.Resultado == ResultadoAcceso.Permitido;
                return new AccesoFila
                {
                    Id = a.Id,
                    Socio = a.Socio,
                    FechaTexto = a.Fecha.ToString("dd/MM/yyyy · HH:mm"),
                    Marca = entro ? "✔" : "✕",
                    MarcaBrush = new SolidColorBrush(entro ? okC : dangerC)
                };
            })
            .ToList();
        ListaAccesos.ItemsSource = accesos;
        AccesosVacio.Visibility = accesos.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }


    private void AnularPago(object sender, RoutedEventArgs e)
    {
        // The row comes from the clicked button's DataContext; any other sender is ignored.
        if (sender is not Button { DataContext: PagoFila fila }) return;

        // El aviso dice exactamente qué se revierte, así el operador no
        // anula algo a ciegas.
        List<string> efectos = new();
        if (fila.EsVenta) efectos.Add("se devolverá el inventario");
        if (fila.EsMembresia) efectos.Add("si fue la última renovación, se revertirá la vigencia del socio");
        // For a row that is both a sale and a membership, this yields "Además, se devolverá el
        // inventario y si fue la última renovación, ...".
        string extra = efectos.Count > 0 ? "\n\nAdemás, " + string.Join(" y ", efectos) + "." : "";

        if (MessageBox.Show(
            $"¿Anular el cobro de {fila.Monto:C0} de {fila.Quien}?\n\n" +
            $"\"{fila.Concepto}\"\n\nSaldrá del corte de caja.{extra}\n\nEsto NO se puede deshacer.",
            "Anular cobro", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        var r = new PagoRepository(App.Db!).Anular(fila.Id);
        // Reloading before the result is checked keeps the list in step with the database, even
        // when Anular fails.
        Cargar();
        if (!r.Ok) { ErrorMsg(r.Detalle); return; }

        // RevisarCongelacion switches the message to the warning style instead of success; the
        // text after the prefix comes from Detalle in both cases.
        if (r.RevisarCongelacion)
            Aviso("✔  Cobro anulado. " + r.Detalle);
        else
            Exito("✔  Cobro anulado. " + r.Detalle);
    }

    private void AnularAcceso(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: AccesoFila fila }) return;

        if (MessageBox.Show(
            $"¿Borrar esta visita de {fila.Socio} del {fila.FechaTexto}?\n\n" +
            "Solo se quita del registro de accesos (no afecta cobros).\n\nEsto NO se puede deshacer.",
            "Borrar visita", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // A false result is reported as the visit no longer existing.
        bool ok = new AccesoRepository(App.Db!).Eliminar(fila.Id);
        Cargar();
        if (ok) Exito("✔  Visita borrada del registro.");
        else ErrorMsg("La visita ya no existe.");
    }


    // ---- Mensajes en pantalla -----------------------------------------
    private void Exito(string msg)
    {
        MsgBox.BorderBrush = (Brush)Application.Current.Resources["Ok"];
        // An alpha of 26 out of 255 makes the background a faint tint behind the solid border.
        MsgBox.Background = new SolidColorBrush(Color.FromArgb(26, 53, 241, 122));
        MsgText.Foreground = (Brush)Application.Current.Resources["Ok"];
        MsgText.Text = msg;
        MsgBox.Visibility = Visibility.Visible;
    }
    private void Aviso(string msg)
    {
        Color w = ((SolidColorBrush)Application.Current.Resources["Warn"]).Color;
        MsgBox.BorderBrush = new SolidColorBrush(w);
        // Unlike Exito and ErrorMsg, this derives the tint from the Warn resource color instead of
        // fixed RGB values.
        MsgBox.Background = new SolidColorBrush(Color.FromArgb(26, w.R, w.G, w.B));
        MsgText.Foreground = new SolidColorBrush(w);
        MsgText.Text = msg;
        MsgBox.Visibility = Visibility.Visible;
    }
    private void ErrorMsg(string msg)
    {
        MsgBox.BorderBrush = (Brush)Application.Current.Resources["Danger"];
        MsgBox.Background = new SolidColorBrush(Color.FromArgb(26, 237, 106, 94));
        MsgText.Foreground = (Brush)Application.Current.Resources["Danger"];
        MsgText.Text = msg;
        MsgBox.Visibility = Visibility.Visible;
    }


    // ---- Filas -------------------------------------------------------
    public sealed class PagoFila
    {
        public long Id { get; init; }
        public string Quien { get; init; } = "";
        public string Concepto { get; init; } = "";
        public string FechaTexto { get; init; } = "";
        public string MetodoMonto { get; init; } = "";
        public string TipoTag { get; init; } = "";
        public decimal Monto { get; init; }
        public bool EsVenta { get; init; }
        public bool EsMembresia { get; init; }
        /// <summary>
        /// Derived from TipoTag so that bindings collapse the tag when no type applies.
        /// </summary>
        public Visibility TagVisible => string.IsNullOrEmpty(TipoTag) ? Visibility.Collapsed : Visibility.Visible;
    }

    public sealed class AccesoFila
    {
        public long Id { get; init; }
        public string Socio { get; init; } = "";
        public string FechaTexto { get; init; } = "";
        public string Marca { get; init; } = "";
        /// <summary>
        /// Gray is used only if a row is built without MarcaBrush; Cargar always sets it.
        /// </summary>
        public Brush MarcaBrush { get; init; } = Brushes.Gray;
    }
}
