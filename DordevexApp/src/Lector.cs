using System.Windows;
using Dordevex.Data;

namespace Dordevex.App;

/// <summary>
/// El único destino de las lecturas de tarjeta/QR. La pantalla que llamó a <see cref="Empujar"/>
/// al último recibe las lecturas hasta que llama a <see cref="Quitar"/>.
/// </summary>
internal static class Lector
{
    private static readonly List<Action<string>> Pila = new();

    /// <summary>Cada línea recibida de un lector, tal cual.</summary>
    public static event Action<string>? LineaCruda;

    public static void Empujar(Action<string> onUid)
    {
        Pila.Remove(onUid);
        Pila.Add(onUid);
    }

    public static void Quitar(Action<string> onUid) => Pila.Remove(onUid);

    /// <summary>Entrega una línea de un lector; puede llamarse desde cualquier hilo.</summary>
    public static void Recibir(string linea) =>
        Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            LineaCruda?.Invoke(linea);
            var uid = Uid.Extraer(linea);
            if (uid is not null && Pila.Count > 0) Pila[^1](uid);
        });
}
