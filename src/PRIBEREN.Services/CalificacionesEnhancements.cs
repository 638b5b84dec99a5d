/*
 * Static guard checks for grading catalog DTOs and score values, each throwing an argument
 * exception on the first rule broken. Catalog fields are trimmed and matched case-insensitively
 * against fixed sets. Required text fields are trimmed and length-checked. Numeric fields must lie
 * in a 0–100 range. Nothing is returned or normalized, so callers keep their untrimmed input.
 */
namespace PRIBEREN.Services;

public static class CalificacionesCatalogValidator
{
    /// <summary>
    /// The OrdinalIgnoreCase comparer makes "fundamental" and "FUNDAMENTAL" both valid for a
    /// competency type.
    /// </summary>
    private static readonly HashSet<string> TiposCompetencia = new(StringComparer.OrdinalIgnoreCase)
    {
        "Fundamental",
        "Específica",
    };

    private static readonly HashSet<string> EstadosCompetencia = new(StringComparer.OrdinalIgnoreCase)
    {
        "Activa",
        "Inactiva",
    };

    private static readonly HashSet<string> NivelesIndicador = new(StringComparer.OrdinalIgnoreCase)
    {
        "Inicial",
        "En Proceso",
        "Logrado",
    };

    private static readonly HashSet<string> ResultadosEscala = new(StringComparer.OrdinalIgnoreCase)
    {
        "Aprobado",
        "Reprobado",
    };

    public static void ValidateCompetencia(CalificacionCompetenciaDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        ValidateRequired(dto.Nombre, nameof(dto.Nombre), 180);
        ValidateRequired(dto.Area, nameof(dto.Area), 120);
        ValidateCatalogValue(dto.Tipo, nameof(dto.Tipo), TiposCompetencia);
        ValidateCatalogValue(dto.Estado, nameof(dto.Estado), EstadosCompetencia);
    }

    public static void ValidateIndicador(CalificacionIndicadorDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        // Zero and negative ids are rejected here, but whether the id exists is not checked.
        if (dto.CompetenciaId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(dto), dto.CompetenciaId, "La propiedad CompetenciaId debe identificar una competencia registrada.");
        }

        ValidateRequired(dto.Descripcion, nameof(dto.Descripcion), 500);
        ValidateCatalogValue(dto.Nivel, nameof(dto.Nivel), NivelesIndicador);
    }

    public static void ValidateEscala(CalificacionEscalaDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        ValidateRequired(dto.Literal, nameof(dto.Literal), 30);
        ValidateCatalogValue(dto.Resultado, nameof(dto.Resultado), ResultadosEscala);
        // Scale entries share the competency Activa/Inactiva states rather than a set of their
        // own.
        ValidateCatalogValue(dto.Estado, nameof(dto.Estado), EstadosCompetencia);
        if (dto.Desde < 0m || dto.Desde > 100m)
        {
            throw new ArgumentOutOfRangeException(nameof(dto), dto.Desde, "La propiedad Desde debe estar entre 0 y 100.");
        }

        if (dto.Hasta < 0m || dto.Hasta > 100m)
        {
            throw new ArgumentOutOfRangeException(nameof(dto), dto.Hasta, "La propiedad Hasta debe estar entre 0 y 100.");
        }

        // Equal bounds pass, so a single-point band such as 70 to 70 is accepted.
        if (dto.Hasta < dto.Desde)
        {
            throw new ArgumentException("La propiedad Hasta no puede ser menor que Desde.", nameof(dto));
        }
    }

    /// <summary>
    /// Zero is a valid score, unlike ValidateEvaluationValue, which rejects 0 because an evaluation
    /// must carry some weight.
    /// </summary>
    public static void ValidateScore(decimal score, string parameterName)
    {
        if (score < 0m || score > 100m)
        {
            throw new ArgumentOutOfRangeException(parameterName, "La calificación debe estar entre 0 y 100.");
        }
    }

    public static void ValidateEvaluationValue(decimal value)
    {
        if (value <= 0m || value > 100m)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "El valor de la evaluación debe ser mayor que 0 y no exceder 100.");
        }
    }

    public static void ValidateRequired(string? value, string parameterName, int maxLength)
    {
        // Trimming first means a whitespace-only value counts as empty, and "  abc  " is measured
        // as length 3 against maxLength.
        var normalized = value?.Trim() ?? string.Empty;
        if (normalized.Length == 0)
        {
            throw new ArgumentException("El campo es obligatorio.", parameterName);
        }

        if (normalized.Length > maxLength)
        {
            throw new ArgumentException($"El campo no puede exceder {maxLength} caracteres.", parameterName);
        }
    }

    private static void ValidateCatalogValue(string? value, string parameterName, HashSet<string> allowedValues)
    {
        // A null value becomes the empty string, which is in no set, so null fails with the same
        // listing message.
        var normalized = value?.Trim() ?? string.Empty;
        if (!allowedValues.Contains(normalized))
        {
            // The message lists every allowed value so the caller can see the valid choices, e.g.
            // "Aprobado, Reprobado".
            throw new ArgumentException("Valor no permitido. Valores válidos: " + string.Join(", ", allowedValues) + ".", parameterName);
        }
    }
}
