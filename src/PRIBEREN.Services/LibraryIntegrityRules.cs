/*
 * Validation and fee helpers for a library's stock, loans and returns. Each validator throws an
 * ArgumentException or a subclass at the first broken rule, and returns nothing when all rules
 * pass. Text is trimmed and length-checked by RequireText, which the fine-state normalizer reuses.
 * Date rules compare calendar days against the local current day. No state is shared, so calls can
 * come in any order.
 */
using System;

namespace PRIBEREN.Services;

/// <summary>
/// Reglas compartidas por el inventario, préstamos y devoluciones bibliotecarias.
/// </summary>
public static class LibraryIntegrityRules
{
    /// <summary>La tarifa para atrasos que se aplica por cada día de retraso.</summary>
    public const decimal DailyLateFee = 25m;

    public static string RequireText(string? value, string paramName, int maxLength)
    {
        // Trimming comes before both checks, so null or whitespace-only input counts as empty and
        // is rejected, and the length limit applies to the trimmed text.
        var normalized = value?.Trim() ?? string.Empty;
        if (normalized.Length == 0) throw new ArgumentException("El valor es obligatorio.", paramName);
        if (normalized.Length > maxLength) throw new ArgumentException($"El valor no puede superar {maxLength} caracteres.", paramName);
        return normalized;
    }

    public static void ValidateInventory(int total, int available, int activeLoans)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(total);
        ArgumentOutOfRangeException.ThrowIfNegative(available);
        ArgumentOutOfRangeException.ThrowIfNegative(activeLoans);
        if (available > total) throw new ArgumentException("La cantidad disponible no puede superar la cantidad total.", nameof(available));
        // Available copies cannot exceed copies not on loan: with total 5 and activeLoans 2,
        // available may be at most 3, so 4 throws here.
        if (available > total - activeLoans) throw new ArgumentException("La cantidad disponible no es compatible con los préstamos activos.", nameof(available));
    }

    public static void ValidateLoanDates(DateTime loanDate, DateTime dueDate)
    {
        // Using .Date drops the time of day, so a loan dated later today is still accepted.
        if (loanDate.Date > DateTime.Today) throw new ArgumentOutOfRangeException(nameof(loanDate), "La fecha del préstamo no puede ser futura.");
        if (dueDate.Date <= loanDate.Date) throw new ArgumentOutOfRangeException(nameof(dueDate), "El vencimiento debe ser posterior al préstamo.");
    }

    public static void ValidateReturnDate(DateTime loanDate, DateTime returnDate)
    {
        if (returnDate.Date < loanDate.Date) throw new ArgumentOutOfRangeException(nameof(returnDate), "La devolución no puede ser anterior al préstamo.");
        if (returnDate.Date > DateTime.Today) throw new ArgumentOutOfRangeException(nameof(returnDate), "La devolución no puede registrarse con fecha futura.");
    }

    public static decimal CalculateLateFee(DateTime? dueDate, DateTime returnDate)
    {
        // A missing due date, or a return on or before the due day, yields no fee.
        if (dueDate is null || returnDate.Date <= dueDate.Value.Date) return decimal.Zero;
        // Due on day 10 and returned on day 13 gives 3 days, times 25, for a fee of 75.
        var daysLate = (returnDate.Date - dueDate.Value.Date).Days;
        return daysLate * DailyLateFee;
    }

    public static string NormalizeFineState(string? value)
    {
        var normalized = RequireText(value, nameof(value), 30);
        // Matching ignores case and returns the canonical spelling, so "pagada" becomes "Pagada".
        if (string.Equals(normalized, "Pendiente", StringComparison.OrdinalIgnoreCase)) return "Pendiente";
        if (string.Equals(normalized, "Pagada", StringComparison.OrdinalIgnoreCase)) return "Pagada";
        throw new ArgumentException("El estado de la multa no es válido.", nameof(value));
    }
}
