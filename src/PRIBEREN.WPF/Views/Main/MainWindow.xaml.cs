/*
 * Main shell window shown after login: it refuses to open without an authenticated session, then
 * shows the user's name and role, collapses menu buttons the user lacks permission for, and loads
 * the dashboard into the central frame. Once the window has loaded, it applies the saved theme,
 * checks read-only mode, refreshes notifications and may create an automatic backup, one step
 * after another. Two dispatcher timers then repeat the read-only check every 2 minutes and the
 * notification refresh every 5. Each menu click checks the permission again, then either navigates
 * the frame to a page or opens a modal window owned by this one. Logging out clears the shared
 * session and swaps in a login window.
 */
using PRIBEREN.Notifications;
using PRIBEREN.Security;
using PRIBEREN.Data.Access;
using PRIBEREN.Services;
using PRIBEREN.WPF.Helpers;
using PRIBEREN.WPF.Views.Configuracion;
using PRIBEREN.WPF.Views.Dashboard;
using PRIBEREN.WPF.Views.Docentes;
using PRIBEREN.WPF.Views.Estudiantes;
using PRIBEREN.WPF.Views.Login;
using PRIBEREN.WPF.Views.Nomina;
using PRIBEREN.WPF.Views.Reportes;
using PRIBEREN.WPF.Views.RRHH;
using PRIBEREN.WPF.Views.Seguridad;
using PRIBEREN.WPF.Views.Tutores;
using PRIBEREN.WPF.Views.Academico;
using PRIBEREN.WPF.Views.Asistencia;
using PRIBEREN.WPF.Views.Biblioteca;
using PRIBEREN.WPF.Views.Calificaciones;
using PRIBEREN.WPF.Views.Enfermeria;
using PRIBEREN.WPF.Views.Finanzas;
using PRIBEREN.WPF.Views.Inscripciones;
using PRIBEREN.WPF.Views.Notifications;
using PRIBEREN.WPF.Views.Transporte;

using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace PRIBEREN.WPF.Views.Main;

public partial class MainWindow : Window
{
    /// <summary>
    /// Sidebar column widths for the two menu layouts that BtnToggleMenu_Click switches between.
    /// </summary>
    private const double SidebarExpandedWidth = 300;
    private const double SidebarCompactWidth = 72;

    private readonly CurrentUserSession _session;
    private readonly PermissionService _permissions;
    private readonly WriteAccessGuard _writeGuard;
    private readonly ApplicationAccessService _accessService;
    private readonly DispatcherTimer _accessTimer;
    private readonly DispatcherTimer _notificationTimer;
    private readonly NotificationService _notificationService;
    private readonly OperationalAlertService _operationalAlertService;
    private readonly DatabaseMaintenanceService _databaseMaintenanceService;
    private readonly ConfiguracionService _configuracionService;
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Set while RevalidateCommercialModeAsync runs; a timer tick or load step that arrives
    /// meanwhile returns at once instead of starting a second check.
    /// </summary>
    private bool _checkingAccess;
    /// <summary>
    /// Set while RefreshNotificationsAsync runs, so overlapping timer, event and button refreshes
    /// are dropped rather than queued.
    /// </summary>
    private bool _checkingNotifications;
    /// <summary>
    /// Tracks the sidebar layout and starts as expanded; each toggle flips it before the new layout
    /// is applied.
    /// </summary>
    private bool _menuExpandido = true;

    public MainWindow(
        CurrentUserSession session,
        PermissionService permissions,
        WriteAccessGuard writeGuard,
        ApplicationAccessService accessService,
        NotificationService notificationService,
        OperationalAlertService operationalAlertService,
        DatabaseMaintenanceService databaseMaintenanceService,
        IServiceScopeFactory scopeFactory)
    {
        _session = session;
        _permissions = permissions;
        _writeGuard = writeGuard;
        _accessService = accessService;
        _notificationService = notificationService;
        _operationalAlertService = operationalAlertService;
        _databaseMaintenanceService = databaseMaintenanceService;
        _scopeFactory = scopeFactory;
        // Unlike the other services, this one is resolved from the application-wide provider
        // instead of coming in through the constructor.
        _configuracionService = App.CurrentServices.GetRequiredService<ConfiguracionService>();
        // The check runs before InitializeComponent, so no window content is built for a session
        // that is not authenticated.
        if (!_session.IsAuthenticated)
        {
            throw new UnauthorizedAccessException("No existe una sesión autenticada.");
        }

        // InitializeComponent must run first because the next three calls and the first page load
        // write to named XAML elements.
        InitializeComponent();
        RefreshSessionIdentity();
        RefreshCommercialMode();
        AplicarPermisosAlMenu();
        CargarPagina(new DashboardPage());

        // DispatcherTimer ticks run on the UI thread, so the tick handlers can update controls
        // directly.
        _accessTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
        _accessTimer.Tick += async (_, _) => await RevalidateCommercialModeAsync();

        _notificationTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        // Timer ticks pass generateAlerts true, so operational alerts are regenerated before
        // unread notifications are counted.
        _notificationTimer.Tick += async (_, _) => await RefreshNotificationsAsync(generateAlerts: true);
        _notificationService.NotificationsChanged += OnNotificationsChanged;

        // The timers start first, and the steps after them run one at a time because each awaits
        // the previous one. The first timer ticks come 2 and 5 minutes after load.
        Loaded += async (_, _) =>
        {
            _accessTimer.Start();
            _notificationTimer.Start();
            await ApplySavedThemeAsync();
            await RevalidateCommercialModeAsync();
            await RefreshNotificationsAsync(generateAlerts: true);
            await CreateAutomaticBackupIfDueAsync();
        };
        // Stopping the timers and removing the handler keeps the shared notification service and
        // the timers from calling back into a window that has closed.
        Closed += (_, _) =>
        {
            _accessTimer.Stop();
            _notificationTimer.Stop();
            _notificationService.NotificationsChanged -= OnNotificationsChanged;
        };
    }

    private async Task ApplySavedThemeAsync()
    {
        try
        {
            // The loaded configuration is not read here; the call only has to finish before the
            // theme is applied. A failure is written to the critical log and the window keeps its
            // current look.
            await _configuracionService.ObtenerConfiguracionAsync();
            AppThemeManager.Apply(false, this);
        }
        catch (Exception exception)
        {
            App.WriteCriticalLog(exception, "MainWindow/ApplySavedTheme");
        }
    }

    private async Task CreateAutomaticBackupIfDueAsync()
    {
        try
        {
            var backup = await _databaseMaintenanceService.CreateAutomaticBackupIfDueAsync();
            // A null result means no backup was due, and nothing is logged; otherwise the log
            // records the backup file name and its SHA-256 value.
            if (backup is not null)
            {
                App.WriteOperationalLog("BackupAutomatico", $"Backup verificado: {Path.GetFileName(backup.BackupPath)} | SHA-256: {backup.Sha256}");
            }
        }
        catch (Exception exception)
        {
            // Backup failures are logged only, so an error here never blocks the window from
            // opening.
            App.WriteCriticalLog(exception, "AutomaticBackup");
        }
    }

    private void RefreshSessionIdentity()
    {
        // Falls back to the login name when the full name is empty or whitespace.
        TxtSesionNombre.Text = string.IsNullOrWhiteSpace(_session.NombreCompleto)
            ? _session.UsuarioLogin
            : _session.NombreCompleto;
        // Role label priority: a master account shows its own label, then the first role in the
        // session, then generic text when there are no roles.
        TxtSesionRol.Text = _session.EsCuentaMaestra ? "Cuenta maestra" : _session.Roles.FirstOrDefault() ?? "Usuario autorizado";
        TxtEncabezadoUsuario.Text = $"Sesión de {TxtSesionNombre.Text}";
    }

    /// <summary>
    /// Handler for changes raised by the shared notification service; it only recounts unread items
    /// and does not regenerate alerts. Being async void, it relies on RefreshNotificationsAsync to
    /// catch its own errors.
    /// </summary>
    private async void OnNotificationsChanged(object? sender, EventArgs e)
    {
        await RefreshNotificationsAsync(generateAlerts: false);
    }

    private async Task RefreshNotificationsAsync(bool generateAlerts)
    {
        // Also skips the refresh after logout has cleared the session.
        if (_checkingNotifications || !_session.IsAuthenticated)
        {
            return;
        }
        _checkingNotifications = true;
        try
        {
            // A new scope on each call gives fresh scoped service instances, which are disposed
            // when the method returns, instead of the instances injected into this window.
            using var scope = _scopeFactory.CreateScope();
            var operationalAlerts = scope.ServiceProvider.GetRequiredService<OperationalAlertService>();
            var notificationService = scope.ServiceProvider.GetRequiredService<NotificationService>();
            if (generateAlerts)
            {
                await operationalAlerts.RefreshAsync();
            }
            var unread = await notificationService.CountUnreadAsync();
            // Badge text is capped: 150 unread shows "99+", 7 shows "7", and 0 collapses the
            // badge.
            TxtNotificacionesNoLeidas.Text = unread > 99 ? "99+" : unread.ToString(System.Globalization.CultureInfo.CurrentCulture);
            BdNotificacionesNoLeidas.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (ReadOnlyModeException)
        {
            // In read-only mode, alert generation throws this exception; the badge is still
            // updated by counting unread items without generating alerts.
            await RefreshUnreadNotificationBadgeAsync();
        }
        catch (Exception exception)
        {
            App.WriteCriticalLog(exception, "NotificationRefresh");
        }
        finally
        {
            // Reset in finally so one failed refresh does not block every later one.
            _checkingNotifications = false;
        }
    }

    /// <summary>
    /// Same counting and badge logic as RefreshNotificationsAsync, without alert generation, the
    /// reentrancy flag or error handling of its own.
    /// </summary>
    private async Task RefreshUnreadNotificationBadgeAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var notificationService = scope.ServiceProvider.GetRequiredService<NotificationService>();
        var unread = await notificationService.CountUnreadAsync();
        TxtNotificacionesNoLeidas.Text = unread > 99 ? "99+" : unread.ToString(System.Globalization.CultureInfo.CurrentCulture);
        BdNotificacionesNoLeidas.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RefreshCommercialMode()
    {
        // Banner and title are both driven from _writeGuard.IsReadOnly, so each call brings them
        // into line with the guard's current state.
        ReadOnlyBanner.Visibility = _writeGuard.IsReadOnly ? Visibility.Visible : Visibility.Collapsed;
        Title = _writeGuard.IsReadOnly
            ? "PRIBEREN Enterprise — MODO DE SÓLO LECTURA"
            : "PRIBEREN Enterprise";
    }

    private async void ActivateLicense_Click(object sender, RoutedEventArgs e)
    {
        // The banner and title are redrawn only after the activation window has finished.
        await App.ShowActivationWindowAsync(this);
        RefreshCommercialMode();
    }

    private async Task RevalidateCommercialModeAsync()
    {
        if (_checkingAccess)
        {
            return;
        }
        _checkingAccess = true;
        try
        {
            // Errors are logged and the banner is left as it was; the next 2-minute tick tries
            // again.
            await _accessService.EvaluateAsync();
            RefreshCommercialMode();
        }
        catch (Exception exception)
        {
            App.WriteCriticalLog(exception, "CommercialModeRevalidation");
        }
        finally
        {
            _checkingAccess = false;
        }
    }

    private void AplicarPermisosAlMenu()
    {
        // Dashboard has no permission code and is always shown. Collapsed buttons take no space in
        // the menu, but each click handler still checks again through Autorizar.
        BtnDashboard.Visibility = Visibility.Visible;
        BtnEstudiantes.Visibility = Visibilidad("ESTUDIANTES_ADMIN");
        BtnTutores.Visibility = Visibilidad("TUTORES_ADMIN");
        BtnDocentes.Visibility = Visibilidad("DOCENTES_ADMIN");
        BtnConfigAcademica.Visibility = Visibilidad("ACADEMICO_CONFIG_ADMIN");
        BtnGestionAcademica.Visibility = Visibilidad("ACADEMICO_GESTION_ADMIN");
        BtnInscripciones.Visibility = Visibilidad("INSCRIPCIONES_ADMIN");
        BtnAsistencia.Visibility = Visibilidad("ASISTENCIA_ADMIN");
        BtnCalificaciones.Visibility = Visibilidad("CALIFICACIONES_ADMIN");
        BtnFinanzas.Visibility = Visibilidad("FINANZAS_ADMIN");
        BtnBiblioteca.Visibility = Visibilidad("BIBLIOTECA_ADMIN");
        BtnEnfermeria.Visibility = Visibilidad("ENFERMERIA_ADMIN");
        BtnTransporte.Visibility = Visibilidad("TRANSPORTE_ADMIN");
        BtnRRHH.Visibility = Visibilidad("RRHH_ADMIN");
        BtnReportes.Visibility = Visibilidad("REPORTES_VER");
        BtnNomina.Visibility = Visibilidad("NOMINA_ADMIN");
        BtnSeguridad.Visibility = Visibilidad("SEGURIDAD_ADMIN");
        BtnConfiguracion.Visibility = Visibilidad("CONFIGURACION_ADMIN");
    }

    private Visibility Visibilidad(string permissionCode)
    {
        // Collapsed is used rather than Hidden, so buttons the user cannot use leave no gap in the
        // menu.
        return _permissions.HasPermission(permissionCode) ? Visibility.Visible : Visibility.Collapsed;
    }

    private bool Autorizar(string permissionCode)
    {
        // Returns false after showing a warning, so the calling handler just returns without
        // opening anything.
        if (_permissions.HasPermission(permissionCode))
        {
            return true;
        }

        MessageBox.Show(
            "Su cuenta no tiene permiso para realizar esta operación.",
            "Acceso denegado",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return false;
    }

    private void CargarPagina(Page page)
    {
        // The page's own elements are themed when it finishes loading, and the window root is
        // themed again right away.
        page.Loaded += (_, _) => AppThemeManager.ApplyToRoot(page);
        MainFrame.Navigate(page);
        AppThemeManager.ApplyToRoot(this);
    }

    private void AbrirVentana(Window window)
    {
        // ShowDialog blocks until the window closes, so a caller's code after AbrirVentana runs
        // only once the dialog is gone. Setting Owner keeps the dialog tied to this window.
        window.Owner = this;
        AppThemeManager.PrepareWindow(window);
        window.ShowDialog();
    }

    private void BtnToggleMenu_Click(object sender, RoutedEventArgs e)
    {
        // Flip first, then apply the layout for the new state; expanded and compact set the same
        // properties to different values.
        _menuExpandido = !_menuExpandido;

        if (_menuExpandido)
        {
            SidebarColumn.Width = new GridLength(SidebarExpandedWidth);
            BtnToggleMenu.Content = "<";
            SidebarContentGrid.Margin = new Thickness(8);
            BrandCard.Padding = new Thickness(8);
            BrandCard.CornerRadius = new CornerRadius(22);
            LogoStack.Margin = new Thickness(0, 0, 32, 0);
            ImgLogo.Width = 128;
            ImgLogo.Height = 72;
            ImgLogo.HorizontalAlignment = HorizontalAlignment.Left;
            BtnToggleMenu.Width = 30;
            BtnToggleMenu.Height = 30;
            BtnToggleMenu.HorizontalAlignment = HorizontalAlignment.Right;
            BtnToggleMenu.VerticalAlignment = VerticalAlignment.Center;
            TxtBrandDescription.Visibility = Visibility.Visible;
            TxtGrupoPrincipal.Visibility = Visibility.Visible;
            TxtGrupoModulos.Visibility = Visibility.Visible;
            FooterPanel.Visibility = Visibility.Visible;
            BtnCerrarSesion.Visibility = Visibility.Visible;
            // Labels and chevrons are restored last, after the sizes and group headings, so the
            // full menu comes back together.
            RestaurarTextoMenu();
        }
        else
        {
            SidebarColumn.Width = new GridLength(SidebarCompactWidth);
            BtnToggleMenu.Content = ">";
            SidebarContentGrid.Margin = new Thickness(6);
            BrandCard.Padding = new Thickness(6);
            BrandCard.CornerRadius = new CornerRadius(16);
            LogoStack.Margin = new Thickness(0);
            ImgLogo.Width = 40;
            ImgLogo.Height = 32;
            ImgLogo.HorizontalAlignment = HorizontalAlignment.Center;
            BtnToggleMenu.Width = 38;
            BtnToggleMenu.Height = 30;
            BtnToggleMenu.HorizontalAlignment = HorizontalAlignment.Center;
            BtnToggleMenu.VerticalAlignment = VerticalAlignment.Bottom;
            TxtBrandDescription.Visibility = Visibility.Collapsed;
            TxtGrupoPrincipal.Visibility = Visibility.Collapsed;
            TxtGrupoModulos.Visibility = Visibility.Collapsed;
            FooterPanel.Visibility = Visibility.Collapsed;
            BtnCerrarSesion.Visibility = Visibility.Collapsed;
            // In compact mode only the menu icons stay, because labels, chevrons, group headings,
            // footer and logout button are all collapsed.
            CompactarTextoMenu();
        }
    }

    /// <summary>
    /// Hides labels and chevrons together; RestaurarTextoMenu is its exact reverse.
    /// </summary>
    private void CompactarTextoMenu()
    {
        OcultarTextosMenu();
        EstablecerVisibilidadChevrones(Visibility.Collapsed);
    }

    private void RestaurarTextoMenu()
    {
        MostrarTextosMenu();
        EstablecerVisibilidadChevrones(Visibility.Visible);
    }

    private void MostrarTextosMenu()
    {
        TxtDashboard.Visibility = Visibility.Visible;
        TxtEstudiantes.Visibility = Visibility.Visible;
        TxtTutores.Visibility = Visibility.Visible;
        TxtDocentes.Visibility = Visibility.Visible;
        TxtConfigAcademica.Visibility = Visibility.Visible;
        TxtGestionAcademica.Visibility = Visibility.Visible;
        TxtInscripciones.Visibility = Visibility.Visible;
        TxtAsistencia.Visibility = Visibility.Visible;
        TxtCalificaciones.Visibility = Visibility.Visible;
        TxtFinanzas.Visibility = Visibility.Visible;
        TxtBiblioteca.Visibility = Visibility.Visible;
        TxtEnfermeria.Visibility = Visibility.Visible;
        TxtTransporte.Visibility = Visibility.Visible;
        TxtRRHH.Visibility = Visibility.Visible;
        TxtReportes.Visibility = Visibility.Visible;
        TxtSeguridad.Visibility = Visibility.Visible;
        TxtNomina.Visibility = Visibility.Visible;
        TxtConfiguracion.Visibility = Visibility.Visible;
    }

    private void OcultarTextosMenu()
    {
        TxtDashboard.Visibility = Visibility.Collapsed;
        TxtEstudiantes.Visibility = Visibility.Collapsed;
        TxtTutores.Visibility = Visibility.Collapsed;
        TxtDocentes.Visibility = Visibility.Collapsed;
        TxtConfigAcademica.Visibility = Visibility.Collapsed;
        TxtGestionAcademica.Visibility = Visibility.Collapsed;
        TxtInscripciones.Visibility = Visibility.Collapsed;
        TxtAsistencia.Visibility = Visibility.Collapsed;
        TxtCalificaciones.Visibility = Visibility.Collapsed;
        TxtFinanzas.Visibility = Visibility.Collapsed;
        TxtBiblioteca.Visibility = Visibility.Collapsed;
        TxtEnfermeria.Visibility = Visibility.Collapsed;
        TxtTransporte.Visibility = Visibility.Collapsed;
        TxtRRHH.Visibility = Visibility.Collapsed;
        TxtReportes.Visibility = Visibility.Collapsed;
        TxtSeguridad.Visibility = Visibility.Collapsed;
        TxtNomina.Visibility = Visibility.Collapsed;
        TxtConfiguracion.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// One visibility value is applied to all 18 chevrons, matching the 18 labels handled by the
    /// two methods above.
    /// </summary>
    private void EstablecerVisibilidadChevrones(Visibility visibility)
    {
        ChvDashboard.Visibility = visibility;
        ChvEstudiantes.Visibility = visibility;
        ChvTutores.Visibility = visibility;
        ChvDocentes.Visibility = visibility;
        ChvConfigAcademica.Visibility = visibility;
        ChvGestionAcademica.Visibility = visibility;
        ChvInscripciones.Visibility = visibility;
        ChvAsistencia.Visibility = visibility;
        ChvCalificaciones.Visibility = visibility;
        ChvFinanzas.Visibility = visibility;
        ChvBiblioteca.Visibility = visibility;
        ChvEnfermeria.Visibility = visibility;
        ChvTransporte.Visibility = visibility;
        ChvRRHH.Visibility = visibility;
        ChvReportes.Visibility = visibility;
        ChvSeguridad.Visibility = visibility;
        ChvNomina.Visibility = visibility;
        ChvConfiguracion.Visibility = visibility;
    }

    private void Dashboard_Click(object sender, RoutedEventArgs e)
    {
        // Navigates without a permission check, matching the always-visible dashboard button.
        CargarPagina(new DashboardPage());
    }

    private void Estudiantes_Click(object sender, RoutedEventArgs e)
    {
        if (!Autorizar("ESTUDIANTES_ADMIN"))
        {
            return;
        }

        // Modules either open as modal windows through AbrirVentana or load into the main frame
        // through CargarPagina; each handler checks the same permission code that controls its
        // button's visibility.
        AbrirVentana(new EstudiantesWindow());
    }

    private void Tutores_Click(object sender, RoutedEventArgs e)
    {
        if (!Autorizar("TUTORES_ADMIN"))
        {
            return;
        }

        // Tutors, teachers, HR, payroll, security and configuration load as pages in the frame
        // instead of opening as dialogs.
        CargarPagina(new TutoresPage());
    }

    private void Docentes_Click(object sender, RoutedEventArgs e)
    {
        if (!Autorizar("DOCENTES_ADMIN"))
        {
            return;
        }

        CargarPagina(new DocentesPage());
    }

    private void ConfigAcademica_Click(object sender, RoutedEventArgs e)
    {
        if (!Autorizar("ACADEMICO_CONFIG_ADMIN"))
        {
            return;
        }

        AbrirVentana(new ConfiguracionAcademicaWindow());
    }

    private void GestionAcademica_Click(object sender, RoutedEventArgs e)
    {
        if (!Autorizar("ACADEMICO_GESTION_ADMIN"))
        {
            return;
        }

        AbrirVentana(new GestionAcademicaWindow());
    }

    private void Inscripciones_Click(object sender, RoutedEventArgs e)
    {
        if (!Autorizar("INSCRIPCIONES_ADMIN"))
        {
            return;
        }

        AbrirVentana(new InscripcionesWindow());
    }

    private void Asistencia_Click(object sender, RoutedEventArgs e)
    {
        if (!Autorizar("ASISTENCIA_ADMIN"))
        {
            return;
        }

        AbrirVentana(new AsistenciaWindow());
    }

    private void Calificaciones_Click(object sender, RoutedEventArgs e)
    {
        if (!Autorizar("CALIFICACIONES_ADMIN"))
        {
            return;
        }

        AbrirVentana(new CalificacionesWindow());
    }

    private void Finanzas_Click(object sender, RoutedEventArgs e)
    {
        if (!Autorizar("FINANZAS_ADMIN"))
        {
            return;
        }

        AbrirVentana(new FinanzasWindow());
    }

    private void Biblioteca_Click(object sender, RoutedEventArgs e)
    {
        if (!Autorizar("BIBLIOTECA_ADMIN"))
        {
            return;
        }

        AbrirVentana(new BibliotecaWindow());
    }

    private void Enfermeria_Click(object sender, RoutedEventArgs e)
    {
        if (!Autorizar("ENFERMERIA_ADMIN"))
        {
            return;
        }

        AbrirVentana(new EnfermeriaWindow());
    }

    private void Transporte_Click(object sender, RoutedEventArgs e)
    {
        if (!Autorizar("TRANSPORTE_ADMIN"))
        {
            return;
        }

        AbrirVentana(new TransporteWindow());
    }

    private void RRHH_Click(object sender, RoutedEventArgs e)
    {
        if (!Autorizar("RRHH_ADMIN"))
        {
            return;
        }

        CargarPagina(new RRHHPage());
    }

    private void Reportes_Click(object sender, RoutedEventArgs e)
    {
        if (!Autorizar("REPORTES_VER"))
        {
            return;
        }

        // Reports use REPORTES_VER rather than an _ADMIN code, the same code that shows or hides
        // the button.
        AbrirVentana(new ReportesWindow());
    }

    private void Nomina_Click(object sender, RoutedEventArgs e)
    {
        if (!Autorizar("NOMINA_ADMIN"))
        {
            return;
        }

        CargarPagina(new NominaPage());
    }

    private void BtnSeguridad_Click(object sender, RoutedEventArgs e)
    {
        if (!Autorizar("SEGURIDAD_ADMIN"))
        {
            return;
        }

        CargarPagina(new SeguridadPage());
    }

    private void Configuracion_Click(object sender, RoutedEventArgs e)
    {
        if (!Autorizar("CONFIGURACION_ADMIN"))
        {
            return;
        }

        CargarPagina(new ConfiguracionPage());
    }

    private async void BtnNotificaciones_Click(object sender, RoutedEventArgs e)
    {
        // Both timers are paused because timer ticks can still fire while a modal dialog is open;
        // this keeps background refreshes from running alongside the notification center.
        _accessTimer.Stop();
        _notificationTimer.Stop();
        try
        {
            // The window receives the shared notification service injected into this window, not a
            // scoped one.
            var window = new NotificationCenterWindow(_notificationService);
            AbrirVentana(window);
            // Runs only after the dialog closes, so the badge reflects what was read or dismissed
            // there.
            await RefreshNotificationsAsync(generateAlerts: false);
        }
        finally
        {
            // Timers restart only while this window is still loaded; if it has closed meanwhile,
            // the Closed handler has already stopped them for good.
            if (IsLoaded)
            {
                _accessTimer.Start();
                _notificationTimer.Start();
            }
        }
    }

    private void CerrarSesion_Click(object sender, RoutedEventArgs e)
    {
        var respuesta = MessageBox.Show(
            "¿Deseas cerrar sesión?",
            "PRIBEREN Enterprise",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (respuesta != MessageBoxResult.Yes)
        {
            return;
        }

        // Clearing the session makes any refresh still pending return early at its IsAuthenticated
        // check.
        _session.Clear();
        var loginWindow = App.CreateLoginWindow();
        // The login window becomes the application's main window before this one closes, so it
        // stays as the main window once this one is gone.
        Application.Current.MainWindow = loginWindow;
        loginWindow.Show();
        Close();
    }
}
