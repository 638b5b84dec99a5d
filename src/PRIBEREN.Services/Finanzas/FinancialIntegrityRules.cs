/*
 * Checks monetary amounts, computes an invoice total and normalizes a cash movement type, throwing
 * ArgumentException-family errors on bad input. It also derives invoice and payable states from a
 * stored status, amounts and due date. CalculateInvoiceTotal reuses the two money validators
 * before its own checks. The state methods are pure: the caller supplies "today", so results do
 * not depend on the system clock.
 */
using System;

namespace PRIBEREN.Services.Finanzas;

/// <summary>
/// Carries one invoice's identifiers, student data, dates and amounts; Estado holds a state string.
/// </summary>
public sealed class FacturaFinanzaDto
{
    public int FacturaId { get; set; }
    public string NumeroFactura { get; set; } = string.Empty;
    public int EstudianteId { get; set; }
    public string CodigoEstudiante { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string Concepto { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public DateTime FechaVencimiento { get; set; }
    public decimal Subtotal { get; set; }
    public decimal Descuento { get; set; }
    public decimal Mora { get; set; }
    public decimal Total { get; set; }
    public decimal Pagado { get; set; }
    public string Estado { get; set; } = string.Empty;
}
public static class FinancialIntegrityRules
{
    public static void ValidateMoney(decimal value, string paramName, string message)
    {
        // Zero is rejected as well as negatives.
        if (value <= 0)
            throw new ArgumentOutOfRangeException(paramName, message);

        // Rejects more than two decimals: 10.005 rounds to 10.01 and fails, while 10.50 passes.
        if (decimal.Round(value, 2, MidpointRounding.AwayFromZero) != value)
            throw new ArgumentException("Los importes monetarios admiten como máximo dos decimales.", paramName);
    }

    public static void ValidateNonNegativeMoney(decimal value, string paramName, string message)
    {
        if (value < 0)
            throw new ArgumentOutOfRangeException(paramName, message);

        if (decimal.Round(value, 2, MidpointRounding.AwayFromZero) != value)
            throw new ArgumentException("Los importes monetarios admiten como máximo dos decimales.", paramName);
    }

    public static decimal CalculateInvoiceTotal(decimal subtotal, decimal discount, decimal lateFee)
    {
        ValidateMoney(subtotal, nameof(subtotal), "El subtotal debe ser mayor que cero.");
        ValidateNonNegativeMoney(discount, nameof(discount), "El descuento no puede ser negativo.");
        ValidateNonNegativeMoney(lateFee, nameof(lateFee), "La mora no puede ser negativa.");

        // Because the discount is capped at the subtotal, the total below can only reach zero when
        // discount equals subtotal and the late fee is zero, for example 50 - 50 + 0.
        if (discount > subtotal)
            throw new ArgumentOutOfRangeException(nameof(discount), "El descuento no puede superar el subtotal.");

        // Example: subtotal 100, discount 20 and late fee 5 give 85.
        var total = subtotal - discount + lateFee;
        if (total <= 0)
            throw new ArgumentOutOfRangeException(nameof(subtotal), "El total de la factura debe ser mayor que cero.");

        return total;
    }

    public static string NormalizeCashType(string? value)
    {
        // Null becomes empty after trimming and then falls through to the exception.
        var normalized = (value ?? string.Empty).Trim();
        // Matching ignores case and surrounding spaces, and the canonical spelling is returned, so
        // " egreso " yields "Egreso".
        if (normalized.Equals("Ingreso", StringComparison.OrdinalIgnoreCase))
            return "Ingreso";
        if (normalized.Equals("Egreso", StringComparison.OrdinalIgnoreCase))
            return "Egreso";

        throw new ArgumentException("El tipo de caja debe ser Ingreso o Egreso.", nameof(value));
    }

    public static string CalculateInvoiceStatus(
        string? persistedStatus,
        decimal total,
        decimal paid,
        DateTime dueDate,
        DateTime today)
    {
        // An annulled status wins over any amounts or dates.
        if (string.Equals(persistedStatus, "Anulada", StringComparison.OrdinalIgnoreCase))
            return "Anulada";

        // Overpayment also counts as paid.
        if (paid >= total)
            return "Pagada";

        // Only calendar dates are compared, so a due date equal to today is still Pendiente.
        return dueDate.Date >= today.Date ? "Pendiente" : "Vencida";
    }

    public static string CalculatePayableStatus(
        string? persistedStatus,
        decimal total,
        decimal paid,
        DateTime dueDate,
        DateTime today)
    {
        if (string.Equals(persistedStatus, "Anulada", StringComparison.OrdinalIgnoreCase))
            return "Anulada";

        // Unlike invoices, a stored "Pagada" stays paid even when paid is below total.
        if (paid >= total || string.Equals(persistedStatus, "Pagada", StringComparison.OrdinalIgnoreCase))
            return "Pagada";

        return dueDate.Date >= today.Date ? "Pendiente" : "Vencida";
    }
}
