/*
 * Groups the lists the nursing screen shows into one object: the names of active students, plus
 * attention records, medications, history, allergies, emergencies, inventory and reports. Each
 * list starts empty, so a section with no data is an empty list rather than null.
 */
namespace PRIBEREN.Services
{
    /// <summary>
    /// Datos de la pantalla de enfermería.
    /// </summary>
    public sealed class EnfermeriaModuloDto
    {
        public List<string> EstudiantesActivos { get; set; } = new();
        public List<EnfermeriaAtencionDto> Atenciones { get; set; } = new();
        public List<EnfermeriaMedicamentoDto> Medicamentos { get; set; } = new();
        public List<EnfermeriaExpedienteDto> Historial { get; set; } = new();
        public List<EnfermeriaAlergiaDto> Alergias { get; set; } = new();
        public List<EnfermeriaEmergenciaDto> Emergencias { get; set; } = new();
        public List<EnfermeriaInventarioDto> Inventario { get; set; } = new();
        public List<EnfermeriaReporteDto> Reportes { get; set; } = new();
    }
}
