/*
 * Bundles attendance data into one object: names of active students and courses, plus lists of
 * daily records, courses, late arrivals, absences, justifications and reports.
 */
using System.Collections.Generic;

namespace PRIBEREN.Services;

public class AsistenciaModuloDto
{
    /// <summary>
    /// Each list starts empty rather than null, so callers can add or iterate without null checks.
    /// </summary>
    public List<string> EstudiantesActivos { get; set; } = new();
    public List<string> CursosActivos { get; set; } = new();
    public List<AsistenciaRegistroDto> RegistroDiario { get; set; } = new();
    public List<AsistenciaCursoDto> Cursos { get; set; } = new();
    public List<AsistenciaTardanzaDto> Tardanzas { get; set; } = new();
    public List<AsistenciaAusenciaDto> Ausencias { get; set; } = new();
    public List<AsistenciaJustificacionDto> Justificaciones { get; set; } = new();
    public List<AsistenciaReporteDto> Reportes { get; set; } = new();
}
