/*
 * Starts the WPF application in a fixed order. It opens a startup log session, checks for a single
 * instance and builds the generic host from appsettings.json and PRIBEREN_-prefixed environment
 * variables. It then initialises the database, runs installation and readiness checks, evaluates
 * access with an optional setup dialog and shows the login window. Any failure on that path is
 * logged with an incident id, optionally written to diagnostics and shown before exiting with code
 * 1. The static helpers for services, logging, error text, activation and login windows all depend
 * on AppHost having been built.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PRIBEREN.Data.Context;
using PRIBEREN.Services;
using PRIBEREN.WPF.Services;
using PRIBEREN.WPF.Views.Activacion;
using PRIBEREN.WPF.Views.Login;
using PRIBEREN.WPF.Views.Main;
using PRIBEREN.WPF.Views.Setup;

namespace PRIBEREN.WPF;

/// <summary>
/// Arranque de PRIBEREN: registro de inicio, instancia única, contenedor de servicios,
/// base de datos, preparación, modo de acceso y ventanas de configuración, inicio de sesión y activación.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Held for the whole process and disposed in OnExit, after the host.
    /// </summary>
    private SingleInstanceGuard? _singleInstance;

    public static IHost? AppHost { get; private set; }

    /// <summary>
    /// Throws instead of returning null, so code that asks for services before the host is built
    /// fails with a clear message.
    /// </summary>
    public static IServiceProvider CurrentServices =>
        AppHost?.Services ?? throw new InvalidOperationException("El contenedor de servicios de PRIBEREN no está disponible.");

    /// <summary>
    /// As an async void override, this returns control to WPF at its first await; the try/catch is
    /// what reports failures on the rest of the startup path.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Registered first, so later UI-thread exceptions are logged and shown rather than ending
        // the process.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        var diagnosticsMode = e.Args.Contains("--diagnostics", StringComparer.OrdinalIgnoreCase);
        StartupLogWriter.BeginStartupSession(e.Args, diagnosticsMode);

        _singleInstance = new SingleInstanceGuard();
        if (!_singleInstance.IsPrimaryInstance)
        {
            StartupLogWriter.AppendStartup("Otra instancia de PRIBEREN ya está abierta.");
            MessageBox.Show("PRIBEREN Enterprise ya está abierto en este equipo.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Information);
            // Shutdown does not stop this method, hence the return.
            Shutdown(0);
            return;
        }

        StartupReadinessReport? readiness = null;
        ApplicationAccessState? access = null;
        try
        {
            AppHost = Host.CreateDefaultBuilder(e.Args)
                .ConfigureAppConfiguration(configuration =>
                {
                    configuration.SetBasePath(AppContext.BaseDirectory);
                    configuration.AddJsonFile("appsettings.json", optional: false);
                    configuration.AddEnvironmentVariables("PRIBEREN_");
                })
                // Las pantallas toman servicios de ámbito directamente de App.CurrentServices.
                .UseDefaultServiceProvider(options => options.ValidateScopes = false)
                .ConfigureServices((context, services) =>
                {
                    services.AddPriberenWpfServices(context.Configuration);
                    services.AddTransient<LoginWindow>();
                    services.AddTransient<MainWindow>();
                })
                .Build();
            await AppHost.StartAsync();
            StartupLogWriter.AppendStartup("Contenedor de servicios iniciado.");

            await DatabaseInitializer.InitializeAsync(AppHost.Services);
            StartupLogWriter.AppendStartup("Base de datos inicializada.");

            using (var scope = CurrentServices.CreateScope())
            {
                await scope.ServiceProvider.GetRequiredService<InstallationService>().InitializeAsync();
                readiness = await scope.ServiceProvider.GetRequiredService<StartupReadinessService>().ValidateAsync();
                foreach (var check in readiness.Checks)
                    StartupLogWriter.AppendStartup($"{check.Code} | {check.Name} | {(check.Passed ? "OK" : check.Severity.ToString())} | {check.Detail}");
                // Every check is logged before the verdict, so a failed start still leaves the
                // full check list in the startup log.
                if (!readiness.IsReady)
                    throw new StartupReadinessException(readiness);
            }

            access = await EvaluateAccessAsync();
            StartupLogWriter.AppendStartup($"Modo de acceso: {access.Mode} | {access.Message}");
            // The setup dialog runs before login. Closing it without success exits with code 0,
            // and a completed setup re-evaluates access so the later steps see the new mode.
            if (access.Mode == ApplicationAccessMode.SetupRequired)
            {
                var setup = new InitialSetupWindow(CurrentServices.GetRequiredService<InstallationService>());
                if (setup.ShowDialog() != true)
                {
                    Shutdown(0);
                    return;
                }
                access = await EvaluateAccessAsync();
            }

            // With --diagnostics, in any letter case, a diagnostics report is written even on a
            // successful start; on failure, the catch writes one that includes the error.
            if (diagnosticsMode)
                await WriteDiagnosticsAsync(readiness, access, null);

            var login = CreateLoginWindow();
            MainWindow = login;
            // From here on, the application ends when its last window closes.
            ShutdownMode = ShutdownMode.OnLastWindowClose;
            login.Show();
        }
        catch (Exception exception)
        {
            var incidentId = NewIncidentId();
            StartupLogWriter.WriteLastError(incidentId, exception, "Startup");
            StartupLogWriter.AppendStartup($"Arranque fallido | {incidentId} | {exception.GetType().Name}");
            // An application-control block gets its own text, and a readiness failure shows its
            // report message. Anything else points to the last-error log. Each message carries the
            // incident id.
            var message = WindowsTrustDiagnostics.IsApplicationControlBlock(exception)
                ? WindowsTrustDiagnostics.BuildUserMessage(incidentId)
                : exception is StartupReadinessException notReady
                    ? notReady.Message + $"\n\nCódigo de incidente: {incidentId}"
                    : $"PRIBEREN no pudo iniciar. Revise {StartupLogWriter.LastErrorLogPath}.\n\nCódigo de incidente: {incidentId}";
            if (diagnosticsMode)
                await WriteDiagnosticsAsync(readiness, access, new StartupDiagnosticError(incidentId, exception.GetType().FullName ?? exception.GetType().Name, exception.Message, exception.StackTrace ?? string.Empty));
            MessageBox.Show(message, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (AppHost is not null)
        {
            // OnExit cannot await, so the host is stopped synchronously with a five-second limit
            // before it is disposed.
            AppHost.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
            AppHost.Dispose();
        }
        _singleInstance?.Dispose();
        base.OnExit(e);
    }

    // Cada inicio de sesión lee los usuarios en su propio ámbito; queda abierto porque MainWindow se toma de él.
    public static LoginWindow CreateLoginWindow() => CurrentServices.CreateScope().ServiceProvider.GetRequiredService<LoginWindow>();

    public static async Task ShowActivationWindowAsync(Window? owner)
    {
        // The scope stays alive for the whole modal dialog, because the window uses the
        // LicenciaService taken from it.
        using var scope = CurrentServices.CreateScope();
        var licencias = scope.ServiceProvider.GetRequiredService<LicenciaService>();
        var estado = await licencias.ObtenerEstadoActivacionAsync();
        var window = new ActivacionLicenciaWindow(estado, licencias);
        if (owner is not null)
            window.Owner = owner;
        window.ShowDialog();
        // Access is evaluated again after the dialog, and the resulting state is discarded here.
        await EvaluateAccessAsync();
    }

    public static string UserSafeError(Exception exception, string context = "Operation")
    {
        var incidentId = WriteCriticalLog(exception, context);
        // Only these exception types show their own message. A SqlException counts only for error
        // numbers 50000 and above, the SQL Server range for user-defined errors. Any other
        // exception shows just the incident id, and the details go to the log.
        return exception is InvalidOperationException or ArgumentException or UnauthorizedAccessException or SqlException { Number: >= 50000 }
            ? $"{exception.Message}\n\nCódigo de incidente: {incidentId}."
            : $"Código de incidente: {incidentId}.";
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show(UserSafeError(e.Exception, "Dispatcher"), "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Marking the exception handled keeps the application running after the warning.
        e.Handled = true;
    }

    public static string WriteCriticalLog(Exception exception, string context)
    {
        var incidentId = NewIncidentId();
        StartupLogWriter.WriteLastError(incidentId, exception, context);
        StartupLogWriter.AppendStartup($"Error | {incidentId} | {context} | {exception.GetType().Name}: {exception.Message}");
        return incidentId;
    }

    /// <summary>
    /// Appends one line, "UTC ISO 8601 time | category | message", to operational.log as UTF-8
    /// without a byte-order mark.
    /// </summary>
    public static void WriteOperationalLog(string category, string message)
    {
        try
        {
            Directory.CreateDirectory(StartupLogWriter.LogDirectory);
            File.AppendAllText(
                Path.Combine(StartupLogWriter.LogDirectory, "operational.log"),
                $"{DateTime.UtcNow:O} | {category} | {message}{Environment.NewLine}",
                new UTF8Encoding(false));
        }
        catch
        {
            // El registro operativo no debe bloquear la aplicación.
        }
    }

    private static async Task WriteDiagnosticsAsync(StartupReadinessReport? readiness, ApplicationAccessState? access, StartupDiagnosticError? error)
    {
        // Also works when the host was never built: the scope and context are then null, and the
        // writer receives null.
        using var scope = AppHost?.Services.CreateScope();
        await StartupDiagnosticsWriter.WriteAsync(scope?.ServiceProvider.GetService<PriberenDbContext>(), readiness, access, error);
    }

    private static async Task<ApplicationAccessState> EvaluateAccessAsync()
    {
        using var scope = CurrentServices.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<ApplicationAccessService>().EvaluateAsync();
    }

    /// <summary>
    /// Produces PRB-, the UTC time as yyyyMMddHHmmss, a dash and six upper-case hex digits from a
    /// new GUID; the GUID part tells apart ids created in the same second.
    /// </summary>
    private static string NewIncidentId() => $"PRB-{DateTime.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid().ToString("N")[..6].ToUpperInvariant()}";
}
