/*
 * Registers the WPF application's services from configuration. It reads and adjusts the SQL Server
 * connection string, and registers the interceptors and the lifecycle service as singletons. It
 * then sets up both a scoped PriberenDbContext and a singleton context factory with the same
 * options and interceptors. After that come the process-wide security and session singletons and
 * the scoped domain services.
 */
using System;
using PRIBEREN.Data.Access;
using PRIBEREN.Data.Context;
using PRIBEREN.Data.Diagnostics;
using PRIBEREN.Notifications;
using PRIBEREN.Security;
using PRIBEREN.Services;
using PRIBEREN.Services.Finanzas;
using PRIBEREN.Services.Seguridad;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace PRIBEREN.WPF.Services;

public static class DependencyInjection
{
    public static IServiceCollection AddPriberenWpfServices(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // A missing connection string fails here, at registration, rather than at the first query;
        // the message names both the appsettings key and its environment-variable form.
        var connectionString = configuration.GetConnectionString("DefaultConnection")
            ?? throw new InvalidOperationException(
                "Falta ConnectionStrings:DefaultConnection. Configure appsettings.json o PRIBEREN_ConnectionStrings__DefaultConnection.");

        // Only the ConnectionString produced by DatabaseConnectionPolicy is used, and both context
        // registrations below share it.
        connectionString = DatabaseConnectionPolicy.Create(connectionString).ConnectionString;

        services.AddSingleton<WriteAccessGuard>();
        services.AddSingleton<ReadOnlyCommandInterceptor>();
        services.AddSingleton<DatabaseCommandDiagnosticsInterceptor>();
        services.AddSingleton<ApplicationLifecycleService>();
        // The hosted service is resolved from the existing singleton, so the host and any code
        // injecting ApplicationLifecycleService share one instance instead of two.
        services.AddHostedService(provider => provider.GetRequiredService<ApplicationLifecycleService>());

        // The options lifetime is Singleton so it matches the singleton factory registered below,
        // which uses the same DbContextOptions registration; the interceptors are singletons, so
        // resolving them while building options does not capture a scoped service.
        services.AddDbContext<PriberenDbContext>(
            (provider, options) =>
            {
                options.UseSqlServer(connectionString, sqlOptions =>
                {
                    // Commands time out after 30 seconds; the factory below repeats this value, so
                    // change both together.
                    sqlOptions.CommandTimeout(30);
                })
                .AddInterceptors(
                    provider.GetRequiredService<ReadOnlyCommandInterceptor>(),
                    provider.GetRequiredService<DatabaseCommandDiagnosticsInterceptor>());
            },
            contextLifetime: ServiceLifetime.Scoped,
            optionsLifetime: ServiceLifetime.Singleton);

        // The factory lets singleton or non-scoped code create its own short-lived contexts; each
        // context it creates belongs to the caller, which must dispose it.
        services.AddDbContextFactory<PriberenDbContext>(
            (provider, options) =>
            {
                options.UseSqlServer(connectionString, sqlOptions =>
                {
                    sqlOptions.CommandTimeout(30);
                })
                .AddInterceptors(
                    provider.GetRequiredService<ReadOnlyCommandInterceptor>(),
                    provider.GetRequiredService<DatabaseCommandDiagnosticsInterceptor>());
            },
            ServiceLifetime.Singleton);

        // These three have one instance per process, so any state they keep is seen by every
        // scope.
        services.AddSingleton<CurrentUserSession>();
        services.AddSingleton<PasswordChangeTicketStore>();
        services.AddSingleton<PermissionService>();

        // Scoped services get a new instance per DI scope; any that take PriberenDbContext receive
        // the context of that same scope.
        services.AddScoped<AuditService>();
        services.AddScoped<SeguridadService>();
        services.AddScoped<InstallationService>();
        services.AddScoped<StartupReadinessService>();
        services.AddScoped<ApplicationAccessService>();
        services.AddScoped<AuthenticationService>();
        services.AddScoped<UsuarioService>();
        services.AddScoped<ConfiguracionService>();
        services.AddScoped<DatabaseMaintenanceService>();
        services.AddScoped<SupportBundleService>();
        services.AddScoped<ProductionAcceptanceService>();
        services.AddScoped<PilotReadinessService>();
        services.AddScoped<DashboardService>();

        services.AddScoped<EstudianteService>();
        services.AddScoped<TutorService>();
        services.AddScoped<DocenteService>();
        services.AddScoped<AcademicoConfiguracionService>();
        services.AddScoped<GestionAcademicaService>();
        services.AddScoped<InscripcionService>();
        services.AddScoped<AsistenciaService>();
        services.AddScoped<CalificacionService>();
        services.AddScoped<BibliotecaService>();
        services.AddScoped<EnfermeriaService>();
        services.AddScoped<TransporteService>();
        services.AddScoped<FinanzasService>();

        services.AddScoped<EmpleadoService>();
        services.AddScoped<DepartamentoService>();
        services.AddScoped<CargoService>();
        services.AddScoped<ContratoService>();
        services.AddScoped<VacacionService>();
        services.AddScoped<PermisoService>();
        services.AddScoped<LicenciaService>();
        services.AddScoped<SancionService>();
        services.AddScoped<RRHHControlService>();
        services.AddScoped<RRHHPersonalRecordsService>();
        services.AddScoped<RRHHDesarrolloService>();
        services.AddScoped<NominaService>();

        services.AddScoped<ReporteService>();
        services.AddScoped<NotificationService>();
        services.AddScoped<OperationalAlertService>();

        // Returns the same collection so calls can be chained.
        return services;
    }
}
