/*
 * Validates and normalizes clinical nursing data. Attention records are checked for their date,
 * the length of their required text and a catalog state. Medication and inventory states are
 * worked out from quantities and expiry rather than taken as input. Catalog values go through one
 * shared helper that trims them, checks their length and maps them to their stored spelling, so
 * callers always receive canonical text.
 */
namespace PRIBEREN.Services;

public static class NursingIntegrityRules
{
    /// <summary>
    /// These sets ignore case, so lookups match in any casing and TryGetValue returns the spelling
    /// stored here.
    /// </summary>
    private static readonly HashSet<string> AttentionStates = new(StringComparer.OrdinalIgnoreCase)
    {
        "Normal", "Atención", "Emergencia"
    };
    private static readonly HashSet<string> AllergyLevels = new(StringComparer.OrdinalIgnoreCase)
    {
        "Leve", "Moderada", "Crítica"
    };
    private static readonly HashSet<string> EmergencyStates = new(StringComparer.OrdinalIgnoreCase)
    {
        "Activa", "Atendida"
    };

    public static void ValidateAttention(DateTime date, string motive, string diagnosis, string state)
    {
        // Compares calendar dates against the local today, so any time later today is still
        // accepted.
        if (date.Date > DateTime.Today)
        {
            throw new ArgumentOutOfRangeException(nameof(date), date, "La fecha de atención no puede estar en el futuro.");
        }

        RequireText(motive, nameof(motive), 500);
        RequireText(diagnosis, nameof(diagnosis), 1000);
        NormalizeAllowed(state, AttentionStates, nameof(state));
    }

    /// <summary>
    /// Calcula el estado operativo desde la existencia real y la caducidad. Un valor manual
    /// de estado, como "Baja", no puede convertir un lote vencido o sin stock en apto.
    /// </summary>
    public static string CalculateMedicationState(int quantity, int minimumStock, DateTime expirationDate, DateTime today)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(quantity);
        ArgumentOutOfRangeException.ThrowIfNegative(minimumStock);

        // Expiry is checked before stock and overrides it, and a lot that expires today is not yet
        // Vencido.
        if (expirationDate.Date < today.Date)
        {
            return "Vencido";
        }

        // A quantity equal to the minimum counts as low stock: with a minimum of 5, a quantity of
        // 5 gives Bajo Stock and 6 gives Disponible.
        return quantity > minimumStock ? "Disponible" : "Bajo Stock";
    }

    public static string CalculateInventoryState(int quantity, int minimumStock)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(quantity);
        ArgumentOutOfRangeException.ThrowIfNegative(minimumStock);

        return quantity > minimumStock ? "Disponible" : "Bajo Stock";
    }

    public static string NormalizeAllergyLevel(string value) => NormalizeAllowed(value, AllergyLevels, nameof(value));
    public static string NormalizeEmergencyState(string value) => NormalizeAllowed(value, EmergencyStates, nameof(value));

    public static string RequireText(string value, string parameterName, int maximumLength)
    {
        // Null is treated as empty, and the length limit applies to the trimmed text, so
        // surrounding spaces never count toward it.
        var text = (value ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            throw new ArgumentException("El texto es obligatorio.", parameterName);
        }

        if (text.Length > maximumLength)
        {
            throw new ArgumentException($"El texto no puede exceder {maximumLength} caracteres.", parameterName);
        }

        return text;
    }

    private static string NormalizeAllowed(string value, HashSet<string> allowedValues, string parameterName)
    {
        var normalized = RequireText(value, parameterName, 40);
        // For example, "emergencia" matches and returns "Emergencia".
        if (allowedValues.TryGetValue(normalized, out var canonicalValue))
        {
            return canonicalValue;
        }

        throw new ArgumentException($"El valor '{normalized}' no pertenece al catálogo permitido.", parameterName);
    }
}
