/*
 * Row classes for the HR control lists: attendance, permissions, leaves, vacations, sanctions and
 * evaluations, each tied to an employee by EmpleadoId with the employee name kept as display text.
 * All strings start empty. The leave and vacation items derive Dias from their start and end
 * dates, counting both ends. The other items keep a single Fecha plus text status fields.
 */
namespace PRIBEREN.WPF.Views.RRHH;

public class RRHHAsistenciaControlItem
{
    public int AsistenciaId { get; set; }
    public int EmpleadoId { get; set; }
    public string Empleado { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    /// <summary>
    /// Entry and exit times are kept as text, so no parsing or time checks happen in this class.
    /// </summary>
    public string HoraEntrada { get; set; } = string.Empty;
    public string HoraSalida { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    /// <summary>
    /// Decimal, so fractions of an hour such as 1.5 can be held exactly.
    /// </summary>
    public decimal HorasExtras { get; set; }
    public string Observacion { get; set; } = string.Empty;
}

public class RRHHPermisoControlItem
{
    public int PermisoId { get; set; }
    public int EmpleadoId { get; set; }
    public string Empleado { get; set; } = string.Empty;
    public string TipoPermiso { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public decimal Horas { get; set; }
    public string Estado { get; set; } = string.Empty;
    public string Motivo { get; set; } = string.Empty;
}

public class RRHHLicenciaControlItem
{
    public int LicenciaId { get; set; }
    public int EmpleadoId { get; set; }
    public string Empleado { get; set; } = string.Empty;
    public string TipoLicencia { get; set; } = string.Empty;
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    /// <summary>
    /// Counts calendar days with both ends included. .Date drops the time of day, so a leave that
    /// starts and ends on the same day gives 0 + 1 = 1, and a start on the 1st with an end on the
    /// 5th gives 4 + 1 = 5. If FechaFin is earlier than FechaInicio, the result is 0 or negative.
    /// </summary>
    public int Dias => (FechaFin.Date - FechaInicio.Date).Days + 1;
    public string Estado { get; set; } = string.Empty;
    public string Observacion { get; set; } = string.Empty;
}

public class RRHHVacacionControlItem
{
    public int VacacionId { get; set; }
    public int EmpleadoId { get; set; }
    public string Empleado { get; set; } = string.Empty;
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    /// <summary>
    /// Same inclusive count as RRHHLicenciaControlItem.Dias: a start on the 10th and an end on the
    /// 14th of the same month gives 5. It is unrelated to FechaRegistro.
    /// </summary>
    public int Dias => (FechaFin.Date - FechaInicio.Date).Days + 1;
    public string Estado { get; set; } = string.Empty;
    public DateTime FechaRegistro { get; set; }
    public string Observacion { get; set; } = string.Empty;
}

public class RRHHSancionControlItem
{
    public int SancionId { get; set; }
    public int EmpleadoId { get; set; }
    public string Empleado { get; set; } = string.Empty;
    public string TipoFalta { get; set; } = string.Empty;
    public string TipoSancion { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Estado { get; set; } = string.Empty;
    public string Observacion { get; set; } = string.Empty;
}

public class RRHHEvaluacionControlItem
{
    public int EvaluacionId { get; set; }
    public int EmpleadoId { get; set; }
    public string Empleado { get; set; } = string.Empty;
    public string Area { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    /// <summary>
    /// Whole-number score. Its range and how it maps to Resultado are not set here.
    /// </summary>
    public int Puntuacion { get; set; }
    public string Resultado { get; set; } = string.Empty;
    public string Observacion { get; set; } = string.Empty;
}
