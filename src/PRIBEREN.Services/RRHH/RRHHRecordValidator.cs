namespace PRIBEREN.Services;

/// <summary>Valida criterios obligatorios del expediente de RRHH.</summary>
public static class RRHHRecordValidator
{
    /// <summary>Verifica que exista el identificador del empleado.</summary>
    public static void ValidateEmployee(int empleadoId)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(empleadoId);
    }

    /// <summary>Verifica que el valor requerido contenga información útil.</summary>
    public static void ValidateRequired(string? value, string parameterName, int maximumLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("El valor es obligatorio.", parameterName);
        }

        // Length counts after trimming, so "  abc  " passes with a maximum of 3.
        if (value.Trim().Length > maximumLength)
        {
            throw new ArgumentException($"El valor no puede exceder {maximumLength} caracteres.", parameterName);
        }
    }

    /// <summary>Verifica la longitud de un valor opcional.</summary>
    public static void ValidateOptional(string? value, string parameterName, int maximumLength)
    {
        // Null, empty and whitespace-only values are accepted.
        if (!string.IsNullOrEmpty(value) && value.Trim().Length > maximumLength)
        {
            throw new ArgumentException($"El valor no puede exceder {maximumLength} caracteres.", parameterName);
        }
    }

    /// <summary>Verifica que un período use un orden cronológico válido.</summary>
    public static void ValidateRange(DateTime start, DateTime end)
    {
        // Only the calendar dates are compared, so an end earlier in the same day still passes:
        // start 10:00 and end 08:00 on one date is accepted.
        if (end.Date < start.Date)
        {
            throw new ArgumentException("La fecha final no puede ser anterior a la fecha inicial.", nameof(end));
        }
    }

    /// <summary>Verifica que una puntuación pertenezca al rango institucional.</summary>
    public static void ValidateScore(int score)
    {
        // Both bounds are inclusive, so 0 and 100 are valid.
        if (score is < 0 or > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(score), "La puntuación debe estar entre 0 y 100.");
        }
    }
}
