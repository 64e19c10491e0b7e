using System.Windows;
using System.Windows.Media;
using Dordevex.Data;

namespace Dordevex.App;

/// <summary>Temas de la interfaz: reemplaza los pinceles del tema ACTIVO en runtime
/// (clave dinámica desde el XAML → <c>DynamicResource</c>, se repinta solo). Tres temas:
/// <c>Original</c> (morado/negro), <c>Valsarix</c> (carbón + verde flúor) y
/// <c>Claro</c>. Al cambiar de tema sin acento se quita el color de acento personalizado (vuelve al del tema).
/// La personalización se guarda en Config (<c>apariencia.tema</c> + <c>apariencia.acento</c>)
/// y se reaplica al abrir la app.</summary>
internal static class Tema
{
    public const string Original = "Original";
    public const string Valsarix = "Valsarix";
    public const string Claro = "Claro";

    private static readonly Dictionary<string, Dictionary<string, string>> Paletas = new()
    {
        // Original y Valsarix comparten fondo/superficies/bordes/textos y solo cambian el acento;
        // Claro usa fondos y textos propios.
        [Original] = new()
        {
            ["Bg"] = "#0b0d10", ["Bg2"] = "#111418", ["Bg3"] = "#161b20",
            ["Border"] = "#2a303a", ["Border2"] = "#363d4a",
            ["Text"] = "#f0ece0", ["TextMuted"] = "#a0a8b8", ["TextFaint"] = "#6a7280",
            ["Accent"] = "#8b7cf6", ["AccentDim"] = "#7a6ae0",
        },
        [Valsarix] = new()
        {
            ["Bg"] = "#0b0d10", ["Bg2"] = "#111418", ["Bg3"] = "#161b20",
            ["Border"] = "#2a303a", ["Border2"] = "#363d4a",
            ["Text"] = "#f0ece0", ["TextMuted"] = "#a0a8b8", ["TextFaint"] = "#6a7280",
            ["Accent"] = "#c8f230", ["AccentDim"] = "#a8cc20",
        },
        [Claro] = new()
        {
            ["Bg"] = "#f5f6f8", ["Bg2"] = "#ffffff", ["Bg3"] = "#eef0f4",
            ["Border"] = "#dde1e8", ["Border2"] = "#c6ccd6",
            ["Text"] = "#14181f", ["TextMuted"] = "#566072", ["TextFaint"] = "#8b94a3",
            ["Accent"] = "#7a5cf0", ["AccentDim"] = "#6a4ce0",
        },
    };

    public static string TemaActual { get; private set; } = Original;
    /// <summary>Color de acento personalizado opcional (hex "#RRGGBB"), encima del acento del tema.</summary>
    public static string? AcentoCustom { get; private set; }

    public static void Aplicar(string tema, string? acentoHex = null)
    {
        // An unknown theme name falls back to Original, so a stale or mistyped config value never
        // leaves the brushes half-replaced.
        if (!Paletas.TryGetValue(tema, out var pal)) { tema = Original; pal = Paletas[Original]; }
        TemaActual = tema;
        // A blank or whitespace accent is stored as null, so Guardar writes "" and the next Cargar
        // restores the theme's own accent.
        AcentoCustom = string.IsNullOrWhiteSpace(acentoHex) ? null : acentoHex.Trim();

        // Every palette key is rewritten first, so a custom accent from a previous theme does not
        // survive a switch.
        foreach (var (k, hex) in pal)
            SetBrush(k, hex);
        // An accent that does not parse is still kept in AcentoCustom and saved, but only the
        // theme accent is painted.
        if (AcentoCustom is not null && EsColor(AcentoCustom))
        {
            SetBrush("Accent", AcentoCustom);
            // AccentDim derives from the custom colour at 85 %, e.g. #C8F230 becomes #AACD28.
            SetBrush("AccentDim", Oscurecer(AcentoCustom, 0.85));
        }
    }

    public static void Guardar(Database db)
    {
        var cfg = new ConfigRepository(db);
        cfg.Set("apariencia.tema", TemaActual);
        cfg.Set("apariencia.acento", AcentoCustom ?? "");
    }

    public static void Cargar(Database db)
    {
        var cfg = new ConfigRepository(db);
        Aplicar(cfg.Get("apariencia.tema") ?? Original, cfg.Get("apariencia.acento"));
    }

    public static bool EsColor(string hex)
    {
        // ColorConverter throws on bad input, so the exception is the validity test; this also
        // accepts named colours.
        try { ColorConverter.ConvertFromString(hex); return true; }
        catch { return false; }
    }

    private static void SetBrush(string clave, string hex)
    {
        // Without a running WPF Application there are no resources to write to, so the call is a
        // no-op.
        if (Application.Current is null || !EsColor(hex)) return;
        Application.Current.Resources[clave] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    }

    /// <summary>Versión más oscura del color (factor 0–1) — para el tono de acento cuando se personaliza.</summary>
    private static string Oscurecer(string hex, double f)
    {
        var c = (Color)ColorConverter.ConvertFromString(hex);
        // The multiplication truncates toward zero, and with f between 0 and 1 the result stays
        // within 0–255.
        byte o(byte b) => (byte)(b * f);
        return $"#{o(c.R):X2}{o(c.G):X2}{o(c.B):X2}";
    }
}
