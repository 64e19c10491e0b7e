using System.Text;
namespace Dordevex.Data;

/// <summary>
/// Detecta lecturas de pistolas "wedge" USB (RFID, huella, código de barras): se comportan
/// como teclado y teclean el UID muy rápido, terminando en Enter. El front registra cada tecla
/// con el tiempo desde la anterior; aquí se decide si fue un escaneo real
/// o escritura humana.
/// </summary>
public static class WedgeDetector
{
    /// <summary>Gap promedio máx. entre teclas (ms) para considerarlo escaneo.</summary>
    public const int GapPromedioMs = 50;
    /// <summary>
    /// This constant is not referenced by Analizar.
    /// </summary>
    public const int GapInstantaneoMs = 35;

    public readonly record struct Tecla(char Ch, int MsDesdeAnterior);

    public static (bool esEscaneo, string uid) Analizar(IReadOnlyList<Tecla> teclas)
    {
        // Fewer than 6 keystrokes are never treated as a scan.
        if (teclas is null || teclas.Count < Uid.MinLen) return (false, "");

        var sb = new StringBuilder(teclas.Count);
        long sumaGaps = 0;
        int n = 0;
        for (int i = 0; i < teclas.Count; i++)
        {
            sb.Append(teclas[i].Ch);
            // The first key has no previous gap. Negative gaps count as 0. The averaged gaps are n
            // = Count − 1, e.g. 8 keys give 7 gaps.
            if (i > 0) { sumaGaps += Math.Max(0, teclas[i].MsDesdeAnterior); n++; }
        }

        // The average must not exceed 50 ms. For example, 7 gaps summing to 280 ms average 40 ms
        // and pass.
        var ritmoOk = n == 0 || (double)sumaGaps / n <= GapPromedioMs;
        var texto = sb.ToString();
        var esEscaneo = ritmoOk && Uid.EsValido(texto);
        return (esEscaneo, esEscaneo ? Uid.Normalizar(texto) : "");
    }

    public static (bool esEscaneo, string uid) Analizar(params Tecla[] teclas) => Analizar((IReadOnlyList<Tecla>)teclas);
}
