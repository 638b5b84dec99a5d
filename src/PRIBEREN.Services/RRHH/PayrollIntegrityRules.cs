/*
 * Checks payroll periods and monetary adjustment amounts, throwing ArgumentException at the first
 * rule that fails. Money is rounded to cents, with midpoints rounded away from zero.
 */
namespace PRIBEREN.Services;

public static class PayrollIntegrityRules
{
    public static void ValidatePeriod(DateTime start, DateTime end)
    {
        if (start.Year < 2000 || end.Year < 2000)
        {
            throw new ArgumentException("El período de nómina no es válido.");
        }

        if (end.Date < start.Date)
        {
            throw new ArgumentException("La fecha final no puede ser menor que la fecha inicial.");
        }

        // Up to 366 days is allowed, so a span that covers a leap year passes. A span of 367 days
        // is rejected.
        if ((end.Date - start.Date).TotalDays > 366)
        {
            throw new ArgumentException("El período de nómina no puede superar un año.");
        }
    }

    public static void ValidateAdjustments(params decimal[] values)
    {
        if (values.Any(value => value < 0))
        {
            throw new ArgumentException("Los valores de nómina no pueden ser negativos.");
        }
        // A value with more than two decimals changes when rounded: 10.005 becomes 10.01 and is
        // rejected, while 10.50 stays equal and passes.
        if (values.Any(value => RoundMoney(value) != value))
        {
            throw new ArgumentException("Los valores monetarios admiten como máximo dos decimales.");
        }
    }

    public static decimal RoundMoney(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
