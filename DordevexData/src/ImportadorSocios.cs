using System.Globalization;
using System.Text.RegularExpressions;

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

public static class ImportadorSocios
{
    private static readonly Regex Correo = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);
    private static readonly string[] FormatosFecha = { "d/M/yyyy", "d-M-yyyy", "yyyy-M-d", "d/M/yy" };

    /// <summary>
    /// Da de alta el lote. Reglas:
    ///  · filas vacías → se saltan en silencio;
    ///  · un socio que ya existe (mismo nombre y apellidos, sin distinguir mayúsculas) → se salta y
    ///    se cuenta en Saltados;
    ///  · falta el nombre, correo mal escrito, plan que no existe o fecha ilegible → error con el
    ///    número de fila, y las demás filas siguen;
    ///  · con plan, la membresía vence en la fecha dada (o, sin fecha, lo que dura el plan desde
    ///    hoy) y se crea junto con el socio por <see cref="SocioRepository.AltaImportada"/>.
    /// </summary>
    public static ResultadoImportacionSocios Importar(SocioRepository repo, List<Plan> planes, long createdBy,
                                                      List<FilaSocioExcel> filas)
    {
        var res = new ResultadoImportacionSocios();
        var existentes = new HashSet<string>(repo.Listar(int.MaxValue).Select(s => Clave(s.NombreCompleto)),
                                             StringComparer.OrdinalIgnoreCase);

        foreach (var fila in filas)
        {
            if (fila.EstaVacia) continue;
            var nombre = fila.Nombre.Trim();
            if (nombre.Length == 0)
            { res.Errores.Add($"Fila {fila.NumeroFila}: falta el nombre del socio."); continue; }
            var correo = fila.Correo.Trim();
            if (correo.Length > 0 && !Correo.IsMatch(correo))
            { res.Errores.Add($"Fila {fila.NumeroFila}: correo inválido (\"{correo}\")."); continue; }

            Plan? plan = null;
            if (fila.Plan.Trim().Length > 0)
            {
                plan = planes.FirstOrDefault(p => p.Nombre.Trim().Equals(fila.Plan.Trim(), StringComparison.OrdinalIgnoreCase));
                if (plan is null)
                { res.Errores.Add($"Fila {fila.NumeroFila}: el plan \"{fila.Plan.Trim()}\" no existe."); continue; }
            }
            DateTime? vence = null;
            if (fila.Vence.Trim().Length > 0)
            {
                if (!DateTime.TryParseExact(fila.Vence.Trim(), FormatosFecha, CultureInfo.InvariantCulture, DateTimeStyles.None, out var f))
                { res.Errores.Add($"Fila {fila.NumeroFila}: fecha de vencimiento ilegible (\"{fila.Vence.Trim()}\"); usa día/mes/año."); continue; }
                if (plan is null)
                { res.Errores.Add($"Fila {fila.NumeroFila}: tiene fecha de vencimiento pero no plan."); continue; }
                vence = f;
            }

            var apellidos = fila.Apellidos.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var socio = new Socio
            {
                Nombre = nombre,
                ApellidoPaterno = apellidos.ElementAtOrDefault(0) ?? "",
                ApellidoMaterno = apellidos.ElementAtOrDefault(1) ?? "",
                Telefono = fila.Telefono.Trim(),
                Email = correo,
                CreatedBy = createdBy,
            };
            if (!existentes.Add(Clave(socio.NombreCompleto))) { res.Saltados++; continue; }

            var fin = vence ?? plan?.CalcularFin(DateTime.Today) ?? DateTime.Today;
            repo.AltaImportada(socio, plan?.Id, DateTime.Today, fin,
                fin.Date < DateTime.Today ? EstadoMembresia.Vencida : EstadoMembresia.Activa, createdBy);
            res.Nuevos++;
        }
        return res;
    }

    private static string Clave(string nombreCompleto) =>
        string.Join(' ', nombreCompleto.Split(' ', StringSplitOptions.RemoveEmptyEntries));
}
