/*
 * Runs a fixed sequence of startup checks against the application's database and returns them as a
 * report. ValidateAsync resolves the server and database names, checks the provider and tests
 * connectivity under a 20-second limit. It then opens the DbContext's connection if needed and
 * runs the schema, notification, security and installation validators in that order on that one
 * connection. Each validator adds StartupCheckResult entries to a shared list through AddCheck
 * instead of throwing, so one run collects many failures; only an exception ends the sequence
 * early, and it adds a single failure entry. Every path ends in CompleteAsync, which stamps the
 * finish time and tries to save the report as JSON under local application data.
 */
using PRIBEREN.Data.Context;
using PRIBEREN.Security;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Data.Common;
using System.Text.Json;

namespace PRIBEREN.Services
{
    /// <summary>
    /// Verifies that the local SQL Server connection, the production schema and
    /// the operational data required at startup are actually ready for PRIBEREN.
    /// </summary>
    public sealed class StartupReadinessService
    {
        /// <summary>
        /// One cached options instance is reused for every diagnostic serialization; the
        /// indentation keeps the saved JSON readable by hand.
        /// </summary>
        private static readonly JsonSerializerOptions DiagnosticJsonOptions = new()
        {
            WriteIndented = true
        };

        /// <summary>
        /// Tables checked by ValidateSchemaAsync, each looked up as dbo.&lt;name&gt; with OBJECT_ID
        /// type U. A missing entry yields a Critical failure, and each name here adds one check
        /// code table-&lt;name&gt; to every report.
        /// </summary>
        private static readonly string[] RequiredTables =
        {
            "Usuarios",
            "Roles",
            "Permisos",
            "UsuarioRoles",
            "RolPermisos",
            "AuditoriaSistema",
            "Notificaciones",
            "Facturas",
            "Pagos",
            "Ingresos",
            "Egresos",
            "CuentasPorPagar",
            "CajaMovimientos",
            "Nominas",
            "NominaDetalles",
            "EnfermeriaMedicamentos",
            "EnfermeriaInventario",
            "EnfermeriaAlergias",
            "EnfermeriaEmergencias",
            "ReportesGenerados",
            "Instituciones",
            "InstalacionesSistema",
            "EsquemaVersiones"
        };

        /// <summary>
        /// Table and column pairs checked with COL_LENGTH on dbo.&lt;table&gt;. A pair also fails
        /// when its table does not exist, since COL_LENGTH returns NULL for a missing table.
        /// ConsultasMedicas is covered only this way, because it is not listed in RequiredTables.
        /// </summary>
        private static readonly (string Table, string Column)[] RequiredColumns =
        {
            ("Usuarios", "PasswordHash"),
            ("Usuarios", "EsCuentaMaestra"),
            ("Usuarios", "IntentosFallidos"),
            ("Usuarios", "BloqueadoHasta"),
            ("InstalacionesSistema", "ConfiguracionCompletada"),
            ("InstalacionesSistema", "TrialInicioUtc"),
            ("InstalacionesSistema", "TrialFinUtc"),
            ("InstalacionesSistema", "RecoveryCodeHash"),
            ("InstalacionesSistema", "RecoveryIntentosFallidos"),
            ("InstalacionesSistema", "RecoveryBloqueadoHastaUtc"),
            ("InstalacionesSistema", "RecoveryUltimoIntentoUtc"),
            ("Notificaciones", "Modulo"),
            ("Notificaciones", "ClaveDedupe"),
            ("Notificaciones", "Archivada"),
            ("Notificaciones", "FechaLecturaUtc"),
            ("Notificaciones", "FechaArchivadaUtc"),
            ("Notificaciones", "FechaExpiracionUtc"),
            ("Facturas", "FechaVencimiento"),
            ("Pagos", "ReciboNumero"),
            ("Pagos", "Estado"),
            ("Pagos", "FechaAnulacionUtc"),
            ("Egresos", "FechaAnulacionUtc"),
            ("Ingresos", "CodigoIngreso"),
            ("Ingresos", "Estado"),
            ("Ingresos", "FechaAnulacionUtc"),
            ("CuentasPorPagar", "MontoPagado"),
            ("CuentasPorPagar", "Estado"),
            ("CuentasPorPagar", "FechaAnulacionUtc"),
            ("CajaMovimientos", "OrigenTipo"),
            ("CajaMovimientos", "OrigenId"),
            ("CajaMovimientos", "Estado"),
            ("CajaMovimientos", "FechaAnulacionUtc"),
            ("Nominas", "UsuarioGeneracionId"),
            ("Nominas", "UsuarioProcesoId"),
            ("Nominas", "FechaProcesamientoUtc"),
            ("Nominas", "RowVersion"),
            ("ConsultasMedicas", "Estado"),
            ("ConsultasMedicas", "EsEmergencia"),
            ("ConsultasMedicas", "Anulada"),
            ("ConsultasMedicas", "FechaRegistroUtc"),
            ("EnfermeriaMedicamentos", "Codigo"),
            ("EnfermeriaMedicamentos", "RowVersion"),
            ("EnfermeriaInventario", "Codigo"),
            ("EnfermeriaInventario", "RowVersion"),
            ("EnfermeriaAlergias", "Nivel"),
            ("EnfermeriaEmergencias", "Estado"),
            ("ReportesGenerados", "UsuarioId"),
            ("ReportesGenerados", "CodigoReporte"),
            ("ReportesGenerados", "NombreReporte"),
            ("ReportesGenerados", "TipoReporte"),
            ("ReportesGenerados", "RutaArchivo"),
            ("ReportesGenerados", "CantidadRegistros"),
            ("ReportesGenerados", "FiltroResumen"),
            ("ReportesGenerados", "Sha256"),
            ("ReportesGenerados", "FechaGeneracion"),
            ("EsquemaVersiones", "Version"),
            ("EsquemaVersiones", "FechaAplicacionUtc"),
            ("EsquemaVersiones", "Huella")
        };

        /// <summary>
        /// Index names are searched in sys.indexes across the whole database, not per table. A
        /// missing one is recorded only as a Warning.
        /// </summary>
        private static readonly string[] PerformanceIndexes =
        {
            "IX_Estudiantes_Fecha_Nombre",
            "IX_Docentes_Fecha_Nombre",
            "IX_Empleados_Fecha_Activo_Nombre",
            "IX_Calificaciones_Fecha_Estudiante",
            "IX_AsistenciaEstudiantes_Fecha_Estudiante",
            "IX_Facturas_Fecha_Estado",
            "IX_CajaMovimientos_Fecha_Estado",
            "IX_Nominas_Fecha_Estado",
            "IX_PrestamosLibros_Fecha_Estado",
            "IX_ConsultasMedicas_Fecha_Estudiante",
            "IX_AuditoriaSistema_Fecha_Usuario"
        };

        /// <summary>
        /// Only its Database facade is used: to read the provider name, to test connectivity and to
        /// get the underlying DbConnection. This class opens and closes that connection only when
        /// it found it closed.
        /// </summary>
        private readonly PriberenDbContext _context;

        public StartupReadinessService(PriberenDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Database problems do not escape as exceptions here: errors become Critical checks and
        /// the report is still built. The caller's token is linked to a 20-second timer, so either
        /// one can cancel the database calls.
        /// </summary>
        public async Task<StartupReadinessReport> ValidateAsync(CancellationToken cancellationToken = default)
        {
            var startedAtUtc = DateTime.UtcNow;
            var checks = new List<StartupCheckResult>();
            // A null provider name becomes "Desconocido", which then fails the provider check
            // below.
            var provider = _context.Database.ProviderName ?? "Desconocido";
            // These placeholders stay in the report and in the messages if name resolution below
            // throws.
            var server = "No disponible";
            var database = "No disponible";
            DateTime? databaseUtc = null;

            var connection = _context.Database.GetDbConnection();
            // Captured before any work, so that the finally block closes only a connection this
            // method opened. A connection already open on entry is left open for its owner.
            var closeConnection = connection.State != ConnectionState.Open;

            try
            {
                // For SQL Server the names come from the connection string itself, so they are
                // known even when the server cannot be reached. Blank values get readable
                // placeholders.
                if (connection is SqlConnection sqlConnection)
                {
                    var builder = new SqlConnectionStringBuilder(sqlConnection.ConnectionString);
                    server = string.IsNullOrWhiteSpace(builder.DataSource) ? "No configurado" : builder.DataSource;
                    database = string.IsNullOrWhiteSpace(builder.InitialCatalog) ? "No configurada" : builder.InitialCatalog;
                }
                else
                {
                    // Other providers supply the names through the DbConnection properties.
                    server = connection.DataSource;
                    database = connection.Database;
                }

                // A provider other than SQL Server is recorded as a Critical failure but does not
                // stop the run; the connectivity and query steps still follow.
                AddCheck(checks,
                    "provider",
                    "Proveedor de datos",
                    provider.Contains("SqlServer", StringComparison.OrdinalIgnoreCase),
                    StartupCheckSeverity.Critical,
                    $"Proveedor detectado: {provider}.");

                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The 20 seconds cover all remaining steps together, not each query. The
                // "startup-timeout" message below states the same figure, so both must change
                // together.
                timeout.CancelAfter(TimeSpan.FromSeconds(20));

                var canConnect = await _context.Database.CanConnectAsync(timeout.Token);
                AddCheck(checks,
                    "database-connectivity",
                    "Conexión con SQL Server",
                    canConnect,
                    StartupCheckSeverity.Critical,
                    canConnect
                        ? $"Conexión confirmada con {server}/{database}."
                        : $"No fue posible conectar con {server}/{database}. Verifique SQL Server LocalDB y la cadena de conexión.");

                // When the database is unreachable, the report holds only the provider and
                // connectivity checks, and databaseUtc stays null.
                if (!canConnect)
                {
                    return await CompleteAsync(startedAtUtc, server, database, provider, databaseUtc, checks);
                }

                // The validators below issue raw commands on this connection, so it must be open.
                // They all share it and run one command at a time.
                if (closeConnection)
                {
                    await connection.OpenAsync(timeout.Token);
                }

                // A null result fails this check, but the validators still run afterwards.
                databaseUtc = await ReadServerUtcAsync(connection, timeout.Token);
                AddCheck(checks,
                    "database-clock",
                    "Reloj UTC de SQL Server",
                    databaseUtc.HasValue,
                    StartupCheckSeverity.Critical,
                    databaseUtc.HasValue
                        ? $"SQL Server respondió {databaseUtc.Value:O}."
                        : "SQL Server no devolvió una fecha UTC válida.");

                // The schema checks record missing tables without throwing. The later validators,
                // however, query those tables directly, so one missing table raises a SqlException
                // there; that ends the sequence and adds a single "sql-error" entry after the
                // failures already collected.
                await ValidateSchemaAsync(connection, checks, timeout.Token);
                await ValidateNotificationsAsync(connection, checks, timeout.Token);
                await ValidateSecurityAsync(connection, checks, timeout.Token);
                await ValidateInstallationAsync(connection, checks, timeout.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Reached when the 20-second timer fires. A cancellation from the caller's own
                // token fails this filter and falls through to the general catch below, where it
                // is recorded as "startup-unexpected".
                AddCheck(checks,
                    "startup-timeout",
                    "Tiempo de espera del arranque",
                    false,
                    StartupCheckSeverity.Critical,
                    "SQL Server no respondió dentro de 20 segundos. Confirme que MSSQLLocalDB esté instalado e iniciado.");
            }
            catch (SqlException exception)
            {
                // BuildSqlUserMessage turns the SQL error number into a message for the user.
                AddCheck(checks,
                    "sql-error",
                    "Acceso a SQL Server",
                    false,
                    StartupCheckSeverity.Critical,
                    BuildSqlUserMessage(exception));
            }
            catch (Exception exception)
            {
                // Any other failure keeps only the exception message. The check code shows that it
                // came from outside the SQL-specific paths.
                AddCheck(checks,
                    "startup-unexpected",
                    "Validación técnica de arranque",
                    false,
                    StartupCheckSeverity.Critical,
                    $"La validación no pudo completarse: {exception.Message}");
            }
            finally
            {
                // On the early return above, the report has already been built and written before
                // this block runs. CloseAsync is skipped when this method opened nothing or the
                // connection is already closed.
                if (closeConnection && connection.State != ConnectionState.Closed)
                {
                    await connection.CloseAsync();
                }
            }

            // Reached after the try completes or after a catch records its failure, so each path
            // that did not return early produces exactly one report.
            return await CompleteAsync(startedAtUtc, server, database, provider, databaseUtc, checks);
        }

        /// <summary>
        /// Adds one check per table, per column and per index, plus one for the schema version, and
        /// does not stop at a failure. Missing tables and columns are Critical; missing indexes are
        /// only a Warning. The version query reads dbo.EsquemaVersiones directly, so if that table
        /// is missing it throws and the index checks are never reached.
        /// </summary>
        private static async Task ValidateSchemaAsync(
            DbConnection connection,
            ICollection<StartupCheckResult> checks,
            CancellationToken cancellationToken)
        {
            foreach (var table in RequiredTables)
            {
                var exists = await ObjectExistsAsync(connection, table, "U", cancellationToken);
                AddCheck(checks,
                    $"table-{table}",
                    $"Tabla {table}",
                    exists,
                    StartupCheckSeverity.Critical,
                    exists
                        ? "Tabla disponible."
                        : $"Falta dbo.{table}. La inicialización o actualización de PRIBEREN_DB quedó incompleta.");
            }

            foreach (var (table, column) in RequiredColumns)
            {
                var exists = await ColumnExistsAsync(connection, table, column, cancellationToken);
                AddCheck(checks,
                    $"column-{table}-{column}",
                    $"Columna {table}.{column}",
                    exists,
                    StartupCheckSeverity.Critical,
                    exists
                        ? "Columna disponible."
                        : $"Falta dbo.{table}.{column}. No se abrirá el login con un esquema incompatible.");
            }

            var schemaVersionCount = await ExecuteCountAsync(
                connection,
                "SELECT COUNT_BIG(1) FROM dbo.EsquemaVersiones WHERE Version = N'1.19.0';",
                cancellationToken);

            // Exactly one row with Version 1.19.0 passes. Zero rows, or a duplicate registration
            // giving a count of 2, both fail, and the count appears in the message.
            AddCheck(checks,
                "schema-version-1.19.0",
                "Versión de esquema 1.19.0",
                schemaVersionCount == 1,
                StartupCheckSeverity.Critical,
                schemaVersionCount == 1
                    ? "La migración productiva 1.19.0 está registrada una sola vez."
                    : $"Se esperó un registro de esquema 1.19.0 y se encontraron {schemaVersionCount}.");

            foreach (var indexName in PerformanceIndexes)
            {
                var exists = await IndexExistsAsync(connection, indexName, cancellationToken);
                AddCheck(checks,
                    $"performance-index-{indexName}",
                    $"Índice operativo {indexName}",
                    exists,
                    StartupCheckSeverity.Warning,
                    exists
                        ? "Índice disponible."
                        : "El sistema puede iniciar, pero el rendimiento de búsquedas y reportes puede degradarse.");
            }
        }

        /// <summary>
        /// Runs two counting queries whose result must be zero. Any positive count becomes a
        /// Critical failure that carries that count.
        /// </summary>
        private static async Task ValidateNotificationsAsync(
            DbConnection connection,
            ICollection<StartupCheckResult> checks,
            CancellationToken cancellationToken)
        {
            // The LEFT JOIN keeps every notification and leaves u.UsuarioId NULL when no user
            // matches, so the count equals the number of notifications that point at a missing
            // user.
            var orphaned = await ExecuteCountAsync(connection,
                """
                SELECT COUNT_BIG(1)
                FROM dbo.Notificaciones n
                LEFT JOIN dbo.Usuarios u ON u.UsuarioId = n.UsuarioId
                WHERE u.UsuarioId IS NULL;
                """,
                cancellationToken);

            AddCheck(checks,
                "notifications-valid-users",
                "Destinatarios de notificaciones",
                orphaned == 0,
                StartupCheckSeverity.Critical,
                orphaned == 0
                    ? "Todas las notificaciones pertenecen a usuarios existentes."
                    : $"Se detectaron {orphaned} notificaciones sin usuario válido.");

            // A row counts once even if it breaks several rules: read without a read date,
            // archived without an archive date, or expiring at or before its creation. For
            // example, a notification created and expiring at the same instant is counted, because
            // the comparison is <=.
            var inconsistentState = await ExecuteCountAsync(connection,
                """
                SELECT COUNT_BIG(1)
                FROM dbo.Notificaciones
                WHERE (Leida = 1 AND FechaLecturaUtc IS NULL)
                   OR (Archivada = 1 AND FechaArchivadaUtc IS NULL)
                   OR (FechaExpiracionUtc IS NOT NULL AND FechaExpiracionUtc <= FechaCreacion);
                """,
                cancellationToken);

            AddCheck(checks,
                "notifications-date-state",
                "Estado temporal de notificaciones",
                inconsistentState == 0,
                StartupCheckSeverity.Critical,
                inconsistentState == 0
                    ? "Lectura, archivo y expiración conservan fechas coherentes."
                    : $"Se detectaron {inconsistentState} notificaciones con estado temporal incoherente.");
        }

        /// <summary>
        /// Checks that role names and permission codes are unique and that exactly one active
        /// Administrador role exists. It also checks that both the active permissions and that
        /// role's grants reach the size of PermissionCodes.Catalog.
        /// </summary>
        private static async Task ValidateSecurityAsync(
            DbConnection connection,
            ICollection<StartupCheckResult> checks,
            CancellationToken cancellationToken)
        {
            // Counts duplicated names, not duplicate rows: three rows named A and two rows named B
            // give 2.
            var duplicateRoles = await ExecuteCountAsync(connection,
                "SELECT COUNT(1) FROM (SELECT NombreRol FROM dbo.Roles GROUP BY NombreRol HAVING COUNT(1) > 1) d;",
                cancellationToken);

            AddCheck(checks,
                "security-duplicate-roles",
                "Roles sin duplicados",
                duplicateRoles == 0,
                StartupCheckSeverity.Critical,
                duplicateRoles == 0
                    ? "No existen nombres de rol duplicados."
                    : $"Se detectaron {duplicateRoles} nombres de rol duplicados.");

            var duplicatePermissions = await ExecuteCountAsync(connection,
                "SELECT COUNT(1) FROM (SELECT Codigo FROM dbo.Permisos GROUP BY Codigo HAVING COUNT(1) > 1) d;",
                cancellationToken);

            AddCheck(checks,
                "security-duplicate-permissions",
                "Permisos sin duplicados",
                duplicatePermissions == 0,
                StartupCheckSeverity.Critical,
                duplicatePermissions == 0
                    ? "No existen códigos de permiso duplicados."
                    : $"Se detectaron {duplicatePermissions} códigos de permiso duplicados.");

            var administratorRoleCount = await ExecuteCountAsync(connection,
                "SELECT COUNT(1) FROM dbo.Roles WHERE NombreRol = N'Administrador' AND Activo = 1;",
                cancellationToken);

            // The count must be exactly one; zero rows, or two active rows with that name, both
            // fail with the same message.
            AddCheck(checks,
                "security-administrator-role",
                "Rol Administrador",
                administratorRoleCount == 1,
                StartupCheckSeverity.Critical,
                administratorRoleCount == 1
                    ? "El rol Administrador está activo y es único."
                    : "El rol Administrador no existe, está inactivo o está duplicado.");

            var permissionCount = await ExecuteCountAsync(connection,
                "SELECT COUNT(1) FROM dbo.Permisos WHERE Activo = 1;",
                cancellationToken);
            // This is the minimum for both checks below. Because they compare with >=, extra
            // permissions in the database beyond this count still pass.
            var expectedPermissions = PermissionCodes.Catalog.Count;

            AddCheck(checks,
                "security-permission-catalog",
                "Catálogo de permisos",
                permissionCount >= expectedPermissions,
                StartupCheckSeverity.Critical,
                $"Permisos activos: {permissionCount}; mínimo esperado: {expectedPermissions}.");

            // DISTINCT on the code means a permission granted twice, through duplicate RolPermisos
            // rows or duplicate Permisos codes, counts only once. The WHERE clause excludes
            // inactive permissions and inactive roles.
            var administratorPermissions = await ExecuteCountAsync(connection,
                """
                SELECT COUNT(DISTINCT p.Codigo)
                FROM dbo.Roles r
                INNER JOIN dbo.RolPermisos rp ON rp.RolId = r.RolId
                INNER JOIN dbo.Permisos p ON p.PermisoId = rp.PermisoId
                WHERE r.NombreRol = N'Administrador' AND r.Activo = 1 AND p.Activo = 1;
                """,
                cancellationToken);

            AddCheck(checks,
                "security-administrator-permissions",
                "Permisos del Administrador",
                administratorPermissions >= expectedPermissions,
                StartupCheckSeverity.Critical,
                $"Permisos asignados al Administrador: {administratorPermissions}; mínimo esperado: {expectedPermissions}.");
        }

        /// <summary>
        /// Accepts zero or one installation row. With none, it only checks that no master account
        /// exists yet. With rows, it reads the row with InstalacionId 1 and, once setup is
        /// completed, verifies its institution, master user, recovery lock state and trial range.
        /// Each early return ends only the installation checks.
        /// </summary>
        private static async Task ValidateInstallationAsync(
            DbConnection connection,
            ICollection<StartupCheckResult> checks,
            CancellationToken cancellationToken)
        {
            var rowCount = await ExecuteCountAsync(connection,
                "SELECT COUNT(1) FROM dbo.InstalacionesSistema;",
                cancellationToken);

            // More than one row fails this check, but the method still goes on to read the row
            // with id 1.
            AddCheck(checks,
                "installation-single-row",
                "Registro único de instalación",
                rowCount <= 1,
                StartupCheckSeverity.Critical,
                rowCount <= 1
                    ? $"Registros de instalación: {rowCount}."
                    : $"Se detectaron {rowCount} registros; PRIBEREN admite uno por base.");

            // Zero rows means a first run, which passes only if no user is already flagged as a
            // master account.
            if (rowCount == 0)
            {
                var pendingMasters = await ExecuteCountAsync(connection,
                    "SELECT COUNT(1) FROM dbo.Usuarios WHERE EsCuentaMaestra = 1;",
                    cancellationToken);

                AddCheck(checks,
                    "installation-pending-setup",
                    "Primer arranque pendiente",
                    pendingMasters == 0,
                    StartupCheckSeverity.Critical,
                    pendingMasters == 0
                        ? "La base está preparada para crear la institución y la cuenta maestra."
                        : "Existe una cuenta maestra sin registro de instalación. La migración de continuidad no quedó completada.");

                return;
            }

            await using var command = connection.CreateCommand();
            // ISNULL turns missing links into 0 so that GetInt32 can read them; the lookups below
            // then search for id 0.
            command.CommandText = """
                SELECT TOP 1
                    ConfiguracionCompletada,
                    ISNULL(InstitucionId, 0),
                    ISNULL(AdministradorUsuarioId, 0),
                    TrialInicioUtc,
                    TrialFinUtc,
                    RecoveryIntentosFallidos,
                    RecoveryBloqueadoHastaUtc
                FROM dbo.InstalacionesSistema
                WHERE InstalacionId = 1;
                """;

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            if (!await reader.ReadAsync(cancellationToken))
            {
                AddCheck(checks,
                    "installation-primary-row",
                    "Registro principal de instalación",
                    false,
                    StartupCheckSeverity.Critical,
                    "Existe información de instalación, pero no se encontró InstalacionId = 1.");
                return;
            }

            // Columns are read by position and must match the order of the SELECT list above;
            // reordering the query means changing these indexes.
            var setupCompleted = reader.GetBoolean(0);
            var institutionId = reader.GetInt32(1);
            var administratorId = reader.GetInt32(2);
            var trialStart = reader.GetDateTime(3);
            var trialEnd = reader.GetDateTime(4);
            var recoveryFailedAttempts = reader.GetInt32(5);
            // Only the blocked-until value is checked for DBNull before it is read.
            DateTime? recoveryBlockedUntilUtc = reader.IsDBNull(6) ? null : reader.GetDateTime(6);
            // The reader is closed here because the count commands below run on the same
            // connection and would otherwise meet a reader that is still open.
            await reader.DisposeAsync();

            // An unfinished wizard is recorded as a passing Information entry. The institution,
            // master account, recovery and trial checks are then skipped.
            if (!setupCompleted)
            {
                AddCheck(checks,
                    "installation-setup-state",
                    "Estado del primer arranque",
                    true,
                    StartupCheckSeverity.Information,
                    "El asistente inicial todavía debe completarse.");
                return;
            }

            // Passes only when the linked institution exists and is active; an id of 0 from ISNULL
            // fails unless a row with that id exists.
            var institutionCount = await ExecuteCountWithParameterAsync(connection,
                "SELECT COUNT(1) FROM dbo.Instituciones WHERE InstitucionId = @Id AND Activo = 1;",
                "@Id",
                institutionId,
                cancellationToken);

            AddCheck(checks,
                "installation-institution",
                "Institución configurada",
                institutionCount == 1,
                StartupCheckSeverity.Critical,
                institutionCount == 1
                    ? "La institución vinculada existe y está activa."
                    : "La instalación apunta a una institución inexistente o inactiva.");

            // The linked user must be active and flagged as a master account; an active ordinary
            // user fails.
            var masterCount = await ExecuteCountWithParameterAsync(connection,
                "SELECT COUNT(1) FROM dbo.Usuarios WHERE UsuarioId = @Id AND EsCuentaMaestra = 1 AND Activo = 1;",
                "@Id",
                administratorId,
                cancellationToken);

            AddCheck(checks,
                "installation-master-user",
                "Cuenta maestra configurada",
                masterCount == 1,
                StartupCheckSeverity.Critical,
                masterCount == 1
                    ? "La cuenta maestra vinculada existe y está activa."
                    : "La instalación apunta a una cuenta maestra inexistente o inactiva.");

            // Attempts must lie between 0 and 5, and reaching 5 requires a lock time. For example,
            // 3 with no lock passes, 5 with a lock passes, 5 without a lock fails, and 6 fails
            // regardless.
            var recoveryStateValid = recoveryFailedAttempts is >= 0 and <= 5
                && (recoveryFailedAttempts < 5 || recoveryBlockedUntilUtc.HasValue);

            AddCheck(checks,
                "installation-recovery-security",
                "Protección de recuperación",
                recoveryStateValid,
                StartupCheckSeverity.Critical,
                recoveryStateValid
                    ? $"Intentos de recuperación registrados: {recoveryFailedAttempts}."
                    : "El estado de bloqueo de recuperación es inconsistente.");

            // The end must be strictly later than the start; an end equal to the start fails.
            AddCheck(checks,
                "installation-trial-range",
                "Rango de prueba integral",
                trialEnd > trialStart,
                StartupCheckSeverity.Critical,
                trialEnd > trialStart
                    ? $"Prueba registrada desde {trialStart:O} hasta {trialEnd:O}."
                    : "La fecha de vencimiento de la prueba no es posterior a la fecha de inicio.");
        }

        /// <summary>
        /// Returns null when the scalar is not a DateTime. SqlClient returns SYSUTCDATETIME as a
        /// value of unspecified kind, so SpecifyKind labels it UTC without shifting the clock
        /// value.
        /// </summary>
        private static async Task<DateTime?> ReadServerUtcAsync(DbConnection connection, CancellationToken cancellationToken)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT SYSUTCDATETIME();";
            var value = await command.ExecuteScalarAsync(cancellationToken);
            if (value is not DateTime utc)
            {
                return null;
            }

            return utc.Kind == DateTimeKind.Utc ? utc : DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        }

        /// <summary>
        /// Adds the dbo. prefix, so only that schema is searched. The type is the OBJECT_ID type
        /// code; callers here pass U for user tables. The name and type travel as parameters rather
        /// than being built into the SQL text.
        /// </summary>
        private static async Task<bool> ObjectExistsAsync(
            DbConnection connection,
            string name,
            string type,
            CancellationToken cancellationToken)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT CASE WHEN OBJECT_ID(@ObjectName, @ObjectType) IS NULL THEN 0 ELSE 1 END;";
            AddParameter(command, "@ObjectName", $"dbo.{name}");
            AddParameter(command, "@ObjectType", type);
            var value = await command.ExecuteScalarAsync(cancellationToken);
            return Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture) == 1;
        }

        /// <summary>
        /// COL_LENGTH yields NULL when either the table or the column is missing, so both cases
        /// return false.
        /// </summary>
        private static async Task<bool> ColumnExistsAsync(
            DbConnection connection,
            string table,
            string column,
            CancellationToken cancellationToken)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT CASE WHEN COL_LENGTH(@TableName, @ColumnName) IS NULL THEN 0 ELSE 1 END;";
            AddParameter(command, "@TableName", $"dbo.{table}");
            AddParameter(command, "@ColumnName", column);
            var value = await command.ExecuteScalarAsync(cancellationToken);
            return Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture) == 1;
        }

        /// <summary>
        /// Matches the index name anywhere in the database, so an index with the same name on
        /// another table also passes the check.
        /// </summary>
        private static async Task<bool> IndexExistsAsync(
            DbConnection connection,
            string indexName,
            CancellationToken cancellationToken)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT CASE WHEN EXISTS
                (
                    SELECT 1 FROM sys.indexes WHERE name = @IndexName
                ) THEN 1 ELSE 0 END;
                """;

            var parameter = command.CreateParameter();
            parameter.ParameterName = "@IndexName";
            parameter.Value = indexName;
            command.Parameters.Add(parameter);

            var value = await command.ExecuteScalarAsync(cancellationToken);
            return Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture) == 1;
        }

        /// <summary>
        /// Convert.ToInt64 accepts both the int from COUNT and the bigint from COUNT_BIG, so
        /// callers can use either in their SQL.
        /// </summary>
        private static async Task<long> ExecuteCountAsync(DbConnection connection, string sql, CancellationToken cancellationToken)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = sql;
            var value = await command.ExecuteScalarAsync(cancellationToken);
            return Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Works like ExecuteCountAsync with one named parameter. It is used where the value comes
        /// from a database row rather than a constant.
        /// </summary>
        private static async Task<long> ExecuteCountWithParameterAsync(
            DbConnection connection,
            string sql,
            string parameterName,
            object value,
            CancellationToken cancellationToken)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = sql;
            AddParameter(command, parameterName, value);
            var result = await command.ExecuteScalarAsync(cancellationToken);
            return Convert.ToInt64(result, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uses the command's own parameter factory, so the helpers work with any DbCommand. DbType
        /// is not set and is left to the provider to infer from the value.
        /// </summary>
        private static void AddParameter(DbCommand command, string name, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// Every check is recorded through this method. The code string is the stable identifier in
        /// the report, and several codes are built from table, column or index names.
        /// </summary>
        private static void AddCheck(
            ICollection<StartupCheckResult> checks,
            string code,
            string name,
            bool passed,
            StartupCheckSeverity severity,
            string detail)
        {
            checks.Add(new StartupCheckResult(code, name, passed, severity, detail));
        }

        /// <summary>
        /// Public, so callers outside this class can reuse the same wording for a SqlException. It
        /// maps known error numbers to fixed messages and falls back to a message that includes the
        /// raw number.
        /// </summary>
        public static string BuildSqlUserMessage(SqlException exception)
        {
            return exception.Number switch
            {
                -2 => "La conexión con SQL Server agotó el tiempo de espera.",
                2 or 53 => "No se encontró SQL Server LocalDB. Instale Microsoft SQL Server Express LocalDB o corrija el servidor configurado.",
                207 => "PRIBEREN_DB contiene un esquema anterior o una actualización quedó incompleta. PRIBEREN detuvo el arranque para no operar con columnas inexistentes.",
                4060 => "SQL Server respondió, pero PRIBEREN_DB no pudo abrirse. Verifique permisos y estado de la base.",
                5170 => "SQL Server encontró archivos locales de PRIBEREN_DB que no pudo usar. PRIBEREN preserva archivos huérfanos en recuperación y requiere repetir el arranque.",
                18456 => "SQL Server rechazó la autenticación integrada del usuario de Windows.",
                _ => $"SQL Server rechazó el arranque (código {exception.Number}). Revise el registro técnico de PRIBEREN."
            };
        }

        /// <summary>
        /// The finish time is taken here, so it covers building the checks but not writing the
        /// file. The report is returned even when saving it fails.
        /// </summary>
        private static async Task<StartupReadinessReport> CompleteAsync(
            DateTime startedAtUtc,
            string server,
            string database,
            string provider,
            DateTime? databaseUtc,
            IReadOnlyList<StartupCheckResult> checks)
        {
            var report = new StartupReadinessReport(
                startedAtUtc,
                DateTime.UtcNow,
                server,
                database,
                provider,
                databaseUtc,
                checks);

            await TryWriteReportAsync(report);
            return report;
        }

        /// <summary>
        /// Writes two copies: one file named after the start time to the second, and
        /// startup-latest.json, which each run overwrites. Two runs that start in the same second
        /// write to the same timestamped file. If the first write fails, the latest copy is not
        /// updated.
        /// </summary>
        private static async Task TryWriteReportAsync(StartupReadinessReport report)
        {
            try
            {
                var directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PRIBEREN",
                    "Diagnostics");

                // Does nothing when the folder already exists.
                Directory.CreateDirectory(directory);

                var json = JsonSerializer.Serialize(report, DiagnosticJsonOptions);
                var path = Path.Combine(directory, $"startup-{report.StartedAtUtc:yyyyMMdd-HHmmss}.json");
                var latestPath = Path.Combine(directory, "startup-latest.json");

                await File.WriteAllTextAsync(path, json);
                await File.WriteAllTextAsync(latestPath, json);
            }
            catch
            {
                // El error visible referente a SQL/esquema debe prevalecer;
                // el registro local es diagnóstico y no detiene el inicio.
            }
        }
    }
}
