using System.Globalization;

namespace Dordevex.App;

/// <summary>
/// Licencia de prueba: el inicio se registra una sola vez en la carpeta dada y nunca se
/// reinicia. Al terminar los días, la pantalla de acceso queda en PAUSADO hasta activar.
/// </summary>
public sealed class Licencia
{
    private const string Archivo = "licencia.txt";

    public DateTime Inicio { get; }
    public int Dias { get; }
    public DateTime Vence => Inicio.AddDays(Dias);
    public bool Vencida => DateTime.Now >= Vence;
    public int DiasRestantes => Math.Max(0, (int)Math.Ceiling((Vence - DateTime.Now).TotalDays));

    private Licencia(DateTime inicio, int dias) { Inicio = inicio; Dias = dias; }

    /// <summary>Lee la prueba registrada en <paramref name="carpeta"/>, o la registra hoy si no hay.</summary>
    public static Licencia Crear(string carpeta, int dias)
    {
        Directory.CreateDirectory(carpeta);
        var ruta = Path.Combine(carpeta, Archivo);
        if (File.Exists(ruta)
            && DateTime.TryParse(File.ReadAllText(ruta).Trim(), null, DateTimeStyles.RoundtripKind, out var inicio))
            return new Licencia(inicio, dias);
        // Un archivo ilegible cuenta como prueba ya iniciada: no abre una prueba nueva.
        if (File.Exists(ruta)) return new Licencia(DateTime.MinValue, dias);
        var hoy = DateTime.Now;
        File.WriteAllText(ruta, hoy.ToString("o"));
        return new Licencia(hoy, dias);
    }
}
