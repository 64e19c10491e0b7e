namespace Dordevex.Data;

/// <summary>
/// Días de la semana de un plan como máscara de bits, en el orden de la pantalla de planes:
/// Lun=1, Mar=2, Mié=4, Jue=8, Vie=16, Sáb=32, Dom=64 (127 = todos).
/// </summary>
public static class Horario
{
    private static readonly string[] Nombres = { "Lun", "Mar", "Mié", "Jue", "Vie", "Sáb", "Dom" };

    /// <summary>Bit del día; .NET cuenta el domingo como 0, aquí es el último.</summary>
    public static int Bit(DayOfWeek dia) => 1 << (((int)dia + 6) % 7);

    public static bool PermiteDia(int diasMask, DayOfWeek dia) => (diasMask & Bit(dia)) != 0;

    /// <summary>Texto corto de los días, p. ej. "todos los días", "de lunes a viernes", "los Lun, Mié y Vie".</summary>
    public static string Resumen(int diasMask)
    {
        if ((diasMask & 127) == 127) return "todos los días";
        if ((diasMask & 127) == 31) return "de lunes a viernes";
        var dias = Enumerable.Range(0, 7).Where(i => (diasMask & (1 << i)) != 0).Select(i => Nombres[i]).ToList();
        if (dias.Count == 0) return "ningún día";
        return dias.Count == 1 ? "los " + dias[0] : $"los {string.Join(", ", dias.Take(dias.Count - 1))} y {dias[^1]}";
    }
}
