/*
 * Plain property holders for attendance data with no behaviour of their own: a punch result with
 * its type, time and optional employee, a record of someone currently in, per-employee hour totals
 * with an incomplete count, and one day's hours; text fields start as empty strings rather than
 * null.
 */
namespace Dordevex.Data;

public sealed class ResultadoChecada
{
    public bool Ignorada { get; set; }
    public TipoChecada Tipo { get; set; }
    public DateTime Hora { get; set; }
    public Empleado? Empleado { get; set; }
}

public sealed class EmpleadoDentro
{
    public long EmpleadoId { get; set; }
    public DateTime Desde { get; set; }
    public bool DiaPrevio { get; set; }
    public string Nombre { get; set; } = "";
    public string Puesto { get; set; } = "";
}

public sealed class HorasEmpleado
{
    public long EmpleadoId { get; set; }
    public TimeSpan Horas { get; set; }
    public int Incompletas { get; set; }
    public string Nombre { get; set; } = "";
    public string Puesto { get; set; } = "";
}

public sealed class DiaTrabajado
{
    public DateTime Dia { get; set; }
    public TimeSpan Horas { get; set; }
    public bool Abierto { get; set; }
    public string Turnos { get; set; } = "";
}
