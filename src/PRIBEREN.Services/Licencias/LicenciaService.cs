/*
 * Manages licences for this installation against SQL Server and keeps a local receipt file in step
 * with the database. The public entry points list licences, revoke one, activate a serial, and
 * check the current activation state; each one enables system writes through the write guard for
 * its duration. A serial is checked cryptographically with the product key, and its expiry is
 * derived from the payload and activation time. The SQL rows are then written together with a
 * proof over the activation data. The stored proof, a clock-rollback test and revocation lookups
 * let later checks reject altered or withdrawn activations, and a valid local receipt can rebuild
 * a missing database row.
 */
using System.Security.Cryptography;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Globalization;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Access;
using PRIBEREN.Security;
using RENTATRO.Licensing.Core;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace PRIBEREN.Services;

public sealed class LicenciaService
{
    /// <summary>
    /// Product identifier passed to the key registry, the validator, the proof functions and the
    /// local receipt, so all of them must agree on it.
    /// </summary>
    private const string ProductId = "PRIBEREN";
    /// <summary>
    /// How far SQL Server's clock may fall behind the last recorded validation before the state
    /// check blocks with CLOCK_ROLLBACK.
    /// </summary>
    private const int ClockRollbackToleranceMinutes = 10;

    private readonly PriberenDbContext _context;
    private readonly WriteAccessGuard _writeGuard;
    private readonly PermissionService _permissions;
    /// <summary>
    /// Local receipt store created per service instance; revocation, restore and successful
    /// validation read, delete or overwrite the same record.
    /// </summary>
    private readonly LocalLicenseStore _localStore = new();

    public LicenciaService(
        PriberenDbContext context,
        WriteAccessGuard writeGuard,
        PermissionService permissions)
    {
        _context = context;
        _writeGuard = writeGuard;
        _permissions = permissions;
    }

    /// <summary>
    /// Lists licence rows whose searched columns contain the filter text, newest LicenciaId first;
    /// callers need the CONFIGURACION_ADMIN permission.
    /// </summary>
    public async Task<List<LicenciaSistemaDto>> ObtenerLicenciasAsync(string filtro = "")
    {
        DemandLicenseAdministration();
        using var systemWrite = _writeGuard.AllowSystemWrites();

        var lista = new List<LicenciaSistemaDto>();
        var connection = _context.Database.GetDbConnection();
        // True only when this method opened the connection, so the finally block closes only what
        // it opened and leaves a connection owned by the context open.
        var mustClose = await AbrirConexionSiNecesarioAsync(connection);
        try
        {
            const string sql = """
SELECT
    LicenciaId,
    TipoLicencia,
    Serial,
    ISNULL(FirmaDigital, '') AS FirmaDigital,
    FechaActivacion,
    FechaExpiracion,
    Estado,
    FechaCreacion,
    ISNULL(EquipoId, '') AS EquipoId,
    ISNULL(UsuarioActivacion, '') AS UsuarioActivacion,
    ISNULL(UsuarioCreacion, '') AS UsuarioCreacion,
    ISNULL(Observacion, '') AS Observacion,
    ISNULL(SerialHash, '') AS SerialHash,
    ISNULL(LicenseKeyId, '') AS LicenseKeyId
FROM dbo.LicenciasSistema
WHERE Serial LIKE @Filtro
   OR TipoLicencia LIKE @Filtro
   OR Estado LIKE @Filtro
   OR ISNULL(EquipoId, '') LIKE @Filtro
   OR ISNULL(UsuarioCreacion, '') LIKE @Filtro
   OR ISNULL(Observacion, '') LIKE @Filtro
   OR ISNULL(SerialHash, '') LIKE @Filtro
   OR ISNULL(LicenseKeyId, '') LIKE @Filtro
ORDER BY LicenciaId DESC;
""";

            await using var command = connection.CreateCommand();
            command.CommandText = sql;
            // Null or blank filters become "%%", which matches every row because the ISNULL
            // columns yield '' and '' LIKE '%%' is true.
            AgregarParametro(command, "@Filtro", "%" + (filtro ?? string.Empty).Trim() + "%");

            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Ordinals follow the SELECT column order; the ISNULL wrappers let the nullable
                // text columns be read with GetString, and only FechaActivacion needs an IsDBNull
                // check.
                lista.Add(new LicenciaSistemaDto
                {
                    LicenciaId = reader.GetInt32(0),
                    TipoLicencia = NormalizarTextoHeredado(reader.GetString(1)),
                    Serial = reader.GetString(2),
                    FirmaDigital = reader.GetString(3),
                    FechaActivacion = reader.IsDBNull(4) ? null : ComoUtc(reader.GetDateTime(4)),
                    FechaExpiracion = ComoUtc(reader.GetDateTime(5)),
                    Estado = reader.GetString(6),
                    FechaCreacion = reader.GetDateTime(7),
                    EquipoId = reader.GetString(8),
                    UsuarioActivacion = reader.GetString(9),
                    UsuarioCreacion = reader.GetString(10),
                    Observacion = reader.GetString(11),
                    SerialHash = reader.GetString(12),
                    LicenseKeyId = reader.GetString(13)
                });
            }
        }
        finally
        {
            if (mustClose)
                await connection.CloseAsync();
        }

        return lista;
    }

    /// <summary>
    /// Marks a licence row and all activations using its serial as revoked in one transaction, then
    /// drops the local receipt if it holds that serial.
    /// </summary>
    public async Task<bool> RevocarLicenciaAsync(int licenciaId, string observacion)
    {
        DemandLicenseAdministration();
        using var systemWrite = _writeGuard.AllowSystemWrites();

        // With XACT_ABORT ON any error aborts the whole batch and rolls back. An unknown
        // LicenciaId raises error 51000, which surfaces as an exception, so the method only
        // returns true after both updates commit.
        const string sql = """
SET XACT_ABORT ON;
BEGIN TRANSACTION;

DECLARE @Serial NVARCHAR(MAX) =
    (SELECT TOP 1 Serial FROM dbo.LicenciasSistema WHERE LicenciaId = @LicenciaId);

IF @Serial IS NULL
BEGIN
    ROLLBACK TRANSACTION;
    THROW 51000, 'La licencia indicada no existe.', 1;
END;

UPDATE dbo.LicenciasSistema
SET Estado = 'Revocada',
    Observacion = NULLIF(@Observacion, '')
WHERE LicenciaId = @LicenciaId;

UPDATE dbo.ActivacionesSistema
SET Estado = 'Revocada',
    FechaUltimaValidacion = SYSUTCDATETIME()
WHERE SerialActivado = @Serial;

COMMIT TRANSACTION;
""";

        await EjecutarAsync(sql, new Dictionary<string, object?>
        {
            ["@LicenciaId"] = licenciaId,
            ["@Observacion"] = observacion
        });

        // The serial is read back by id, not taken from the SQL batch, and compared
        // case-insensitively with the receipt's serial; a receipt for a different serial is left
        // in place.
        if (_localStore.TryLoad(out var local) && local is not null)
        {
            var serialCapturado = await EjecutarEscalarAsync(
                "SELECT TOP 1 Serial FROM dbo.LicenciasSistema WHERE LicenciaId = @LicenciaId;",
                new Dictionary<string, object?> { ["@LicenciaId"] = licenciaId });

            if (string.Equals(local.Serial, Convert.ToString(serialCapturado, CultureInfo.InvariantCulture),
                    StringComparison.OrdinalIgnoreCase))
            {
                _localStore.Delete();
            }
        }

        return true;
    }

    /// <summary>
    /// Builds the activation state for this machine. It runs a fixed sequence of checks, and the
    /// first failure returns the state marked blocked with a code. When every check passes, it
    /// refreshes the stored validation time and the local receipt.
    /// </summary>
    public async Task<EstadoActivacionDto> ObtenerEstadoActivacionAsync()
    {
        // Not a using declaration, so disposal happens in the finally block and covers every early
        // return below.
        var systemWrite = _writeGuard.AllowSystemWrites();
        try
        {
            var identity = ObtenerIdentidadActual();
            var estado = await ObtenerActivacionLocalAsync(identity);

            if (!ProductKeyRegistry.TryGet(ProductId, out var key, out var keyError))
            {
                // Without a product key there is nothing to validate against; a machine with no
                // stored activation gets a configuration error, while one with a stored activation
                // is blocked with CONFIG_KEY.
                return estado is null
                    ? EstadoActivacionDto.ConfiguracionIncompleta(identity.EquipmentId, keyError)
                    : Bloquear(estado, "CONFIG_KEY", keyError);
            }

            if (estado is null)
            {
                // A missing row may be rebuilt from a valid local receipt; the reload then finds
                // it through the MachineKey match in the lookup query.
                if (await IntentarRestaurarCopiaLocalAsync(identity, key))
                    estado = await ObtenerActivacionLocalAsync(identity);

                if (estado is null)
                    return EstadoActivacionDto.SinLicencia(identity.EquipmentId);
            }

            if (!estado.FechaActivacion.HasValue || string.IsNullOrWhiteSpace(estado.SerialActivado))
                return Bloquear(estado, "STATE_INCOMPLETE", "La activación almacenada está incompleta.");

            // Only schema version 2 rows are checked. Example: last validation at 12:00 gives a
            // limit of 11:50, so a server time of 11:45 blocks and 11:55 passes.
            if (estado.SchemaVersion >= 2 &&
                estado.FechaServidorUtc < estado.FechaUltimaValidacionUtc.AddMinutes(-ClockRollbackToleranceMinutes))
            {
                return Bloquear(estado, "CLOCK_ROLLBACK",
                    "Se detectó un retroceso del reloj. Sincronice Windows y SQL Server antes de continuar.");
            }

            // Revocation is checked before the signature so a revoked serial also clears the
            // activation row and the local receipt.
            if (await EstaRevocadaAsync(estado.SerialActivado))
            {
                await MarcarRevocadaAsync(estado.EquipmentId);
                _localStore.Delete();
                estado.Estado = "Revocada";
                return Bloquear(estado, "REVOKED", "La licencia fue revocada.");
            }

            var validator = new LicenseValidator(key);
            // The server time read with the row is used as the validation instant, so the
            // machine's own clock does not decide validity.
            var cryptoValidation = validator.Validate(estado.SerialActivado, ProductId, estado.EquipmentId,
                new DateTimeOffset(estado.FechaServidorUtc, TimeSpan.Zero), LicenseValidationMode.InstalledLicense);
            if (!cryptoValidation.IsValid || cryptoValidation.Payload is null)
                return Bloquear(estado, "SERIAL_INVALID", cryptoValidation.Message);

            var payload = cryptoValidation.Payload;
            if (EsDemo(payload))
                return Bloquear(estado, "DEMO_DISABLED", "Las licencias DEMO7 no están habilitadas en producción.");

            // Expiry is recomputed from the payload and stored activation time rather than trusted
            // from the FechaExpiracion column.
            var activatedAt = new DateTimeOffset(ComoUtc(estado.FechaActivacion.Value), TimeSpan.Zero);
            var expiration = LicenseEntitlementPolicy.ResolveExpiration(payload, activatedAt);
            if (expiration <= new DateTimeOffset(estado.FechaServidorUtc, TimeSpan.Zero))
            {
                estado.FechaExpiracion = expiration.UtcDateTime;
                return Bloquear(estado, "EXPIRED", "La licencia está vencida.");
            }

            // Rows below schema 2 or without a proof are upgraded in place by creating a proof
            // from the values just validated and writing it back; otherwise the stored proof must
            // match these values exactly.
            if (estado.SchemaVersion < 2 || string.IsNullOrWhiteSpace(estado.ActivationProof))
            {
                estado.ActivationProof = ActivationReceiptProtector.CreateProof(
                    key, ProductId, estado.EquipmentId, estado.SerialActivado, activatedAt, expiration);
                estado.SchemaVersion = 2;
                estado.FechaExpiracion = expiration.UtcDateTime;
                await GuardarActivacionAsync(identity.MachineKey, estado.EquipmentId, estado.SerialActivado,
                    payload, activatedAt, expiration, estado.ActivationProof,
                    "Migración segura de activación existente");
            }
            else if (!ActivationReceiptProtector.VerifyProof(
                         key, ProductId, estado.EquipmentId, estado.SerialActivado,
                         activatedAt, expiration, estado.ActivationProof))
            {
                return Bloquear(estado, "STATE_TAMPERED",
                    "La constancia de activación no coincide con los datos almacenados.");
            }

            // Records this successful check, which becomes the reference point for the next
            // clock-rollback comparison.
            await ActualizarUltimaValidacionAsync(estado.EquipmentId, identity.MachineKey, expiration);
            GuardarCopiaLocal(identity.MachineKey, estado.EquipmentId, estado.SerialActivado,
                activatedAt, expiration, estado.ActivationProof);

            estado.MachineKey = identity.MachineKey;
            estado.FechaExpiracion = expiration.UtcDateTime;
            estado.FechaUltimaValidacionUtc = estado.FechaServidorUtc;
            estado.Bloqueada = false;
            estado.Codigo = "VALID";
            estado.Mensaje = $"Licencia válida hasta {expiration.ToLocalTime():dd/MM/yyyy HH:mm}.";
            return estado;
        }
        finally
        {
            systemWrite?.Dispose();
        }
    }

    /// <summary>
    /// Validates a typed serial for this machine and records its activation in SQL Server and in
    /// the local receipt, returning an error result with a code instead of throwing for expected
    /// failures.
    /// </summary>
    public async Task<ResultadoActivacionDto> ActivarLicenciaAsync(string serialIngresado)
    {
        // Anonymous callers may activate; a signed-in user must hold the licence administration
        // permission.
        DemandLicenseAdministrationWhenAuthenticated();
        using var systemWrite = _writeGuard.AllowSystemWrites();

        var serial = (serialIngresado ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(serial))
            return ResultadoActivacionDto.Error("EMPTY_SERIAL", "Debe ingresar el serial de licencia.");

        if (!ProductKeyRegistry.TryGet(ProductId, out var key, out var keyError))
            return ResultadoActivacionDto.Error("CONFIG_KEY", keyError);

        var identity = ObtenerIdentidadActual();
        var validator = new LicenseValidator(key);
        // No validation instant is passed here; the activation-deadline check with server time
        // happens only for first activations below.
        var validation = validator.Validate(serial, ProductId, identity.EquipmentId,
            null, LicenseValidationMode.InstalledLicense);
        if (!validation.IsValid || validation.Payload is null)
            return ResultadoActivacionDto.Error("SERIAL_INVALID", validation.Message);

        var payload = validation.Payload;
        if (EsDemo(payload))
            return ResultadoActivacionDto.Error("DEMO_DISABLED", "Las licencias DEMO7 no están habilitadas en esta edición productiva.");

        if (await EstaRevocadaAsync(serial))
            return ResultadoActivacionDto.Error("REVOKED", "Esta licencia fue revocada y no puede reactivarse.");

        var serverNowUtc = await ObtenerFechaServidorUtcAsync();
        // A serial already active on this equipment keeps its original activation time, so
        // re-entering it cannot restart the licence term.
        var previousActivation = await ObtenerActivacionPreviaAsync(serial, identity);
        DateTimeOffset activatedAt;
        string activationLabel;

        if (previousActivation is not null)
        {
            activatedAt = new DateTimeOffset(previousActivation.ActivatedAtUtc, TimeSpan.Zero);
            activationLabel = "Recuperación de activación existente";
        }
        else
        {
            // Only a first activation is validated in Activation mode at server time; a failure is
            // reported as ACTIVATION_DEADLINE.
            var firstActivation = validator.Validate(serial, ProductId, identity.EquipmentId,
                new DateTimeOffset(serverNowUtc, TimeSpan.Zero), LicenseValidationMode.Activation);
            if (!firstActivation.IsValid)
                return ResultadoActivacionDto.Error("ACTIVATION_DEADLINE", firstActivation.Message);

            activatedAt = new DateTimeOffset(serverNowUtc, TimeSpan.Zero);
            activationLabel = "Primera activación";
        }

        var expiration = LicenseEntitlementPolicy.ResolveExpiration(payload, activatedAt);
        if (expiration <= new DateTimeOffset(serverNowUtc, TimeSpan.Zero))
            return ResultadoActivacionDto.Error("EXPIRED",
                "La vigencia de esta activación ya terminó. Genere una licencia nueva.");

        var proof = ActivationReceiptProtector.CreateProof(
            key, ProductId, identity.EquipmentId, serial, activatedAt, expiration);
        // The SQL batch itself rejects revoked serials (51001) and serials bound to another
        // equipment (51002) under locks, covering races after the earlier revocation check; those
        // errors propagate as exceptions.
        await GuardarActivacionAsync(identity.MachineKey, identity.EquipmentId, serial, payload,
            activatedAt, expiration, proof, activationLabel);

        // A failed local save does not undo the database activation; only the returned message
        // changes.
        var localReceiptSaved = GuardarCopiaLocal(
            identity.MachineKey, identity.EquipmentId, serial, activatedAt, expiration, proof);

        var tipo = TipoLicenciaTexto(payload.LicenseType);
        var mensaje = localReceiptSaved
            ? "Licencia activada y protegida correctamente."
            : "Licencia activada en SQL Server. No fue posible crear la copia local de recuperación.";

        return ResultadoActivacionDto.Ok(tipo, expiration.UtcDateTime, mensaje);
    }

    /// <summary>
    /// Returns the equipment id of this installation, creating the stored identity on first use.
    /// </summary>
    public static string ObtenerEquipoIdActual()
    {
        return ObtenerIdentidadActual().EquipmentId;
    }

    /// <summary>
    /// Activation time of an earlier non-revoked activation of the same serial on this equipment.
    /// </summary>
    private sealed record PreviousActivation(DateTime ActivatedAtUtc);
    /// <summary>
    /// Pair of identifiers taken from the installation identity store; EquipmentId keys the
    /// activation rows and MachineKey is a second lookup key.
    /// </summary>
    private sealed record MachineIdentity(string EquipmentId, string MachineKey);

    private void DemandLicenseAdministration()
    {
        _permissions.Demand("CONFIGURACION_ADMIN");
    }

    private static readonly SemaphoreSlim SchemaMigrationLock = new(1, 1);

    /// <summary>
    /// Permission is enforced only when a user is signed in; with no session the call passes
    /// through.
    /// </summary>
    private void DemandLicenseAdministrationWhenAuthenticated()
    {
        if (_permissions.IsAuthenticated)
            DemandLicenseAdministration();
    }

    /// <summary>
    /// Rebuilds the activation row from the local receipt. It returns false on any mismatch: schema
    /// other than 2, another product or machine key, a revoked or invalid serial, a DEMO7 payload,
    /// an expiry differing from the recomputed one, a failed proof, or an expiry already reached at
    /// server time.
    /// </summary>
    private async Task<bool> IntentarRestaurarCopiaLocalAsync(MachineIdentity identity, string key)
    {
        if (!_localStore.TryLoad(out var local) || local is null) return false;
        if (local.SchemaVersion != 2 || !string.Equals(local.ProductId, ProductId, StringComparison.Ordinal) ||
            !string.Equals(local.MachineKey, identity.MachineKey, StringComparison.Ordinal))
            return false;
        if (await EstaRevocadaAsync(local.Serial)) return false;

        var validator = new LicenseValidator(key);
        // The receipt's own equipment id is validated and later written back, while the machine
        // key must equal the current one.
        var validation = validator.Validate(local.Serial, ProductId, local.EquipmentId, null,
            LicenseValidationMode.InstalledLicense);
        if (!validation.IsValid || validation.Payload is null || EsDemo(validation.Payload)) return false;

        var expectedExpiration = LicenseEntitlementPolicy.ResolveExpiration(validation.Payload, local.ActivatedAtUtc);
        // Recomputing the expiry and requiring equality means an edited expiry in the receipt is
        // rejected even before the proof is checked.
        if (expectedExpiration != local.ExpiresAtUtc.ToUniversalTime()) return false;
        if (!ActivationReceiptProtector.VerifyProof(key, ProductId, local.EquipmentId, local.Serial,
                local.ActivatedAtUtc, expectedExpiration, local.ActivationProof))
            return false;

        var serverNow = await ObtenerFechaServidorUtcAsync();
        if (expectedExpiration <= new DateTimeOffset(serverNow, TimeSpan.Zero)) return false;

        await GuardarActivacionAsync(identity.MachineKey, local.EquipmentId, local.Serial, validation.Payload,
            local.ActivatedAtUtc, expectedExpiration, local.ActivationProof, "Restauración desde constancia local");
        return true;
    }

    /// <summary>
    /// Writes a schema-2 receipt with UTC times; returns the store's success flag so callers can
    /// report a failed save without failing.
    /// </summary>
    private bool GuardarCopiaLocal(string machineKey, string equipmentId, string serial,
        DateTimeOffset activatedAtUtc, DateTimeOffset expiresAtUtc, string proof)
    {
        return _localStore.TrySave(new LocalLicenseRecord(
            2, ProductId, equipmentId, machineKey, serial,
            activatedAtUtc.ToUniversalTime(), expiresAtUtc.ToUniversalTime(), proof));
    }

    private static MachineIdentity ObtenerIdentidadActual()
    {
        var identity = InstallationIdentityStore.GetOrCreate();
        return new MachineIdentity(identity.EquipmentId, identity.MachineKey);
    }

    /// <summary>
    /// Upserts this equipment's activation row and the licence row for the serial in one locked
    /// transaction, storing the proof as the signature with schema version 2.
    /// </summary>
    private async Task GuardarActivacionAsync(
        string machineKey,
        string equipmentId,
        string serial,
        LicensePayload payload,
        DateTimeOffset activatedAtUtc,
        DateTimeOffset expiresAtUtc,
        string proof,
        string reason)
    {
        // UPDLOCK with HOLDLOCK keeps the checked rows and ranges locked until commit, so two
        // installations cannot both pass the ownership check for one serial. On first insert
        // TrialInicio and TrialFin are both set to the activation time. Licence rows are matched
        // by hash or raw serial, and revoked rows are never updated.
        const string sql = """
SET XACT_ABORT ON;
BEGIN TRANSACTION;

IF EXISTS
(
    SELECT 1 FROM dbo.LicenciasSistema WITH (UPDLOCK, HOLDLOCK)
    WHERE (SerialHash = @SerialHash OR Serial = @Serial) AND Estado = 'Revocada'
)
BEGIN
    ROLLBACK TRANSACTION;
    THROW 51001, 'La licencia fue revocada y no puede activarse.', 1;
END;

IF EXISTS
(
    SELECT 1 FROM dbo.LicenciasSistema WITH (UPDLOCK, HOLDLOCK)
    WHERE (SerialHash = @SerialHash OR Serial = @Serial)
      AND Estado <> 'Revocada'
      AND EquipoId IS NOT NULL
      AND EquipoId <> @EquipoId
)
BEGIN
    ROLLBACK TRANSACTION;
    THROW 51002, 'La licencia ya fue utilizada por otra instalación.', 1;
END;

IF EXISTS (SELECT 1 FROM dbo.ActivacionesSistema WITH (UPDLOCK, HOLDLOCK) WHERE EquipoId = @EquipoId)
BEGIN
    UPDATE dbo.ActivacionesSistema
    SET MachineKey = @MachineKey,
        TipoLicencia = @TipoLicencia,
        SerialActivado = @Serial,
        FechaActivacion = @FechaActivacion,
        FechaExpiracion = @FechaExpiracion,
        Estado = 'Activada',
        FechaUltimaValidacion = SYSUTCDATETIME(),
        FirmaActivacion = @FirmaActivacion,
        VersionEsquema = @VersionEsquema
    WHERE EquipoId = @EquipoId;
END
ELSE
BEGIN
    INSERT INTO dbo.ActivacionesSistema
    (EquipoId, MachineKey, TrialInicio, TrialFin, TipoLicencia, SerialActivado,
     FechaActivacion, FechaExpiracion, Estado, FechaUltimaValidacion,
     FirmaActivacion, VersionEsquema)
    VALUES
    (@EquipoId, @MachineKey, @FechaActivacion, @FechaActivacion, @TipoLicencia, @Serial,
     @FechaActivacion, @FechaExpiracion, 'Activada', SYSUTCDATETIME(),
     @FirmaActivacion, @VersionEsquema);
END;

IF EXISTS (SELECT 1 FROM dbo.LicenciasSistema WHERE SerialHash = @SerialHash OR Serial = @Serial)
BEGIN
    UPDATE dbo.LicenciasSistema
    SET TipoLicencia = @TipoLicencia,
        FirmaDigital = @FirmaActivacion,
        SerialHash = @SerialHash,
        LicenseKeyId = @LicenseKeyId,
        PayloadLicenseId = @PayloadLicenseId,
        FechaActivacion = @FechaActivacion,
        FechaExpiracion = @FechaExpiracion,
        Estado = 'Activada',
        EquipoId = @EquipoId,
        UsuarioActivacion = 'Activación local',
        Observacion = @Observacion
    WHERE (SerialHash = @SerialHash OR Serial = @Serial) AND Estado <> 'Revocada';
END
ELSE
BEGIN
    INSERT INTO dbo.LicenciasSistema
    (TipoLicencia, Serial, FirmaDigital, SerialHash, LicenseKeyId, PayloadLicenseId,
     FechaActivacion, FechaExpiracion, Estado,
     FechaCreacion, EquipoId, UsuarioActivacion, UsuarioCreacion, Observacion)
    VALUES
    (@TipoLicencia, @Serial, @FirmaActivacion, @SerialHash, @LicenseKeyId, @PayloadLicenseId,
     @FechaActivacion, @FechaExpiracion, 'Activada',
     SYSUTCDATETIME(), @EquipoId, 'Activación local', 'Norvale License Manager', @Observacion);
END;

COMMIT TRANSACTION;
""";

        await EjecutarAsync(sql, new Dictionary<string, object?>
        {
            ["@MachineKey"] = machineKey,
            ["@EquipoId"] = equipmentId,
            ["@TipoLicencia"] = TipoLicenciaTexto(payload.LicenseType),
            ["@Serial"] = serial,
            ["@SerialHash"] = ComputeSerialHash(serial),
            ["@LicenseKeyId"] = payload.KeyId,
            ["@PayloadLicenseId"] = payload.LicenseId,
            ["@FechaActivacion"] = activatedAtUtc.UtcDateTime,
            ["@FechaExpiracion"] = expiresAtUtc.UtcDateTime,
            ["@FirmaActivacion"] = proof,
            ["@VersionEsquema"] = 2,
            ["@Observacion"] = reason
        });
    }

    /// <summary>
    /// Reads the newest activation row for this equipment, falling back to any row with this
    /// machine key, plus SQL Server's current UTC time from the same query; returns null when none
    /// exists.
    /// </summary>
    private async Task<EstadoActivacionDto?> ObtenerActivacionLocalAsync(MachineIdentity identity)
    {
        var connection = _context.Database.GetDbConnection();
        var mustClose = await AbrirConexionSiNecesarioAsync(connection);
        try
        {
            // The ORDER BY ranks an equipment match ahead of a machine-key-only match. A NULL
            // VersionEsquema reads as 1, which sends the row through the proof upgrade in the
            // state check.
            const string sql = """
SELECT TOP 1
    EquipoId,
    ISNULL(MachineKey, '') AS MachineKey,
    TrialInicio,
    TrialFin,
    TipoLicencia,
    ISNULL(SerialActivado, '') AS SerialActivado,
    FechaActivacion,
    FechaExpiracion,
    Estado,
    FechaUltimaValidacion,
    SYSUTCDATETIME() AS FechaServidorUtc,
    ISNULL(FirmaActivacion, '') AS FirmaActivacion,
    ISNULL(VersionEsquema, 1) AS VersionEsquema
FROM dbo.ActivacionesSistema
WHERE EquipoId = @EquipoId
   OR MachineKey = @MachineKey
ORDER BY
    CASE WHEN EquipoId = @EquipoId THEN 0 ELSE 1 END,
    ActivacionId DESC;
""";

            await using var command = connection.CreateCommand();
            command.CommandText = sql;
            AgregarParametro(command, "@EquipoId", identity.EquipmentId);
            AgregarParametro(command, "@MachineKey", identity.MachineKey);

            await using var reader = await command.ExecuteReaderAsync();
            if (!await reader.ReadAsync())
                return null;

            var estado = new EstadoActivacionDto
            {
                EquipmentId = reader.GetString(0),
                MachineKey = reader.GetString(1),
                TrialInicio = ComoUtc(reader.GetDateTime(2)),
                TrialFin = ComoUtc(reader.GetDateTime(3)),
                TipoLicencia = reader.GetString(4),
                SerialActivado = reader.GetString(5),
                FechaActivacion = reader.IsDBNull(6) ? null : ComoUtc(reader.GetDateTime(6)),
                FechaExpiracion = ComoUtc(reader.GetDateTime(7)),
                Estado = reader.GetString(8),
                FechaUltimaValidacionUtc = ComoUtc(reader.GetDateTime(9)),
                FechaServidorUtc = ComoUtc(reader.GetDateTime(10)),
                ActivationProof = reader.GetString(11),
                SchemaVersion = reader.GetInt32(12)
            };

            return estado;
        }
        finally
        {
            if (mustClose)
                await connection.CloseAsync();
        }
    }

    /// <summary>
    /// Finds the activation time of the latest non-revoked licence row binding this serial to this
    /// equipment, or null when there is none.
    /// </summary>
    private async Task<PreviousActivation?> ObtenerActivacionPreviaAsync(
        string serial,
        MachineIdentity identity)
    {
        const string sql = """
SELECT TOP 1 FechaActivacion
FROM dbo.LicenciasSistema
WHERE (SerialHash = @SerialHash OR Serial = @Serial)
  AND Estado <> 'Revocada'
  AND EquipoId = @EquipoId
  AND FechaActivacion IS NOT NULL
ORDER BY LicenciaId DESC;
""";
        var value = await EjecutarEscalarAsync(sql, new Dictionary<string, object?>
        {
            ["@Serial"] = serial,
            ["@SerialHash"] = ComputeSerialHash(serial),
            ["@EquipoId"] = identity.EquipmentId
        });

        // ExecuteScalar yields DBNull or null when no row matches, and neither is a DateTime, so
        // both give null.
        return value is DateTime activatedAtUtc
            ? new PreviousActivation(ComoUtc(activatedAtUtc))
            : null;
    }

    /// <summary>
    /// Counts revoked licence rows matching the serial either by its normalized hash or by exact
    /// text, so a row with only Serial populated still counts.
    /// </summary>
    private async Task<bool> EstaRevocadaAsync(string serial)
    {
        const string sql = """
SELECT COUNT(1)
FROM dbo.LicenciasSistema
WHERE (SerialHash = @SerialHash OR Serial = @Serial) AND Estado = 'Revocada';
""";

        var value = await EjecutarEscalarAsync(sql, new Dictionary<string, object?>
        {
            ["@Serial"] = serial,
            ["@SerialHash"] = ComputeSerialHash(serial)
        });

        return Convert.ToInt32(value, CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>
    /// Marks this equipment's activation row revoked; the licence row itself is left as it is.
    /// </summary>
    private async Task MarcarRevocadaAsync(string equipmentId)
    {
        const string sql = """
UPDATE dbo.ActivacionesSistema
SET Estado = 'Revocada',
    FechaUltimaValidacion = SYSUTCDATETIME()
WHERE EquipoId = @EquipoId;
""";

        await EjecutarAsync(sql, new Dictionary<string, object?> { ["@EquipoId"] = equipmentId });
    }

    /// <summary>
    /// Refreshes the activation row after a passed check, rewriting the machine key, recomputed
    /// expiry and schema version and stamping the server time.
    /// </summary>
    private async Task ActualizarUltimaValidacionAsync(string equipmentId, string machineKey,
        DateTimeOffset expiration)
    {
        const string sql = """
UPDATE dbo.ActivacionesSistema
SET MachineKey = @MachineKey,
    FechaExpiracion = @FechaExpiracion,
    FechaUltimaValidacion = SYSUTCDATETIME(),
    VersionEsquema = @VersionEsquema
WHERE EquipoId = @EquipoId;
""";

        await EjecutarAsync(sql, new Dictionary<string, object?>
        {
            ["@MachineKey"] = machineKey,
            ["@FechaExpiracion"] = expiration.UtcDateTime,
            ["@VersionEsquema"] = 2,
            ["@EquipoId"] = equipmentId
        });
    }

    /// <summary>
    /// Reads SQL Server's UTC clock; only if the result is not a DateTime does it fall back to this
    /// machine's clock.
    /// </summary>
    private async Task<DateTime> ObtenerFechaServidorUtcAsync()
    {
        var value = await EjecutarEscalarAsync("SELECT SYSUTCDATETIME();", new Dictionary<string, object?>());
        return value is DateTime utc ? ComoUtc(utc) : DateTime.UtcNow;
    }

    /// <summary>
    /// Runs a non-query on the context's connection, opening and closing it only when it was
    /// closed; returns the affected-row count.
    /// </summary>
    private async Task<int> EjecutarAsync(string sql, IReadOnlyDictionary<string, object?> parameters)
    {
        var connection = _context.Database.GetDbConnection();
        var mustClose = await AbrirConexionSiNecesarioAsync(connection);
        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText = sql;

            foreach (var pair in parameters)
                AgregarParametro(command, pair.Key, pair.Value);

            var result = await command.ExecuteNonQueryAsync();

            return result;
        }
        finally
        {
            if (mustClose)
                await connection.CloseAsync();
        }
    }

    /// <summary>
    /// Same connection handling as EjecutarAsync but returns the first column of the first row, or
    /// null/DBNull when there is none.
    /// </summary>
    private async Task<object?> EjecutarEscalarAsync(string sql, IReadOnlyDictionary<string, object?> parameters)
    {
        var connection = _context.Database.GetDbConnection();
        var mustClose = await AbrirConexionSiNecesarioAsync(connection);
        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText = sql;

            foreach (var pair in parameters)
                AgregarParametro(command, pair.Key, pair.Value);

            var value = await command.ExecuteScalarAsync();

            return value;
        }
        finally
        {
            if (mustClose)
                await connection.CloseAsync();
        }
    }

    /// <summary>
    /// Returns true when it opened the connection, telling the caller it owns the close.
    /// </summary>
    private static async Task<bool> AbrirConexionSiNecesarioAsync(DbConnection connection)
    {
        if (connection.State == ConnectionState.Open)
            return false;

        await connection.OpenAsync();
        return true;
    }

    private static void AgregarParametro(DbCommand command, string name, object? value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;

        // DateTime values are sent as datetime2 so their precision is kept rather than rounded to
        // the older datetime type.
        if (parameter is SqlParameter sqlParameter && value is DateTime)
            sqlParameter.SqlDbType = SqlDbType.DateTime2;

        // A null value becomes DBNull, so NULLIF and IS NULL tests in the SQL see a real NULL.
        parameter.Value = value ?? DBNull.Value;
        command.Parameters.Add(parameter);
    }

    private static bool EsDemo(LicensePayload payload)
    {
        return string.Equals(payload.LicenseType, "DEMO7", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps a payload licence type, case-insensitively, to the display text stored in TipoLicencia;
    /// any unknown type gets the generic label.
    /// </summary>
    private static string TipoLicenciaTexto(string licenseType)
    {
        return licenseType.ToUpperInvariant() switch
        {
            "TRIAL10" => "Activación 10 días",
            "PRO1Y" => "Profesional 1 año",
            "PRO2Y" => "Profesional 2 años",
            "CUSTOM" => "Licencia personalizada",
            _ => "Licencia Norvale"
        };
    }

    /// <summary>
    /// Replaces the two listed character sequences in licence type text read from the table; other
    /// text passes through unchanged.
    /// </summary>
    private static string NormalizarTextoHeredado(string value)
    {
        return value
            .Replace("aÃ±o", "año", StringComparison.Ordinal)
            .Replace("aÃ±os", "años", StringComparison.Ordinal);
    }

    /// <summary>
    /// Relabels the kind as UTC without shifting the clock value; the values written to these
    /// columns come from UtcDateTime or SYSUTCDATETIME.
    /// </summary>
    private static DateTime ComoUtc(DateTime value)
    {
        return DateTime.SpecifyKind(value, DateTimeKind.Utc);
    }

    /// <summary>
    /// Hashes the serial after removing all whitespace and upper-casing, so " ab-c d " and "AB-CD"
    /// give the same value: a 64-character uppercase hex SHA-256 digest. Null hashes as the empty
    /// string.
    /// </summary>
    internal static string ComputeSerialHash(string serial)
    {
        var normalized = new string((serial ?? string.Empty)
            .Where(c => !char.IsWhiteSpace(c))
            .Select(char.ToUpperInvariant)
            .ToArray());
        var bytes = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(normalized));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Mutates and returns the same DTO, so fields set before blocking, such as Estado or
    /// FechaExpiracion, stay in the result.
    /// </summary>
    private static EstadoActivacionDto Bloquear(EstadoActivacionDto estado, string code, string message)
    {
        estado.Bloqueada = true;
        estado.Codigo = code;
        estado.Mensaje = message;
        return estado;
    }
}
