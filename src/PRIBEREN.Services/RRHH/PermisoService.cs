/*
 * Records personal leave requests for active employees. It writes directly to the permissions
 * table with a parameterized SQL insert, run on the connection of the shared EF context.
 * RegistrarPermisoAsync validates the input and the employee, then EjecutarAsync enforces write
 * access and executes the command.
 */
using System.Data;
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using Microsoft.EntityFrameworkCore;

namespace PRIBEREN.Services;

public class PermisoService
{
    private readonly PriberenDbContext _context;
    private readonly WriteAccessGuard _writeGuard;

    public PermisoService(PriberenDbContext context, WriteAccessGuard writeGuard)
    {
        _context = context;
        _writeGuard = writeGuard;
    }

    public async Task<bool> RegistrarPermisoAsync(int empleadoId, string motivo, DateTime fecha)
    {
        // Invalid input, or an employee who is inactive or unknown, returns false instead of
        // throwing.
        if (empleadoId <= 0 || string.IsNullOrWhiteSpace(motivo))
        {
            return false;
        }

        if (!await _context.Empleados.AnyAsync(e => e.EmpleadoId == empleadoId && e.Activo))
        {
            return false;
        }

        const string sql = """
INSERT INTO dbo.RRHH_PermisosControl (EmpleadoId, TipoPermiso, Fecha, Horas, Estado, Motivo)
VALUES (@EmpleadoId, 'Personal', @Fecha, 0, 'Solicitado', @Motivo);
""";
        // Only the date part is stored and the motive is trimmed. Success means at least one row
        // was inserted.
        return await EjecutarAsync(sql, new Dictionary<string, object?>
        {
            ["@EmpleadoId"] = empleadoId,
            ["@Fecha"] = fecha.Date,
            ["@Motivo"] = motivo.Trim()
        }) > 0;
    }

    private async Task<int> EjecutarAsync(string sql, Dictionary<string, object?> parametros)
    {
        // Write access is demanded before the connection is touched.
        _writeGuard.DemandWriteAccess();
        var connection = _context.Database.GetDbConnection();
        // The method closes only a connection it opened itself, so a connection the context
        // already had open stays open.
        var cerrar = connection.State != ConnectionState.Open;
        if (cerrar)
        {
            await connection.OpenAsync();
        }

        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var parametro in parametros)
            {
                var dbParameter = command.CreateParameter();
                dbParameter.ParameterName = parametro.Key;
                // Null values are sent as DBNull.
                dbParameter.Value = parametro.Value ?? DBNull.Value;
                command.Parameters.Add(dbParameter);
            }

            return await command.ExecuteNonQueryAsync();
        }
        finally
        {
            if (cerrar)
            {
                await connection.CloseAsync();
            }
        }
    }
}
