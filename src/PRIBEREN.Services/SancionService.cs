/*
 * Registers a sanction for an active employee by inserting one row into the sanctions control
 * table with parameterized raw SQL run on the EF Core context's own connection.
 * RegistrarSancionAsync validates the input and checks that the employee exists and is active,
 * then passes the SQL and its parameters to EjecutarAsync. It returns false on invalid input, on a
 * missing or inactive employee, or when no row is affected.
 */
using Microsoft.EntityFrameworkCore;
namespace PRIBEREN.Services
{
    public class SancionService
    {
        private readonly Data.Context.PriberenDbContext _context;
        private readonly Data.Access.WriteAccessGuard _writeGuard;

        public SancionService(
            Data.Context.PriberenDbContext context,
            Data.Access.WriteAccessGuard writeGuard)
        {
            _context = context;
            _writeGuard = writeGuard;
        }

        public async Task<bool> RegistrarSancionAsync(int empleadoId, string motivo, string gravedad)
        {
            // Nonpositive ids and blank reasons are rejected before any database query, but a
            // blank gravedad is allowed.
            if (empleadoId <= 0 || string.IsNullOrWhiteSpace(motivo))
            {
                return false;
            }

            var empleadoExiste = await _context.Empleados
                .AnyAsync(e => e.EmpleadoId == empleadoId && e.Activo);

            if (!empleadoExiste)
            {
                return false;
            }

            const string sql = """
                INSERT INTO dbo.RRHH_SancionesControl (EmpleadoId, TipoFalta, TipoSancion, Fecha, Estado, Observacion)
                VALUES (@EmpleadoId, @TipoFalta, @TipoSancion, @Fecha, 'Registrada', @Observacion);
                """;

            // A blank gravedad becomes "Observacion". The trimmed motivo fills both TipoFalta and
            // Observacion, and Fecha is today's local date at midnight.
            var registros = await EjecutarAsync(sql, new Dictionary<string, object?>
            {
                ["@EmpleadoId"] = empleadoId,
                ["@TipoFalta"] = motivo.Trim(),
                ["@TipoSancion"] = string.IsNullOrWhiteSpace(gravedad) ? "Observacion" : gravedad.Trim(),
                ["@Fecha"] = DateTime.Today,
                ["@Observacion"] = motivo.Trim()
            });

            return registros > 0;
        }

        private async Task<int> EjecutarAsync(string sql, Dictionary<string, object?> parametros)
        {
            // The write-access demand runs before any connection is opened or command is created.
            _writeGuard.DemandWriteAccess();

            var conexion = _context.Database.GetDbConnection();
            // Only a connection this method opened is closed in finally, so one that was already
            // open stays open.
            var abrir = conexion.State != System.Data.ConnectionState.Open;

            if (abrir)
            {
                await conexion.OpenAsync();
            }

            try
            {
                using var comando = conexion.CreateCommand();
                comando.CommandText = sql;

                foreach (var parametro in parametros)
                {
                    var sqlParameter = comando.CreateParameter();
                    sqlParameter.ParameterName = parametro.Key;
                    // Null values are sent as DBNull.Value, which ADO.NET uses for SQL NULL.
                    sqlParameter.Value = parametro.Value ?? DBNull.Value;
                    comando.Parameters.Add(sqlParameter);
                }

                return await comando.ExecuteNonQueryAsync();
            }
            finally
            {
                if (abrir)
                {
                    await conexion.CloseAsync();
                }
            }
        }
    }
}
