/*
 * Plain data classes for members, credentials, plans, memberships, payments, access records,
 * system users, employees, clock-ins, products and expenses, each mostly settable properties with
 * defaults. Plan holds the only date rule, CalcularFin, which picks how to extend a start date
 * from its Vigencia type, and NoExtiende marks charges that leave validity unchanged. Socio and
 * Empleado build their full names through Nombres.Unir, so blank surnames never leave extra
 * spaces.
 */
using Dordevex.Data;

namespace Dordevex.Core.Models;

/// <summary>
/// Text fields default to "" rather than null, so Unir and string code can read them without null
/// checks.
/// </summary>
public sealed class Socio
{
    public long Id { get; set; }
    public string Nombre { get; set; } = "";
    public string ApellidoPaterno { get; set; } = "";
    public string ApellidoMaterno { get; set; } = "";
    public string Telefono { get; set; } = "";
    public string Telefono2 { get; set; } = "";
    public string Email { get; set; } = "";
    public string Direccion { get; set; } = "";
    public string Colonia { get; set; } = "";
    /// <summary>
    /// Birth date is kept as text, not as a DateTime.
    /// </summary>
    public string FechaNacimiento { get; set; } = "";
    public string FotoPath { get; set; } = "";
    public string Notas { get; set; } = "";
    /// <summary>
    /// New members start active.
    /// </summary>
    public bool Activo { get; set; } = true;
    public long CreatedBy { get; set; }
    /// <summary>
    /// Defaults to the moment the object is built, not to when it is saved.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string NombreCompleto => Nombres.Unir(Nombre, ApellidoPaterno, ApellidoMaterno);
}

/// <summary>
/// One way to identify a member, for example an RFID tag with the card number in Dato.
/// </summary>
public sealed class Credencial
{
    public TipoCredencial Tipo { get; set; }
    public string Dato { get; set; } = "";
    public string Etiqueta { get; set; } = "";
    public bool Activo { get; set; } = true;
}

public sealed class Plan
{
    public long Id { get; set; }
    public string Nombre { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public CategoriaPlan Categoria { get; set; }
    public TipoVigencia Vigencia { get; set; }
    /// <summary>
    /// Only one of these is used, depending on Vigencia. With Meses and 1 month, a start of Jan 31
    /// ends on Feb 28 or 29, because AddMonths clamps the day. Cargo returns the start unchanged.
    /// Every other type adds DiasVigencia days, 30 by default.
    /// </summary>
    public int DiasVigencia { get; set; } = 30;
    public int MesesVigencia { get; set; } = 1;
    public decimal Precio { get; set; }
    public TipoAcceso Acceso { get; set; }
    /// <summary>
    /// Hours are held as text and are empty by default.
    /// </summary>
    public string HoraInicio { get; set; } = "";
    public string HoraFin { get; set; } = "";
    /// <summary>Días de la semana permitidos, un bit por día: Lun=1 … Dom=64.</summary>
    public int Dias { get; set; } = 127;
    public bool Activo { get; set; } = true;
    /// <summary>
    /// Sort position among plans.
    /// </summary>
    public int Orden { get; set; }

    /// <summary>Un cargo (inscripción, penalización) solo cobra: no extiende la vigencia.</summary>
    public bool NoExtiende => Vigencia == TipoVigencia.Cargo;

    /// <summary>Fin de la vigencia que da el plan a partir de <paramref name="inicio"/>.</summary>
    public DateTime CalcularFin(DateTime inicio) => Vigencia switch
    {
        TipoVigencia.Meses => inicio.AddMonths(MesesVigencia),
        TipoVigencia.Cargo => inicio,
        _ => inicio.AddDays(DiasVigencia),
    };
}

public sealed class Membresia
{
    public long Id { get; set; }
    public long SocioId { get; set; }
    public long PlanId { get; set; }
    /// <summary>
    /// FechaInicio and FechaFin bound the validity period that CalcularFin produces.
    /// </summary>
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    public EstadoMembresia Estado { get; set; }
    public DateTime? CongeladaDesde { get; set; }
    public int DiasCongelados { get; set; }
    public long CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class Pago
{
    public long Id { get; set; }
    public long SocioId { get; set; }
    /// <summary>
    /// Null when the payment belongs to no membership.
    /// </summary>
    public long? MembresiaId { get; set; }
    /// <summary>
    /// Decimal here; repositories that store amounts as REAL convert on the way in and out.
    /// </summary>
    public decimal Monto { get; set; }
    public MetodoPago Metodo { get; set; }
    public DateTime Fecha { get; set; }
    public string Concepto { get; set; } = "";
    public long CreatedBy { get; set; }
}

public sealed class Acceso
{
    public long Id { get; set; }
    public long SocioId { get; set; }
    /// <summary>
    /// Nullable, so an access record can carry no credential type.
    /// </summary>
    public TipoCredencial? TipoCredencial { get; set; }
    public ResultadoAcceso Resultado { get; set; }
    public DateTime Fecha { get; set; }
    public string Nota { get; set; } = "";
}

public sealed class Usuario
{
    public long Id { get; set; }
    public string Nombre { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public RolUsuario Rol { get; set; }
    public bool Activo { get; set; } = true;
    public DateTime CreatedAt { get; set; }
}

public sealed class Empleado
{
    public long Id { get; set; }
    public string Nombre { get; set; } = "";
    public string ApellidoPaterno { get; set; } = "";
    public string ApellidoMaterno { get; set; } = "";
    public string Puesto { get; set; } = "";
    public string Telefono { get; set; } = "";
    public string FotoPath { get; set; } = "";
    public string PinHash { get; set; } = "";
    /// <summary>
    /// Optional link to a system user; null when the employee has none.
    /// </summary>
    public long? UsuarioId { get; set; }
    public decimal SueldoHora { get; set; }
    public decimal ComisionPct { get; set; }
    public bool Activo { get; set; } = true;
    public long? CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public string NombreCompleto => Nombres.Unir(Nombre, ApellidoPaterno, ApellidoMaterno);
    /// <summary>
    /// True for any non-empty hash; this does not check that the hash is well formed.
    /// </summary>
    public bool TienePin => !string.IsNullOrEmpty(PinHash);
}

public sealed class Checada
{
    public long Id { get; set; }
    public long EmpleadoId { get; set; }
    public TipoChecada Tipo { get; set; }
    public DateTime Fecha { get; set; }
    public OrigenChecada Origen { get; set; }
    /// <summary>
    /// Set by the clock-in logic; the tests show an entry left without an exit becomes true once a
    /// newer entry arrives.
    /// </summary>
    public bool Incompleta { get; set; }
    public string Nota { get; set; } = "";
    public long? CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
}

public sealed class Producto
{
    public long Id { get; set; }
    public string Nombre { get; set; } = "";
    public decimal Precio { get; set; }
    /// <summary>
    /// Whole units only.
    /// </summary>
    public int Stock { get; set; }
    public bool Activo { get; set; } = true;
    public int Orden { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>Egreso de caja (tabla gastos).</summary>
public sealed class Gasto
{
    public long Id { get; set; }
    public DateTime Fecha { get; set; }
    public string Concepto { get; set; } = "";
    public decimal Monto { get; set; }
    public long CreatedBy { get; set; }
}

/// <summary>
/// Unir("Ana", " Pérez ", "") gives "Ana Pérez": blank parts are dropped and the others trimmed. If
/// every part is blank, the result is "".
/// </summary>
internal static class Nombres
{
    /// <summary>Nombre y apellidos separados por un espacio, sin las partes en blanco.</summary>
    public static string Unir(params string[] partes) =>
        string.Join(' ', partes.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()));
}
