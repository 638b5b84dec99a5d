/*
 * Defines the transport module's data carriers and a set of static rules that check transport
 * input and give it canonical spellings. The module DTO bundles the lists a transport view works
 * with, and each route row flattens driver, vehicle and schedule into display strings. The rules
 * trim and bound text through RequireText, which the time and state normalizers build on. Each
 * state normalizer maps case-insensitive input to one fixed spelling or throws ArgumentException.
 */
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using Microsoft.EntityFrameworkCore;
using System.Globalization;

namespace PRIBEREN.Services;

public sealed class TransporteModuloDto
{
    public List<string> EstudiantesActivos { get; set; } = new();
    public List<TransporteRutaDto> Rutas { get; set; } = new();
    public List<TransporteVehiculoDto> Vehiculos { get; set; } = new();
    public List<TransporteConductorDto> Conductores { get; set; } = new();
    public List<TransporteAsignacionDto> Asignaciones { get; set; } = new();
    public List<TransporteMantenimientoDto> Mantenimientos { get; set; } = new();
    public List<TransporteIncidenciaDto> Incidencias { get; set; } = new();
}

public sealed class TransporteRutaDto
{
    public int RutaId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string NombreRuta { get; set; } = string.Empty;
    public string Chofer { get; set; } = string.Empty;
    public string Vehiculo { get; set; } = string.Empty;
    public string Placa { get; set; } = string.Empty;
    public string HoraSalida { get; set; } = string.Empty;
    public string HoraRegreso { get; set; } = string.Empty;
    public int EstudiantesAsignados { get; set; }
    public string Estado { get; set; } = string.Empty;
}

public static class TransportIntegrityRules
{
    public static string RequireText(string? value, string paramName, int maxLength)
    {
        // Null and whitespace both end up empty and fail the required check; the messages are
        // generic, so the field is identified only through paramName.
        var normalized = value?.Trim() ?? string.Empty;
        if (normalized.Length == 0)
            throw new ArgumentException("El valor es obligatorio.", paramName);
        if (normalized.Length > maxLength)
            throw new ArgumentException($"El valor no puede superar {maxLength} caracteres.", paramName);
        return normalized;
    }

    public static TimeSpan ParseTime(string? value, string paramName)
    {
        var normalized = RequireText(value, paramName, 20);
        // Both patterns accept "07:30" and "7:30", and each gives 7 hours 30 minutes; seconds or
        // other separators fail.
        if (!TimeSpan.TryParseExact(normalized, ["hh\\:mm", "h\\:mm"], CultureInfo.InvariantCulture, out var parsed))
            throw new ArgumentException("La hora debe utilizar el formato HH:mm.", paramName);
        return parsed;
    }

    /// <summary>
    /// Capacity must be at least one and the assigned count must not be negative; for example,
    /// capacity 25 with 30 assigned throws InvalidOperationException, while 25 with 25 passes.
    /// </summary>
    public static void ValidateCapacity(int capacity, int assigned)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        ArgumentOutOfRangeException.ThrowIfNegative(assigned);
        if (assigned > capacity)
            throw new InvalidOperationException("La capacidad del vehículo es menor que la cantidad de estudiantes asignados.");
    }

    public static string NormalizeVehicleState(string? value)
    {
        var normalized = RequireText(value, nameof(value), 30);
        string[] allowed = ["Disponible", "En Ruta", "Mantenimiento", "Inactivo"];
        // The matched list entry is returned, so "en ruta" becomes "En Ruta"; the paramName
        // reported is "value" for both the length failure and the list failure.
        var match = allowed.FirstOrDefault(item => string.Equals(normalized, item, StringComparison.OrdinalIgnoreCase));
        return match ?? throw new ArgumentException("El estado del vehículo no es válido.", nameof(value));
    }

    public static string NormalizeMaintenanceState(string? value)
    {
        var normalized = RequireText(value, nameof(value), 30);
        string[] allowed = ["Programado", "Realizado", "Pendiente"];
        var match = allowed.FirstOrDefault(item => string.Equals(normalized, item, StringComparison.OrdinalIgnoreCase));
        return match ?? throw new ArgumentException("El estado del mantenimiento no es válido.", nameof(value));
    }

    public static string NormalizeIncidentState(string? value)
    {
        // Follows the same canonicalizing pattern as the other state rules, written as two
        // explicit comparisons for the two allowed incident states.
        var normalized = RequireText(value, nameof(value), 30);
        if (string.Equals(normalized, "Abierta", StringComparison.OrdinalIgnoreCase))
            return "Abierta";
        if (string.Equals(normalized, "Resuelta", StringComparison.OrdinalIgnoreCase))
            return "Resuelta";
        throw new ArgumentException("El estado de la incidencia no es válido.", nameof(value));
    }
}
