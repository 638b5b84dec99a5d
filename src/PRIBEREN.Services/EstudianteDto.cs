/*
 * Student row for the student module, plus a lighter row that links a student to a tutor. Both are
 * plain property bags.
 */
namespace PRIBEREN.Services
{
    public class EstudianteDto
    {
        public int EstudianteId { get; set; }
        public string Codigo { get; set; } = string.Empty;
        public string Nombres { get; set; } = string.Empty;
        public string Apellidos { get; set; } = string.Empty;
        public string Sexo { get; set; } = string.Empty;
        public string Curso { get; set; } = string.Empty;
        public string Tutor { get; set; } = string.Empty;
        public string Telefono { get; set; } = string.Empty;
        public string Direccion { get; set; } = string.Empty;
        /// <summary>
        /// Unlike the other strings, Estado starts as "Activo", so a new student built without an
        /// explicit state carries that state.
        /// </summary>
        public string Estado { get; set; } = "Activo";
    }

    /// <summary>
    /// Tutor link keyed by the student's Codigo, with the names already flattened to text.
    /// </summary>
    public class TutorEstudianteDto
    {
        public string Codigo { get; set; } = string.Empty;
        public string Estudiante { get; set; } = string.Empty;
        public string Tutor { get; set; } = string.Empty;
        public string Telefono { get; set; } = string.Empty;
        public string Estado { get; set; } = string.Empty;
    }
}
