/*
 * Computes an employee's vacation entitlement for the current year and checks a requested date
 * range against it. Validation runs the argument checks first, then the active-employee query,
 * then the day balance, and last a raw SQL overlap query on the context's own connection. It
 * returns false at the first failure instead of throwing.
 */
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Data.Common;

namespace PRIBEREN.Services;
public class VacacionService
{
    private readonly PriberenDbContext _context;
    public VacacionService(PriberenDbContext context) { _context = context; }
    public async Task<int> ObtenerDiasDisponiblesAsync(int empleadoId)
    {
        var empleado = await _context.Empleados.FirstOrDefaultAsync(e => e.EmpleadoId == empleadoId);
        if (empleado == null) return 0;
        // Seniority counts calendar years only, so someone who joined in December of last year
        // already counts 1 and gets 18 days; a missing FechaIngreso counts as 0 and gives 14.
        var antiguedadAños = DateTime.Now.Year - (empleado.FechaIngreso?.Year ?? DateTime.Now.Year);
        var diasAnuales = antiguedadAños <= 0 ? 14 : 18;
        // Days used this year are subtracted and the result never drops below zero; for example,
        // 18 minus 20 used gives 0.
        return Math.Max(0, diasAnuales - await ObtenerDiasUsadosAsync(empleadoId, DateTime.Now.Year));
    }
    public async Task<bool> ValidarSolicitudAsync(int empleadoId, DateTime fechaInicio, DateTime fechaFin)
    {
        if (empleadoId <= 0)
            return false;
        if (fechaFin < fechaInicio)
            return false;
        if (!await _context.Empleados.AnyAsync(e => e.EmpleadoId == empleadoId && e.Activo))
            return false;
        // Both ends are inclusive: a request from the 10th to the 14th counts 5 days.
        var diasSolicitados = (fechaFin.Date - fechaInicio.Date).Days + 1;
        if (diasSolicitados <= 0)
            return false;
        var diasDisponibles = await ObtenerDiasDisponiblesAsync(empleadoId);
        if (diasSolicitados > diasDisponibles)
            return false;
        return !await TieneVacacionSolapadaAsync(
            empleadoId,
            fechaInicio.Date,
            fechaFin.Date);
    }

    private async Task<int> ObtenerDiasUsadosAsync(int empleadoId, int anio)
    {
        var vacaciones = await _context.RRHHVacacionesControl.AsNoTracking()
            .Where(v => v.EmpleadoId == empleadoId
                        && (v.Estado == "Solicitado" || v.Estado == "Pendiente" || v.Estado == "Aprobado" || v.Estado == "Aprobada")
                        && v.FechaInicio.Year == anio)
            .Select(v => new { v.FechaInicio, v.FechaFin })
            .ToListAsync();
        // Each record counts in full, both ends inclusive, in the year it starts, even when it
        // runs into the next year.
        return vacaciones.Sum(v => (v.FechaFin.Date - v.FechaInicio.Date).Days + 1);
    }

    private async Task<bool> TieneVacacionSolapadaAsync(
        int empleadoId,
        DateTime fechaInicio,
        DateTime fechaFin)
    {
        var connection = _context.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open)
            await connection.OpenAsync();

        await using var command = connection.CreateCommand();
        // Two ranges overlap when each starts on or before the other's end, so an existing 10th to
        // 14th blocks a request from the 14th to the 16th.
        command.CommandText = """
            SELECT CAST(CASE WHEN EXISTS (
                SELECT 1
                FROM dbo.RRHH_VacacionesControl
                WHERE EmpleadoId = @EmpleadoId
                  AND Estado IN ('Solicitado', 'Pendiente', 'Aprobado', 'Aprobada')
                  AND @FechaInicio <= CAST(FechaFin AS date)
                  AND @FechaFin >= CAST(FechaInicio AS date)
            ) THEN 1 ELSE 0 END AS bit);
            """;
        AgregarParametro(command, "@EmpleadoId", empleadoId);
        AgregarParametro(command, "@FechaInicio", fechaInicio);
        AgregarParametro(command, "@FechaFin", fechaFin);

        // A null or non-bool result counts as no overlap.
        return await command.ExecuteScalarAsync() is bool exists && exists;
    }

    private static void AgregarParametro(
        DbCommand command,
        string nombre,
        object valor)
    {
        var parametro = command.CreateParameter();
        parametro.ParameterName = nombre;
        parametro.Value = valor;
        command.Parameters.Add(parametro);
    }
}
