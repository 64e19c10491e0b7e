namespace Dordevex.Data;

/// <summary>
/// Normalización de teléfonos para WhatsApp.
///
/// El teléfono es un campo libre: "5512345678", "55 1234 5678",
/// "(55) 12-34-56-78", "+52 55..." o "155 1234 5678". Para poder mandar un
/// link <c>wa.me</c> hay que dejarlo en dígitos con la lada del país. Y un
/// teléfono que no se puede normalizar NO debe mostrar el botón.
/// </summary>
public static class Telefonos
{
    /// <summary>Lada de México.</summary>
    public const string LadaMexico = "52";

    /// <summary>
    /// Devuelve el teléfono solo con dígitos, con la lada del país al frente,
    /// listo para <c>wa.me</c> (que no admite ni «+», ni espacios, ni
    /// guiones). Devuelve <b>null</b> si no se puede normalizar.
    /// Acepta: <c>5512345678</c>, <c>+52 55 1234 5678</c>,
    /// <c>(55) 12-34-56-78</c>, <c>155 1234 5678</c>, <c>+52 1 55 1234 5678</c>.
    /// </summary>
    public static string? ParaWhatsApp(string? telefono, string ladaPais = LadaMexico)
    {
        if (string.IsNullOrWhiteSpace(telefono)) return null;

        // Se queda solo con los dígitos (los «+», espacios, guiones y
        // paréntesis se van).
        var digits = new string(telefono.Where(char.IsDigit).ToArray());
        // A number made only of symbols, such as "+ ()", is not sendable.
        if (digits.Length == 0) return null;

        // Ya trae la lada del país completa: 10 dígitos + lada.
        if (digits.Length == 10 + ladaPais.Length && digits.StartsWith(ladaPais, StringComparison.Ordinal))
            return digits;

        // 13 dígitos empezando por 521: lada + el «1» de celular + 10 dígitos.
        // Se quita ESE «1».
        if (ladaPais == LadaMexico && digits.Length == 13 && digits.StartsWith("521", StringComparison.Ordinal))
            return LadaMexico + digits[3..];

        // Ya está en 10 dígitos nacionales → le ponemos la lada.
        if (digits.Length == 10)
            return ladaPais + digits;

        // Formato nacional con el «1» de celular: 1 + 10 dígitos.
        if (ladaPais == LadaMexico && digits.Length == 11 && digits[0] == '1')
            return LadaMexico + digits[1..];

        return null;
    }

    /// <summary>
    /// ¿Vale la pena mostrarle el botón de WhatsApp a este teléfono? Es lo
    /// mismo que <see cref="ParaWhatsApp"/>.
    /// </summary>
    public static bool EsEnviable(string? telefono) => ParaWhatsApp(telefono) != null;
}
