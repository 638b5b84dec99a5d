/*
 * Row types for the grading views: grades, evaluations, competencies, indicators, grading scales
 * and report cards. Each joins its visible fields with single spaces in ToString, so one string
 * per row holds every searchable value. Numeric or date fields appear in that string only where
 * the override formats them.
 */
using System;
using System.Globalization;

namespace PRIBEREN.WPF.Views.Calificaciones
{
	// ToString da el texto en que busca Filtrar.
	public class CalificacionEnterpriseItem
	{
		public int CalificacionId { get; set; }
		public string Codigo { get; set; } = string.Empty;
		public string Estudiante { get; set; } = string.Empty;
		public string Curso { get; set; } = string.Empty;
		public string Materia { get; set; } = string.Empty;
		public decimal Tareas { get; set; }
		public decimal Practicas { get; set; }
		public decimal Examen { get; set; }
		public decimal Promedio { get; set; }
		public string Estado { get; set; } = string.Empty;

		/// <summary>
		/// Tareas, Practicas and Examen are left out, so only the average can be matched. Under a
		/// culture that uses a dot for decimals and a comma for thousands, a Promedio of 1234.5
		/// joins as 1,234.50. Empty fields leave double spaces in the joined text.
		/// </summary>
		public override string ToString() => string.Join(" ", Codigo, Estudiante, Curso, Materia,
			Promedio.ToString("N2", CultureInfo.CurrentCulture), Estado);
	}

	public class EvaluacionCalificacionItem
	{
		public int EvaluacionId { get; set; }
		public string Codigo { get; set; } = string.Empty;
		public string Titulo { get; set; } = string.Empty;
		public string Materia { get; set; } = string.Empty;
		public decimal Valor { get; set; }
		public DateTime Fecha { get; set; }
		public string Estado { get; set; } = string.Empty;

		/// <summary>
		/// Valor is not part of the joined text. The date is zero-padded day/month/year with the
		/// culture's separator.
		/// </summary>
		public override string ToString() => string.Join(" ", Codigo, Titulo, Materia,
			Fecha.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture), Estado);
	}

	public class CompetenciaCalificacionItem
	{
		public int CompetenciaId { get; set; }
		public string Codigo { get; set; } = string.Empty;
		public string Nombre { get; set; } = string.Empty;
		public string Tipo { get; set; } = string.Empty;
		public string Area { get; set; } = string.Empty;
		public string Estado { get; set; } = string.Empty;

		public override string ToString() => string.Join(" ", Codigo, Nombre, Tipo, Area, Estado);
	}

	public class IndicadorCalificacionItem
	{
		public int IndicadorId { get; set; }
		public string Codigo { get; set; } = string.Empty;
		/// <summary>
		/// The numeric CompetenciaId links back to the parent competency. Only its code and name go
		/// into the joined text.
		/// </summary>
		public int CompetenciaId { get; set; }
		public string CompetenciaCodigo { get; set; } = string.Empty;
		public string Competencia { get; set; } = string.Empty;
		public string Descripcion { get; set; } = string.Empty;
		public string Nivel { get; set; } = string.Empty;

		public override string ToString() => string.Join(" ", Codigo, CompetenciaCodigo, Competencia, Descripcion, Nivel);
	}

	public class EscalaCalificacionEnterpriseItem
	{
		public int EscalaId { get; set; }
		public string Codigo { get; set; } = string.Empty;
		public string Literal { get; set; } = string.Empty;
		/// <summary>
		/// Desde and Hasta give the numeric range for a literal but are left out of ToString, so
		/// typing a score does not match a scale row.
		/// </summary>
		public decimal Desde { get; set; }
		public decimal Hasta { get; set; }
		public string Resultado { get; set; } = string.Empty;
		public string Estado { get; set; } = string.Empty;

		public override string ToString() => string.Join(" ", Codigo, Literal, Resultado, Estado);
	}

	public class BoletinCalificacionItem
	{
		public string Codigo { get; set; } = string.Empty;
		public string Estudiante { get; set; } = string.Empty;
		public string Curso { get; set; } = string.Empty;
		public string Periodo { get; set; } = string.Empty;
		public decimal Promedio { get; set; }
		public string Estado { get; set; } = string.Empty;

		/// <summary>
		/// Same layout as the grade row, but with Periodo instead of Materia, and the average
		/// formatted with N2 in the current culture.
		/// </summary>
		public override string ToString() => string.Join(" ", Codigo, Estudiante, Curso, Periodo,
			Promedio.ToString("N2", CultureInfo.CurrentCulture), Estado);
	}
}
