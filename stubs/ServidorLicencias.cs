// STAND-IN: sustituto del servidor de licencias, que no está disponible aquí. No valida nada:
// rechaza siempre la activación, así que la licencia de prueba sigue en vigor.
namespace Dordevex.App;

internal static class ServidorLicencias
{
    /// <summary>Pide activar la clave; devuelve null si se activó o el texto del rechazo.</summary>
    public static string? Activar(string clave) =>
        "El servidor de licencias rechazó la activación de esta clave.";
}
