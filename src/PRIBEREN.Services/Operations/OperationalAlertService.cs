/*
 * Generates operational alert notifications for the signed-in user from the licensing state and
 * dashboard counts. RefreshAsync first passes a fixed sequence of gates: an authenticated session,
 * write access from both the guard and the evaluated access, and notifications turned on in
 * configuration. If a gate fails, it returns a disabled result naming that gate. After the gates,
 * it submits a trial expiry alert and, depending on permissions, finance and security alerts to
 * NotificationService, each with a fixed key, a repeat interval and an expiry. The result reports
 * how many alerts were submitted.
 */
using PRIBEREN.Data.Access;
using PRIBEREN.Notifications;
using PRIBEREN.Security;

namespace PRIBEREN.Services;

/// <summary>
/// Enabled is false only when a gate stopped the refresh, and CandidatesProcessed is then zero.
/// </summary>
public sealed record OperationalAlertRefreshResult(bool Enabled, int CandidatesProcessed, string Message);

public sealed class OperationalAlertService
{
    private readonly ApplicationAccessService _accessService;
    private readonly ConfiguracionService _configurationService;
    private readonly DashboardService _dashboardService;
    private readonly NotificationService _notificationService;
    private readonly CurrentUserSession _session;
    private readonly WriteAccessGuard _writeGuard;

    public OperationalAlertService(
        ApplicationAccessService accessService,
        ConfiguracionService configurationService,
        DashboardService dashboardService,
        NotificationService notificationService,
        CurrentUserSession session,
        WriteAccessGuard writeGuard)
    {
        _accessService = accessService;
        _configurationService = configurationService;
        _dashboardService = dashboardService;
        _notificationService = notificationService;
        _session = session;
        _writeGuard = writeGuard;
    }

    public async Task<OperationalAlertRefreshResult> RefreshAsync(CancellationToken cancellationToken = default)
    {
        if (!_session.IsAuthenticated)
        {
            return new OperationalAlertRefreshResult(false, 0, "No existe una sesión autenticada.");
        }

        var access = await _accessService.EvaluateAsync();
        // The refresh stops if either source reports read-only, because adding notifications is a
        // write.
        if (_writeGuard.IsReadOnly || access.IsReadOnly)
        {
            return new OperationalAlertRefreshResult(false, 0, "El modo de sólo lectura no permite registrar alertas nuevas.");
        }

        var configuration = await _configurationService.ObtenerConfiguracionAsync();
        if (!configuration.Notificaciones)
        {
            return new OperationalAlertRefreshResult(false, 0, "Las notificaciones están desactivadas en Configuración.");
        }

        var generated = 0;
        // General alerts expire seven days from now. The trial alert expires one day after the
        // trial ends, or eight days from now when no trial end is known.
        var expirationUtc = DateTime.UtcNow.AddDays(7);
        var trialAlertExpirationUtc = (access.TrialExpiresAtUtc ?? expirationUtc).AddDays(1);

        // Fires only for an active trial with three or fewer days left. With zero days left, the
        // message says the trial ends today.
        if (access.Mode == ApplicationAccessMode.TrialActive && access.TrialDaysRemaining <= 3)
        {
            await _notificationService.AddAsync(
                "La prueba de PRIBEREN está próxima a vencer",
                access.TrialDaysRemaining == 0
                    ? "La prueba vence hoy. Active una licencia para conservar las operaciones de escritura."
                    : $"Quedan {access.TrialDaysRemaining} día(s) de prueba. Prepare la activación antes del vencimiento.",
                "Licenciamiento",
                "Licensing",
                $"TRIAL-EXPIRATION-{access.TrialExpiresAtUtc:yyyyMMdd}",
                TimeSpan.FromHours(24),
                trialAlertExpirationUtc,
                cancellationToken);
            // The counter rises after each AddAsync call, so it counts alerts handed to the
            // notification service.
            generated++;
        }

        // The dashboard summary is loaded only when at least one of the alerts below can use it.
        // Each alert then checks its own permission again.
        if (_session.HasPermission("FINANZAS_ADMIN") || _session.HasPermission("SEGURIDAD_ADMIN"))
        {
            var summary = await _dashboardService.ObtenerResumenAsync(cancellationToken);

            if (_session.HasPermission("FINANZAS_ADMIN") && summary.FacturasPendientes > 0)
            {
                await _notificationService.AddAsync(
                    "Facturas pendientes de revisión",
                    $"Hay {summary.FacturasPendientes} factura(s) sin estado Pagada o Anulada.",
                    "Finanzas",
                    "Finance",
                    "FINANCE-PENDING-INVOICES",
                    TimeSpan.FromHours(12),
                    expirationUtc,
                    cancellationToken);
                generated++;
            }

            if (_session.HasPermission("SEGURIDAD_ADMIN") && summary.UsuariosBloqueados > 0)
            {
                await _notificationService.AddAsync(
                    "Cuentas bloqueadas requieren revisión",
                    $"Seguridad registra {summary.UsuariosBloqueados} cuenta(s) bloqueada(s). Revise si el bloqueo es temporal o administrativo.",
                    "Seguridad",
                    "Security",
                    "SECURITY-BLOCKED-USERS",
                    TimeSpan.FromHours(12),
                    expirationUtc,
                    cancellationToken);
                generated++;
            }
        }

        return new OperationalAlertRefreshResult(true, generated, "Actualización de alertas completada.");
    }
}
