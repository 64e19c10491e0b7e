/*
 * Shows income, expense, net and access figures for a chosen date range, and lets the user record
 * an expense. The three range buttons set _desde and _hasta and then call Refrescar. Refrescar
 * builds a new ReporteRepository, fills the KPI and cash-count text blocks, and redraws the three
 * code-built panels. The Abrir* handlers query the same range again and show the rows in
 * DetalleWindow. AgregarGasto saves an expense and calls Refrescar so the totals include it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dordevex.Data;

namespace Dordevex.App.Views
{
    // Reportería y corte de caja.
    public partial class DashboardView : UserControl
    {
        /// <summary>
        /// Both ends start at today, so the first Refrescar covers only the current day. The range
        /// label is filled only by the Set* handlers.
        /// </summary>
        private DateTime _desde = DateTime.Today, _hasta = DateTime.Today;

        public DashboardView()
        {
            InitializeComponent();
            // With no database the view stays empty. Refrescar checks App.Db again itself, so
            // later calls are also skipped.
            if (App.Db != null) Refrescar();
        }

        private void SetHoy(object sender, RoutedEventArgs e)
        { _hasta = _desde = DateTime.Today; RangoLabel.Text = "Hoy · " + DateTime.Today.ToString("dd/MM/yyyy"); Refrescar(); }

        private void SetSemana(object sender, RoutedEventArgs e)
        { _hasta = DateTime.Today; _desde = DateTime.Today.AddDays(-6);
            RangoLabel.Text = $"Últimos 7 días · {_desde:dd/MM} – {_hasta:dd/MM}"; Refrescar(); }

        private void SetMes(object sender, RoutedEventArgs e)
        { _hasta = DateTime.Today; _desde = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            RangoLabel.Text = $"Este mes · {_desde:dd/MM} – {_hasta:dd/MM}"; Refrescar(); }

        /// <summary>
        /// The "C0" format shows currency with no decimals. Only the cash count and the best-seller
        /// list follow the selected range. The KPI "socios" count, the 14-day chart and the risk
        /// list are read without _desde/_hasta.
        /// </summary>
        private void Refrescar()
        {
            if (App.Db == null) return;
            var r = new ReporteRepository(App.Db);
            var c = r.Corte(_desde, _hasta);

            KpiIngresos.Text = c.Ingresos.ToString("C0");
            KpiEgresos.Text = c.Gastos.ToString("C0");
            KpiNeto.Text = c.Neto.ToString("C0");
            // A net of exactly zero counts as non-negative and gets the "Accent" brush.
            KpiNeto.Foreground = Recurso(c.Neto >= 0 ? "Accent" : "Danger");
            KpiAccesos.Text = c.NumAccesos.ToString();
            KpiSocios.Text = r.SociosActivos().ToString();

            CorteEfectivo.Text = c.Efectivo.ToString("C0");
            CorteTarjeta.Text = c.Tarjeta.ToString("C0");
            CorteTransfer.Text = c.Transferencia.ToString("C0");
            CorteIngresos.Text = c.Ingresos.ToString("C0");
            CorteGastos.Text = c.Gastos.ToString("C0");
            CorteNeto.Text = c.Neto.ToString("C0");
            CorteNeto.Foreground = Recurso(c.Neto >= 0 ? "Accent" : "Danger");

            DibujarGrafica(r.IngresosPorDia(14));
            DibujarRiesgo(r.SociosEnRiesgo(10, 30));
            DibujarVendidos(r.ProductosMasVendidos(_desde, _hasta, 8));
        }

        private void DibujarGrafica(List<(DateTime dia, decimal total)> datos)
        {
            BarrasHost.Children.Clear();
            // An empty list gives max 0, so the loop below never divides by zero.
            decimal max = datos.Count == 0 ? 0 : datos.Max(d => d.total);
            Brush acento = Recurso("Accent");
            Brush suelo = Recurso("Bg3");

            foreach (var (dia, total) in datos)
            {
                // Bar height is total/max × 150 with a 3-pixel floor. With max 2000, a total of
                // 500 gives 37.5 and a total of 10 gives 0.75, which is raised to 3. When max ≤ 0,
                // every bar is 3 pixels tall.
                double alto = max <= 0 ? 3 : Math.Max(3, (double)(total / max) * 150);
                var col = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 6, 0) };
                // Days with a total of zero or less are drawn with the "Bg3" brush instead of the
                // accent. The tooltip carries the full weekday and amount.
                col.Children.Add(new Border
                {
                    Width = 22, Height = alto,
                    Background = total > 0 ? acento : suelo,
                    CornerRadius = new CornerRadius(4, 4, 0, 0),
                    ToolTip = $"{dia:dddd dd/MM}: {total:C0}"
                });
                // Only the day of the month is printed under the bar, so the weekday and month
                // appear only in the tooltip.
                col.Children.Add(new TextBlock
                {
                    Text = dia.Day.ToString(), FontSize = 11, Foreground = Recurso("TextFaint"),
                    HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 5, 0, 0)
                });
                BarrasHost.Children.Add(col);
            }
        }

        private void DibujarRiesgo(List<SocioRiesgo> socios)
        {
            RiesgoHost.Children.Clear();
            // An empty list shows a single placeholder message instead of rows.
            if (socios.Count == 0)
            {
                RiesgoHost.Children.Add(new TextBlock
                {
                    Text = "Sin socios en riesgo 🎉", Foreground = Recurso("TextMuted"),
                    FontSize = 14, Margin = new Thickness(0, 6, 0, 0)
                });
                return;
            }
            foreach (var s in socios)
            {
                // A null last visit means the member never came. Otherwise the day count from
                // SocioRiesgo is shown.
                string cuando = s.UltimaVisita == null ? "nunca ha asistido" : $"hace {s.DiasSinVenir} día(s)";
                var item = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
                var etiqueta = new TextBlock
                {
                    Text = cuando, FontFamily = (FontFamily)Application.Current.Resources["Mono"],
                    FontSize = 13, Foreground = Recurso("Warn")
                };
                // The right-docked label is added before the name. As the last child, the name
                // fills the remaining width and its ellipsis trimming applies there.
                DockPanel.SetDock(etiqueta, Dock.Right);
                item.Children.Add(etiqueta);
                item.Children.Add(new TextBlock { Text = s.Nombre, FontSize = 14, Foreground = Recurso("Text"), TextTrimming = TextTrimming.CharacterEllipsis });
                RiesgoHost.Children.Add(item);
            }
        }

        private void DibujarVendidos(List<ProductoVendido> productos)
        {
            VendidosHost.Children.Clear();
            if (productos.Count == 0)
            {
                VendidosHost.Children.Add(new TextBlock
                {
                    Text = "Aún no hay ventas en el rango.", Foreground = Recurso("TextMuted"),
                    FontSize = 14, Margin = new Thickness(0, 6, 0, 0)
                });
                return;
            }
            foreach (var p in productos)
            {
                var fila = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
                var cifras = new TextBlock
                {
                    Text = $"{p.Cantidad} u  ·  {p.Importe:C0}", FontFamily = (FontFamily)Application.Current.Resources["Mono"],
                    FontSize = 13, Foreground = Recurso("Accent")
                };
                DockPanel.SetDock(cifras, Dock.Right);
                fila.Children.Add(cifras);
                fila.Children.Add(new TextBlock
                {
                    Text = p.Nombre, FontSize = 14, Foreground = Recurso("Text"),
                    TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 10, 0)
                });
                VendidosHost.Children.Add(fila);
            }
        }

        /// <summary>
        /// A single-day range shows the full date. Longer ranges show only day and month at both
        /// ends, for example "09/03 – 15/03".
        /// </summary>
        private string RangoCorto() => _desde == _hasta ? _desde.ToString("dd/MM/yyyy") : $"{_desde:dd/MM} – {_hasta:dd/MM}";

        private void AbrirIngresos(object sender, RoutedEventArgs e)
        {
            // The count and total in the header come from the same list as the rows, so they
            // always agree with what is listed.
            var pagos = new ReporteRepository(App.Db).IngresosDetalle(_desde, _hasta);
            var total = pagos.Sum(p => p.Monto);
            var filas = pagos.Select(p => new DetalleWindow.Fila
            {
                Principal = p.Quien,
                Secundario = $"{p.Fecha:dd/MM HH:mm} · {p.Concepto} · {p.Metodo}",
                Valor = p.Monto.ToString("C0"), ValorColor = Recurso("Ok")
            }).ToList();
            DetalleWindow.Mostrar(Window.GetWindow(this), "Ingresos · " + RangoCorto(),
                $"{pagos.Count} movimiento(s) · {total:C0}", filas);
        }

        private void AbrirEgresos(object sender, RoutedEventArgs e)
        {
            // Expenses come from GastoRepository.Rango rather than the report repository, and each
            // amount is coloured with the "Danger" brush.
            var gastos = new GastoRepository(App.Db).Rango(_desde, _hasta);
            var total = gastos.Sum(g => g.Monto);
            var filas = gastos.Select(g => new DetalleWindow.Fila
            {
                Principal = g.Concepto,
                Secundario = g.Fecha.ToString("dddd dd/MM · HH:mm"),
                Valor = g.Monto.ToString("C0"), ValorColor = Recurso("Danger")
            }).ToList();
            DetalleWindow.Mostrar(Window.GetWindow(this), "Egresos · " + RangoCorto(),
                $"{gastos.Count} gasto(s) · {total:C0}", filas);
        }

        private void AbrirAccesos(object sender, RoutedEventArgs e)
        {
            // Each row uses the access time as its value and the weekday and date as its subtitle.
            var accesos = new ReporteRepository(App.Db).AccesosDetalle(_desde, _hasta);
            var filas = accesos.Select(a => new DetalleWindow.Fila
            {
                Principal = a.Socio,
                Secundario = a.Fecha.ToString("dddd dd/MM"),
                Valor = a.Fecha.ToString("HH:mm"), ValorColor = Recurso("Ok")
            }).ToList();
            DetalleWindow.Mostrar(Window.GetWindow(this), "Accesos permitidos · " + RangoCorto(),
                $"{accesos.Count} entrada(s)", filas);
        }

        private void AbrirSociosActivos(object sender, RoutedEventArgs e)
        {
            var socios = new ReporteRepository(App.Db).SociosActivosDetalle();
            var filas = socios.Select(s => new DetalleWindow.Fila
            {
                Principal = s.Nombre,
                Secundario = string.IsNullOrWhiteSpace(s.Plan) ? "—" : s.Plan,
                Valor = $"vence {s.FechaFin:dd/MM/yy}",
                ValorColor = Recurso(s.DiasRestantes <= 7 ? "Warn" : "Ok")
            }).ToList();
            DetalleWindow.Mostrar(Window.GetWindow(this), "Socios activos",
                $"{socios.Count} con membresía vigente", filas);
        }

        private void AgregarGasto(object sender, RoutedEventArgs e)
        {
            string concepto = ConceptoBox.Text.Trim();
            // The concept is trimmed first, so a whitespace-only entry is rejected.
            if (concepto.Length == 0) { Msg("Escribe el concepto del gasto.", false); return; }
            // The amount is parsed with the current culture's number format, and zero or negative
            // amounts are refused.
            if (!decimal.TryParse(MontoGastoBox.Text, out decimal monto) || monto <= 0)
            { Msg("Captura un monto válido.", false); return; }

            // The expense is always dated today, whatever range is selected. When no session user
            // exists, user id 1 is recorded.
            new GastoRepository(App.Db).Add(DateTime.Today, concepto, monto, AppSession.Current?.Id ?? 1);
            ConceptoBox.Clear(); MontoGastoBox.Clear();
            Msg($"✔ Gasto de {monto:C0} registrado.", true);
            // The refresh updates the totals, which include the new expense only if the selected
            // range contains today.
            Refrescar();
        }

        private void Msg(string texto, bool ok)
        { GastoMsg.Text = texto; GastoMsg.Foreground = Recurso(ok ? "Ok" : "Danger"); }

        /// <summary>
        /// Looks up an application-level resource by key and casts it to Brush. It is shared by
        /// every coloured element in this view.
        /// </summary>
        private static Brush Recurso(string clave) => (Brush)Application.Current.Resources[clave];
    }
}
