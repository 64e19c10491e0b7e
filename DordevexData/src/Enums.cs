/*
 * Defines the fixed value sets for memberships, payments, check-ins, access results, user roles,
 * access types and credentials. Each member has an explicit number.
 */
namespace Dordevex.Data;

public enum CategoriaPlan
{
    General = 0,
    Estudiante = 1,
    TerceraEdad = 2,
    Promo = 3,
}

public enum EstadoMembresia
{
    Activa = 0,
    Vencida = 1,
    Congelada = 2,
    Cancelada = 3,
}

/// <summary>
/// VentaRepository writes the payment method to the database as its integer. Renumbering these
/// members would change how stored payments read back.
/// </summary>
public enum MetodoPago
{
    Efectivo = 0,
    Tarjeta = 1,
    Transferencia = 2,
}

public enum OrigenChecada
{
    Escaneo = 0,
    Manual = 1,
    Pin = 2,
}

public enum ResultadoAcceso
{
    Permitido = 0,
    Vencida = 1,
    Desconocido = 2,
    FueraDeHorario = 3,
    Inactivo = 4,
}

public enum RolUsuario
{
    Trabajador = 0,
    Admin = 1,
}

public enum TipoAcceso
{
    Libre = 0,
    Horario = 1,
}

public enum TipoChecada
{
    Entrada = 0,
    Salida = 1,
}

public enum TipoCredencial
{
    Huella = 0,
    Rfid = 1,
    Facial = 2,
    Codigo = 3,
}

public enum TipoVigencia
{
    Dias = 0,
    Meses = 1,
    Cargo = 2,
}
