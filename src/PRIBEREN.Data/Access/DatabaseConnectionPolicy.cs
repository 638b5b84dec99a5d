/*
 * Turns a configured SQL Server connection string into a builder whose encryption, pooling,
 * timeout and retry settings are fixed, overriding the source values. Certificate trust is turned
 * on only when IsLocalSqlServer recognises the data source as local.
 */
using Microsoft.Data.SqlClient;

namespace PRIBEREN.Data.Access;

/// <summary>
/// Normaliza la cadena configurada para que toda conexión tenga los mismos
/// parámetros de seguridad, rendimiento y tolerancia, independientemente de cómo
/// se haya configurado la cadena de origen.
/// </summary>
public static class DatabaseConnectionPolicy
{
    public const string ApplicationName = "PRIBEREN Enterprise";
    public const int ConnectTimeoutSeconds = 15;
    public const int ConnectRetryCount = 3;
    public const int ConnectRetryIntervalSeconds = 2;
    public const int MaximumPoolSize = 100;

    /// <summary>Devuelve un constructor de cadena de conexión normalizado.</summary>
    public static SqlConnectionStringBuilder Create(string configuredConnection)
    {
        // Null, empty or whitespace-only input is rejected before parsing.
        if (string.IsNullOrWhiteSpace(configuredConnection))
        {
            throw new ArgumentException(
                "La cadena de conexión de PRIBEREN no puede estar vacía.",
                nameof(configuredConnection));
        }

        // The initializer runs after the string is parsed, so these values replace any matching
        // keys; for example, Max Pool Size=500 becomes 100.
        var builder = new SqlConnectionStringBuilder(configuredConnection)
        {
            ApplicationName = ApplicationName,
            Encrypt = SqlConnectionEncryptOption.Mandatory,
            MultipleActiveResultSets = true,
            PersistSecurityInfo = false,
            Pooling = true,
            MaxPoolSize = MaximumPoolSize,
            ConnectTimeout = ConnectTimeoutSeconds,
            ConnectRetryCount = ConnectRetryCount,
            ConnectRetryInterval = ConnectRetryIntervalSeconds,
        };

        // This is set after parsing because it depends on the parsed DataSource. Any configured
        // TrustServerCertificate value is overwritten.
        builder.TrustServerCertificate = IsLocalSqlServer(builder.DataSource);
        return builder;
    }

    public static bool IsLocalSqlServer(string dataSource)
    {
        if (string.IsNullOrWhiteSpace(dataSource))
        {
            return false;
        }

        var normalized = dataSource.Trim();
        return normalized.Contains("(localdb)", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("localhost\\", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("localhost,", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("127.0.0.1\\", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("127.0.0.1,", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals(".", StringComparison.Ordinal)
            || normalized.StartsWith(".\\", StringComparison.Ordinal)
            || normalized.StartsWith(".,", StringComparison.Ordinal);
    }
}
