using Dordevex.Data;

namespace Dordevex.App;

/// <summary>Módulos opcionales que el dueño enciende en los datos del negocio.</summary>
internal static class Modulos
{
    /// <summary>El menú de la ventana principal se reconstruye al cambiar un módulo.</summary>
    public static event Action? Cambiado;

    public static bool HorariosActivo(Database db) => new ConfigRepository(db).Get("modulo.horarios") == "1";

    public static void NotificarCambio() => Cambiado?.Invoke();

    /// <summary>Segundos en que una checada repetida se ignora (el valor de ChecadaRepository.Registrar).</summary>
    public static int ReboteSegundos(Database db) => Entero(db, "checador.rebote_segundos", 30);

    /// <summary>Horas tras las que una entrada sin salida ya no se cierra (el valor de ChecadaRepository.Registrar).</summary>
    public static int MaxTurnoHoras(Database db) => Entero(db, "checador.max_turno_horas", 16);

    private static int Entero(Database db, string clave, int porDefecto) =>
        int.TryParse(new ConfigRepository(db).Get(clave), out var n) && n > 0 ? n : porDefecto;
}
