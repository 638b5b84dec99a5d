/*
 * Data carriers for the infirmary area: consultations, medicines, student health records,
 * allergies, emergencies, supply inventory and reports. Most of them carry a numeric id next to a
 * textual Codigo, while the health-record and report rows carry only the code. Strings default to
 * empty, and no property validates its value.
 */
namespace PRIBEREN.Services
{
    public sealed class EnfermeriaAtencionDto
    {
        /// <summary>
        /// Numeric key of the consultation; it is 0 on an instance where it was never set.
        /// </summary>
        public int ConsultaMedicaId { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string Estudiante { get; set; } = string.Empty;
        public string Motivo { get; set; } = string.Empty;
        public string Diagnostico { get; set; } = string.Empty;
        public DateTime Fecha { get; set; }
        public string Estado { get; set; } = string.Empty;
    }

    public sealed class EnfermeriaMedicamentoDto
    {
        public int EnfermeriaMedicamentoId { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public int Cantidad { get; set; }
        /// <summary>
        /// Cantidad and StockMinimo are separate plain integers. Any comparison between them, such
        /// as flagging low stock, happens outside this type, and nothing here rejects negative
        /// values.
        /// </summary>
        public int StockMinimo { get; set; }
        public DateTime FechaVencimiento { get; set; }
        public string Estado { get; set; } = string.Empty;
    }

    /// <summary>
    /// Health-record row with no numeric id. Allergies, conditions and medications are single
    /// strings rather than lists, so several entries have to share one text.
    /// </summary>
    public sealed class EnfermeriaExpedienteDto
    {
        public string Codigo { get; set; } = string.Empty;
        public string Estudiante { get; set; } = string.Empty;
        public string TipoSangre { get; set; } = string.Empty;
        public string Alergias { get; set; } = string.Empty;
        public string CondicionMedica { get; set; } = string.Empty;
        public string Medicamentos { get; set; } = string.Empty;
        public string ContactoEmergencia { get; set; } = string.Empty;
        public string Estado { get; set; } = string.Empty;
    }

    public sealed class EnfermeriaAlergiaDto
    {
        public int EnfermeriaAlergiaId { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string Estudiante { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Nivel { get; set; } = string.Empty;
    }

    public sealed class EnfermeriaEmergenciaDto
    {
        public int EnfermeriaEmergenciaId { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string Estudiante { get; set; } = string.Empty;
        public string Motivo { get; set; } = string.Empty;
        public string Contacto { get; set; } = string.Empty;
        public string Estado { get; set; } = string.Empty;
        /// <summary>
        /// Date and time of the emergency are held in one DateTime, and its Kind is whatever the
        /// producer sets.
        /// </summary>
        public DateTime FechaHora { get; set; }
    }

    public sealed class EnfermeriaInventarioDto
    {
        public int EnfermeriaInventarioId { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string Articulo { get; set; } = string.Empty;
        public int Cantidad { get; set; }
        public int StockMinimo { get; set; }
        public string Estado { get; set; } = string.Empty;
    }

    public sealed class EnfermeriaReporteDto
    {
        public string Codigo { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Tipo { get; set; } = string.Empty;
        public DateTime Fecha { get; set; }
        public string Estado { get; set; } = string.Empty;
    }
}
