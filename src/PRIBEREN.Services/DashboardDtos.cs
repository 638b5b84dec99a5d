using System;
using System.Collections.Generic;

namespace PRIBEREN.Services;

/// <summary>
/// DTO operativo del dashboard para mostrar KPIs y actividad reciente
/// en la operación diaria del colegio sin resumir en texto plano.
/// </summary>
public sealed class DashboardResumenDto
{
    /// <summary>
    /// Cantidad de estudiantes activos para KPI de matrícula operativa.
    /// </summary>
    public int EstudiantesActivos { get; init; }

    /// <summary>
    /// Cantidad de docentes activos para lectura de capacidad académica.
    /// </summary>
    public int DocentesActivos { get; init; }

    /// <summary>
    /// Cantidad de empleados activos para seguimiento administrativo.
    /// </summary>
    public int EmpleadosActivos { get; init; }

    /// <summary>
    /// Ingresos acumulados del mes actual para lectura de DataGrid/cards.
    /// </summary>
    public decimal IngresosMes { get; init; }

    /// <summary>
    /// Total de inscripciones visibles en la operación actual.
    /// </summary>
    public int Inscripciones { get; init; }

    /// <summary>
    /// Asistencia promedio consolidada para la vista del dashboard.
    /// </summary>
    public decimal AsistenciaPromedio { get; init; }

    /// <summary>
    /// Último neto de nómina consolidado que ve el dashboard.
    /// </summary>
    public decimal UltimaNomina { get; init; }

    /// <summary>
    /// Cantidad de libros disponibles o registrados en biblioteca.
    /// </summary>
    public int Libros { get; init; }

    /// <summary>
    /// Cantidad de facturas pendientes para gestión administrativa.
    /// </summary>
    public int FacturasPendientes { get; init; }

    /// <summary>
    /// Cantidad de usuarios bloqueados para seguimiento de soporte y permisos.
    /// </summary>
    public int UsuariosBloqueados { get; init; }

    /// <summary>
    /// Cantidad de nóminas generadas registradas en el mes.
    /// </summary>
    public int NominasGeneradas { get; init; }

    /// <summary>
    /// Lista cronológica reciente de actividad operativa para la grilla.
    /// </summary>
    public IReadOnlyList<DashboardActividadDto> ActividadReciente { get; init; } =
        Array.Empty<DashboardActividadDto>();

    /// <summary>
    /// Alerta crítica derivada de indicadores operativos de usuarios y nómina.
    /// </summary>
    public string AlertaCritica { get; init; }

    /// <summary>
    /// Alerta informativa con instrucciones operativas para el equipo.
    /// </summary>
    public string AlertaInformativa { get; init; } = string.Empty;

    /// <summary>
    /// Alerta operativa para seguimiento administrativo y permisos.
    /// </summary>
    public string AlertaOperativa { get; init; } = string.Empty;

    /// <summary>
    /// Alerta positiva de cumplimiento cuando no hay atrasos.
    /// </summary>
    public string AlertaPositiva { get; init; } = string.Empty;
}

/// <summary>
/// Línea de actividad del dashboard para la cuadrícula de operación diaria.
/// </summary>
public sealed class DashboardActividadDto
{
    /// <summary>
    /// Hora visible de la actividad operativa para adherencia a DS_14.
    /// </summary>
    public string Hora { get; init; } = string.Empty;

    /// <summary>
    /// Módulo origen de la actividad (Matrículas, Nómina, Inventario).
    /// </summary>
    public string Modulo { get; init; } = string.Empty;

    /// <summary>
    /// Descripción humana de la operación para mostrar en la grilla.
    /// </summary>
    public string Descripcion { get; init; } = string.Empty;

    /// <summary>
    /// Estado operativo del registro para pill visual en XAML.
    /// </summary>
    public string Estado { get; init; } = string.Empty;
}
