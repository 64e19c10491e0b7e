/*
 * Keeps the business details as static properties read from the negocio.* settings. Cargar reads
 * each key, falls back to NombrePorDefecto when the name is blank and to empty strings otherwise,
 * then raises Cambiado. Guardar and GuardarLogo write their values and then call Cargar, so every
 * save refreshes the properties and notifies listeners such as the main window.
 */
using Dordevex.Data;

namespace Dordevex.App;

/// <summary>Datos del negocio (tickets, credenciales, pantalla del socio), leídos de los ajustes negocio.*.</summary>
internal static class Negocio
{
    private const string NombrePorDefecto = "Entrea";

    public static string Nombre { get; private set; } = NombrePorDefecto;
    public static string Direccion { get; private set; } = "";
    public static string Telefono { get; private set; } = "";
    public static string Correo { get; private set; } = "";
    public static string Rfc { get; private set; } = "";
    /// <summary>Ruta completa del logo, o "" sin logo.</summary>
    public static string LogoPath { get; private set; } = "";
    /// <summary>
    /// A stored path that no longer exists on disk counts as no logo.
    /// </summary>
    public static bool TieneLogo => LogoPath.Length > 0 && File.Exists(LogoPath);

    /// <summary>Se lanza después de cada cambio, para que las pantallas abiertas se repinten.</summary>
    public static event Action? Cambiado;

    public static void Cargar(Database db)
    {
        var cfg = new ConfigRepository(db);
        var nombre = cfg.Get("negocio.nombre") ?? "";
        // A whitespace-only name such as "  " shows the default name instead.
        Nombre = string.IsNullOrWhiteSpace(nombre) ? NombrePorDefecto : nombre;
        Direccion = cfg.Get("negocio.direccion") ?? "";
        Telefono = cfg.Get("negocio.telefono") ?? "";
        Correo = cfg.Get("negocio.correo") ?? "";
        Rfc = cfg.Get("negocio.rfc") ?? "";
        LogoPath = cfg.Get("negocio.logo") ?? "";
        Cambiado?.Invoke();
    }

    public static void Guardar(Database db, string nombre, string direccion, string telefono, string correo, string rfc)
    {
        var cfg = new ConfigRepository(db);
        cfg.Set("negocio.nombre", nombre.Trim());
        cfg.Set("negocio.direccion", direccion.Trim());
        cfg.Set("negocio.telefono", telefono.Trim());
        cfg.Set("negocio.correo", correo.Trim());
        cfg.Set("negocio.rfc", rfc.Trim());
        // Reloading after the writes fills the properties from what was just stored and raises
        // Cambiado once.
        Cargar(db);
    }

    public static void GuardarLogo(Database db, string ruta)
    {
        new ConfigRepository(db).Set("negocio.logo", ruta);
        Cargar(db);
    }

    /// <summary>
    /// An empty path makes TieneLogo false.
    /// </summary>
    public static void QuitarLogo(Database db) => GuardarLogo(db, "");
}
