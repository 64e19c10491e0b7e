using System.Windows;
using System.Windows.Threading;
using Dordevex.App.Views;
using Dordevex.Data;

namespace Dordevex.App;

/// <summary>
/// Ventana en una segunda pantalla que muestra al socio el resultado del último acceso evaluado.
/// </summary>
public partial class PantallaSocioWindow
{
    private readonly DispatcherTimer _reset = new()
    {
        Interval = TimeSpan.FromSeconds(6) // tras este rato el panel vuelve al estado de espera
    };

    public PantallaSocioWindow()
    {
        InitializeComponent();
        // Stopping in the tick makes the reset run once per result instead of repeating.
        _reset.Tick += (_, _) => { _reset.Stop(); View.Reset(); };
        AccesoBus.Evaluado += OnEvaluado;
        // Al cerrarse, la ventana se da de baja; si no, seguiría suscrita y cada acceso evaluado
        // se seguiría enviando a una ventana ya cerrada.
        Closed += (_, _) => AccesoBus.Evaluado -= OnEvaluado;
    }

    /// <summary>
    /// The event may arrive off the UI thread, so the view is updated through the dispatcher;
    /// stopping then starting gives each new result the full six seconds.
    /// </summary>
    private void OnEvaluado(EvalAcceso e) =>
        Dispatcher.Invoke(() => { View.Mostrar(e); _reset.Stop(); _reset.Start(); });
}
