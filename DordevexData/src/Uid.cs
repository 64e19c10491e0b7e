using System.Text.RegularExpressions;

namespace Dordevex.Data;

/// <summary>
/// UID de tarjeta/tag del brazalete.
///
/// Un lector USB de escritorio hace de teclado: captura los dígitos y manda
/// Enter. Si la línea llega con basura, <see cref="Extraer"/> se queda con la
/// última corrida de hex, así que los caracteres de control al final no
/// estorban.
/// </summary>
public static class Uid
{
    /// <summary>Largo mínimo de un UID real (en caracteres hex).</summary>
    public const int MinLen = 6;
    /// <summary>
    /// Longest accepted UID in hex characters; Rx and Extraer use the same 6–24 range.
    /// </summary>
    public const int MaxLen = 24;

    private static readonly Regex Rx = new(@"^[0-9A-Fa-f]{6,24}$", RegexOptions.Compiled);

    /// <summary>¿La línea ya es un UID limpio?</summary>
    public static bool EsValido(string? s) => !string.IsNullOrEmpty(s) && Rx.IsMatch(s);

    /// <summary>
    /// Saca el UID de lo que manda el lector: su ÚLTIMA corrida contigua de
    /// hex, devuelta en mayúsculas; null si su largo no es el de un UID.
    /// </summary>
    public static string? Extraer(string? linea)
    {
        if (string.IsNullOrEmpty(linea)) return null;
        int end = linea.Length;
        while (end > 0 && !EsCaracter(linea[end - 1])) end--;
        int start = end;
        while (start > 0 && EsCaracter(linea[start - 1])) start--;
        var corrida = end - start;
        // A run that is too short or too long gives null; the text is not truncated.
        return corrida is < MinLen or > MaxLen ? null : Normalizar(linea[start..end]);
    }

    public static bool EsCaracter(char c) =>
        c is >= '0' and <= '9' || c is >= 'a' and <= 'f' || c is >= 'A' and <= 'F';

    public static string Normalizar(string s) => s.Trim().ToUpperInvariant();
}
