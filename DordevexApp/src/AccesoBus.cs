using Dordevex.Data;

namespace Dordevex.App;

/// <summary>Avisa de cada acceso evaluado en la puerta (la pantalla del socio lo muestra).</summary>
internal static class AccesoBus
{
    public static event Action<EvalAcceso>? Evaluado;

    public static void Publicar(EvalAcceso e) => Evaluado?.Invoke(e);
}
