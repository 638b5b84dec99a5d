/*
 * Row classes for HR personnel lists: employees, departments, positions and job history moves.
 * Employees and positions keep a nullable department id (and the employee a nullable position id)
 * next to the name shown, so a link can be absent while the text stays empty. Estado starts as
 * "Activo" on the employee, department and position items, so a newly created instance reads as
 * active until it is set.
 */
namespace PRIBEREN.WPF.Views.RRHH;

public class EmpleadoRRHH
{
    public int EmpleadoId { get; set; }
    /// <summary>
    /// Nullable, so an employee with no department or position is null here instead of 0. The
    /// matching name properties stay empty in that case unless they are filled.
    /// </summary>
    public int? DepartamentoId { get; set; }
    public int? CargoId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Cedula { get; set; } = string.Empty;
    public string Departamento { get; set; } = string.Empty;
    public string Cargo { get; set; } = string.Empty;
    public string Telefono { get; set; } = string.Empty;
    public string Correo { get; set; } = string.Empty;
    /// <summary>
    /// Decimal so salary amounts keep exact decimal digits.
    /// </summary>
    public decimal SalarioBase { get; set; }
    public string Estado { get; set; } = "Activo";
}

public class RRHHDepartamentoItemPersonal
{
    public int DepartamentoId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public string Estado { get; set; } = "Activo";
    public DateTime FechaCreacion { get; set; }
}

public class RRHHCargoItemPersonal
{
    public int CargoId { get; set; }
    public int? DepartamentoId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Departamento { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public decimal SalarioBase { get; set; }
    public string Estado { get; set; } = "Activo";
}

public class RRHHHistorialLaboralItemPersonal
{
    public int HistorialId { get; set; }
    public string Empleado { get; set; } = string.Empty;
    public string TipoMovimiento { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    /// <summary>
    /// Origen and Destino are free text describing where the move came from and went to. No id link
    /// is kept.
    /// </summary>
    public string Origen { get; set; } = string.Empty;
    public string Destino { get; set; } = string.Empty;
    public string Observacion { get; set; } = string.Empty;
}
