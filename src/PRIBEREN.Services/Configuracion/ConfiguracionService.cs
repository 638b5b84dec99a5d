/*
 * Reads and saves the system configuration and tests database connection settings.
 * ObtenerConfiguracionAsync returns the row with the lowest id untracked, or builds defaults and
 * stores them unless the write guard reports read-only mode. GuardarConfiguracionAsync demands the
 * CONFIGURACION_ADMIN permission and write access, blanks both password fields, inserts the row or
 * copies it onto the tracked one, and queues an audit entry with before and after snapshots from
 * BuildAuditSnapshot. The final SaveChanges writes the change and its audit entry together.
 * ProbarConexionBaseDatosAsync is static and does not use the context.
 */
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Security;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace PRIBEREN.Services
{
    /// <summary>
    /// Servicio oficial de configuracion general del sistema.
    /// </summary>
    public class ConfiguracionService
    {
        private readonly PriberenDbContext _context;
        private readonly WriteAccessGuard _writeGuard;
        private readonly PermissionService _permissions;
        /// <summary>
        /// Used only to stamp the acting user on audit entries.
        /// </summary>
        private readonly CurrentUserSession _session;

        public ConfiguracionService(PriberenDbContext context, WriteAccessGuard writeGuard, PermissionService permissions, CurrentUserSession session)
        {
            _context = context;
            _writeGuard = writeGuard;
            _permissions = permissions;
            _session = session;
        }

        public async Task<Configuracion> ObtenerConfiguracionAsync()
        {
            // Ordering by id makes "first" deterministic if more than one row exists. AsNoTracking
            // means the returned entity is detached from the context.
            var existente = await _context.Configuraciones
                .AsNoTracking()
                .OrderBy(c => c.ConfiguracionId)
                .FirstOrDefaultAsync();

            if (existente is not null)
                return existente;

            var configuracion = CrearConfiguracionPorDefecto();
            // In read-only mode the defaults are returned without being stored, so each call
            // builds a fresh default object.
            if (_writeGuard.IsReadOnly)
                return configuracion;

            // Storing the defaults here means the next call finds this row instead of building
            // another.
            await _context.Configuraciones.AddAsync(configuracion);
            await _context.SaveChangesAsync();
            return configuracion;
        }

        public async Task GuardarConfiguracionAsync(Configuracion configuracion)
        {
            // Both checks run before any data is read or changed.
            _permissions.Demand("CONFIGURACION_ADMIN");
            _writeGuard.DemandWriteAccess();

            // The caller's object is modified in place, and both passwords are cleared before it
            // is inserted or copied, so this method never persists the SMTP or database password.
            configuracion.FechaActualizacion = DateTime.Now;
            configuracion.PasswordSmtp = string.Empty;
            configuracion.PasswordBd = string.Empty;

            // Tracked query, so that SetValues below marks the changed columns on this instance.
            var actual = await _context.Configuraciones
                .FirstOrDefaultAsync(c => c.ConfiguracionId == configuracion.ConfiguracionId);
            // Taken before SetValues overwrites the tracked values; it stays null for a new row.
            var valorAnterior = actual is null ? null : BuildAuditSnapshot(actual);

            if (actual is null)
            {
                // If the key is generated by the database, this first save fills ConfiguracionId
                // before AddAudit reads it.
                await _context.Configuraciones.AddAsync(configuracion);
                await _context.SaveChangesAsync();
            }
            else
            {
                // Copies the scalar values of the detached object onto the tracked one, including
                // the blanked passwords and the new FechaActualizacion.
                _context.Entry(actual).CurrentValues.SetValues(configuracion);
            }

            AddAudit(actual is null ? "Crear configuración" : "Actualizar configuración", configuracion.ConfiguracionId, valorAnterior, BuildAuditSnapshot(configuracion));
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Returns false only when the server or database name is blank. If the connection fails,
        /// OpenAsync throws an exception rather than returning false.
        /// </summary>
        public static async Task<bool> ProbarConexionBaseDatosAsync(string servidor, string baseDatos, string? usuario, string? password)
        {
            if (string.IsNullOrWhiteSpace(servidor) || string.IsNullOrWhiteSpace(baseDatos))
                return false;

            // Encryption is always mandatory. The server certificate is trusted only when the
            // server name contains "(localdb)" in any letter case, so @"(LocalDB)\MSSQLLocalDB"
            // trusts it while "srv01" does not.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = servidor,
                InitialCatalog = baseDatos,
                Encrypt = SqlConnectionEncryptOption.Mandatory,
                TrustServerCertificate = servidor.Contains("(localdb)", StringComparison.OrdinalIgnoreCase),
                MultipleActiveResultSets = true
            };

            // A blank user switches to Windows integrated security, and any password passed in is
            // then ignored.
            if (string.IsNullOrWhiteSpace(usuario))
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = usuario;
                builder.Password = password;
            }

            // The connection is disposed as soon as the open succeeds; reaching the return means
            // the settings worked.
            await using var connection = new SqlConnection(builder.ConnectionString);
            await connection.OpenAsync();
            return true;
        }

        /// <summary>
        /// School year runs from today to ten months later. SMTP defaults to port 587 and the
        /// database to the local instance, with every identity and credential field empty.
        /// </summary>
        private static Configuracion CrearConfiguracionPorDefecto()
        {
            return new Configuracion
            {
                NombreInstitucion = string.Empty,
                Rnc = string.Empty,
                Telefono = string.Empty,
                Correo = string.Empty,
                Direccion = string.Empty,
                LogoPath = string.Empty,
                FechaInicioEscolar = DateTime.Today,
                FechaFinEscolar = DateTime.Today.AddMonths(10),
                ServidorSmtp = "smtp.office365.com",
                PuertoSmtp = 587,
                UsuarioSmtp = string.Empty,
                PasswordSmtp = string.Empty,
                ServidorBd = @"(localdb)\MSSQLLocalDB",
                BaseDatos = "PRIBEREN_DB",
                UsuarioBd = string.Empty,
                PasswordBd = string.Empty,
                TemaOscuro = false,
                BackupAutomatico = true,
                Notificaciones = true,
                FechaActualizacion = DateTime.Now
            };
        }

        /// <summary>
        /// Only adds the entry to the context, so the caller's SaveChanges persists it. UsuarioId
        /// is null when no session is authenticated, and the record id is formatted with the
        /// invariant culture.
        /// </summary>
        private void AddAudit(string action, int recordId, string? oldValue, string newValue)
        {
            _context.AuditoriaSistema.Add(new AuditoriaSistema
            {
                UsuarioId = _session.IsAuthenticated ? _session.UsuarioId : null,
                Modulo = "Configuración",
                Accion = action,
                TablaAfectada = "Configuraciones",
                RegistroId = recordId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ValorAnterior = oldValue,
                ValorNuevo = newValue,
                Equipo = Environment.MachineName,
                Fecha = DateTime.Now
            });
        }

        /// <summary>
        /// Builds a one-line, "; "-separated snapshot. Credentials and user names are left out, and
        /// dates use the yyyy-MM-dd format.
        /// </summary>
        private static string BuildAuditSnapshot(Configuracion configuracion)
        {
            return string.Join("; ", new[]
            {
                "Institucion=" + Clean(configuracion.NombreInstitucion),
                "Rnc=" + Clean(configuracion.Rnc),
                "Telefono=" + Clean(configuracion.Telefono),
                "Correo=" + Clean(configuracion.Correo),
                $"InicioEscolar={configuracion.FechaInicioEscolar:yyyy-MM-dd}",
                $"FinEscolar={configuracion.FechaFinEscolar:yyyy-MM-dd}",
                $"Smtp={Clean(configuracion.ServidorSmtp)}:{configuracion.PuertoSmtp}",
                "Bd=" + Clean(configuracion.ServidorBd) + "/" + Clean(configuracion.BaseDatos),
                $"TemaOscuro={configuracion.TemaOscuro}",
                $"BackupAutomatico={configuracion.BackupAutomatico}",
                $"Notificaciones={configuracion.Notificaciones}"
            });
        }

        /// <summary>
        /// Null or blank values become "(vacio)". Other values are trimmed and have ';' turned into
        /// ',' so they cannot split the snapshot, for example " A;B " becomes "A,B".
        /// </summary>
        private static string Clean(string? value) => string.IsNullOrWhiteSpace(value) ? "(vacio)" : value.Trim().Replace(";", ",", StringComparison.Ordinal);
    }
}
