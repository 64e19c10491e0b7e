using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dordevex.Data;

namespace Dordevex.App;

/// <summary>
/// Lector USB que teclea como un teclado. Mide el tiempo entre teclas en todas las ventanas del
/// programa; una ráfaga rápida que termina en Enter y que <see cref="WedgeDetector"/> reconoce
/// como escaneo va a <see cref="Lector"/> y se retira del cuadro de texto con el foco. La
/// escritura de una persona no se toca.
/// </summary>
internal static class LectorTeclado
{
    /// <summary>Una pausa mayor empieza una ráfaga nueva.</summary>
    private const int PausaMs = 500;

    private static readonly List<WedgeDetector.Tecla> Teclas = new();
    private static readonly Stopwatch Reloj = Stopwatch.StartNew();
    private static long _ultima;
    private static bool _activo, _registrado;

    public static void Iniciar()
    {
        if (!_registrado)
        {
            EventManager.RegisterClassHandler(typeof(Window), TextCompositionManager.PreviewTextInputEvent,
                new TextCompositionEventHandler(AlTexto), true);
            EventManager.RegisterClassHandler(typeof(Window), Keyboard.PreviewKeyDownEvent,
                new KeyEventHandler(AlTecla), true);
            _registrado = true;
        }
        _activo = true;
    }

    public static void Detener()
    {
        _activo = false;
        Teclas.Clear();
    }

    private static void AlTexto(object sender, TextCompositionEventArgs e)
    {
        if (!_activo || string.IsNullOrEmpty(e.Text)) return;
        var ahora = Reloj.ElapsedMilliseconds;
        var gap = (int)(ahora - _ultima);
        _ultima = ahora;
        if (gap > PausaMs) Teclas.Clear();
        foreach (var ch in e.Text) Teclas.Add(new WedgeDetector.Tecla(ch, Teclas.Count == 0 ? 0 : gap));
    }

    private static void AlTecla(object sender, KeyEventArgs e)
    {
        if (!_activo || e.Key != Key.Enter || Teclas.Count == 0) return;
        var teclas = Teclas.ToList();
        Teclas.Clear();
        var (esEscaneo, uid) = WedgeDetector.Analizar(teclas);
        if (!esEscaneo) return;

        e.Handled = true;
        var tecleado = new string(teclas.Select(t => t.Ch).ToArray());
        if (Keyboard.FocusedElement is TextBox tb && tb.Text.EndsWith(tecleado, StringComparison.Ordinal))
        {
            tb.Text = tb.Text[..^tecleado.Length];
            tb.CaretIndex = tb.Text.Length;
        }
        Lector.Recibir(uid);
    }
}
