namespace Dordevex.Data;

/// <summary>Fila cruda de un libro Excel con el directorio de socios.</summary>
public sealed class FilaSocioExcel
{
    public int NumeroFila { get; init; }
    public string Nombre { get; init; } = "";
    public string Apellidos { get; init; } = "";
    public string Telefono { get; init; } = "";
    public string Correo { get; init; } = "";
    public string Plan { get; init; } = "";
    /// <summary>
    /// Vence is raw text; this type holds strings only and does no date parsing itself.
    /// </summary>
    public string Vence { get; init; } = "";

    /// <summary>Fila sin datos → la pantalla la salta en silencio (no es un error).</summary>
    public bool EstaVacia => string.IsNullOrWhiteSpace(Nombre) && string.IsNullOrWhiteSpace(Apellidos)
        && string.IsNullOrWhiteSpace(Telefono) && string.IsNullOrWhiteSpace(Correo)
        && string.IsNullOrWhiteSpace(Plan) && string.IsNullOrWhiteSpace(Vence);
}

/// <summary>
/// Resultado de la importación de socios. Igual que el de los productos: los errores de una
/// fila no detienen el resto (un socio repetido, un correo mal escrito o una fecha ilegible
/// no impiden capturar a los demás).
/// </summary>
public sealed class ResultadoImportacionSocios
{
    public int Nuevos { get; set; }
    public int Saltados { get; set; }
    public List<string> Errores { get; } = new();
    /// <summary>
    /// Saltados counts rows that already existed, which are reported apart from error rows.
    /// </summary>
    public string Resumen => $"{Nuevos} nuevo(s), {Saltados} ya existía(n)"
        + (Errores.Count > 0 ? $", {Errores.Count} fila(s) con error" : "");
}
