/*
 * Login window that checks the user name and password input, then authenticates through
 * AuthenticationService. A password-change-required result is routed through
 * CambiarPasswordWindow. After that it evaluates license access, starts the shared
 * CurrentUserSession and switches to a MainWindow resolved from the service provider. The
 * _authenticating flag and the disabled button guard against overlapping attempts, including the
 * Enter-key path. On load it focuses the user box and refreshes the license status label at idle
 * priority, and the activation link repeats that refresh afterwards.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PRIBEREN.Security;
using PRIBEREN.Services;
using PRIBEREN.WPF.Views.Main;
using PRIBEREN.WPF.Views.Setup;
using Microsoft.Extensions.DependencyInjection;

namespace PRIBEREN.WPF.Views.Login;

public partial class LoginWindow : Window
{
    private readonly CurrentUserSession _session;
    private readonly IServiceProvider _services;
    private readonly InstallationService _installation;
    private readonly ApplicationAccessService _accessService;
    private readonly AuthenticationService _authentication;
    /// <summary>
    /// True for the duration of one attempt; BtnEntrar_Click returns at once while it is set, which
    /// matters because TxtPassword_KeyDown calls the handler directly even when the button is
    /// disabled.
    /// </summary>
    private bool _authenticating;

    public LoginWindow(
        CurrentUserSession session,
        IServiceProvider services,
        InstallationService installation,
        ApplicationAccessService accessService,
        AuthenticationService authentication)
    {
        _session = session;
        _services = services;
        _installation = installation;
        _accessService = accessService;
        _authentication = authentication;

        InitializeComponent();
        AplicarTamanoResponsive();

        var version = typeof(App).Assembly.GetName().Version;
        // If the assembly version is null, each part interpolates as empty, giving "Versión: ..".
        TxtVersion.Text = $"Versión: {version?.Major}.{version?.Minor}.{version?.Build}";

        Loaded += (_, _) =>
        {
            EnfocarUsuario();
            // Deferring to ContextIdle lets the window render and take focus before access
            // evaluation starts; the dispatcher operation is discarded, and
            // RefreshAccessStatusAsync catches its own errors.
            _ = Dispatcher.BeginInvoke(
                new Action(async () => await RefreshAccessStatusAsync()),
                System.Windows.Threading.DispatcherPriority.ContextIdle);
        };
    }

    private void AplicarTamanoResponsive()
    {
        var workArea = SystemParameters.WorkArea;
        // Sizes to 60% of the work area, clamped between the window minimums and 1120x680, and
        // caps at 94%; e.g. a 1920x1040 work area gives 1152 clamped to 1120 wide and 624 tall
        // unless MinHeight is larger.
        Width = Math.Clamp(workArea.Width * 0.60, MinWidth, 1120);
        Height = Math.Clamp(workArea.Height * 0.60, MinHeight, 680);
        MaxWidth = workArea.Width * 0.94;
        MaxHeight = workArea.Height * 0.94;
    }

    private async void BtnEntrar_Click(object sender, RoutedEventArgs e)
    {
        if (_authenticating) return;

        // The user name is trimmed but the password is taken exactly as typed; a whitespace-only
        // user name is rejected, while the password only needs to be non-empty.
        var userName = TxtUsuario.Text.Trim();
        var password = TxtPassword.Password;

        if (string.IsNullOrWhiteSpace(userName))
        {
            MostrarValidacion("Debe ingresar el usuario.", TxtUsuario);
            return;
        }

        if (string.IsNullOrEmpty(password))
        {
            MostrarValidacion("Debe ingresar la contraseña.", TxtPassword);
            return;
        }

        _authenticating = true;
        BtnLogin.IsEnabled = false;

        try
        {
            var result = await _authentication.AuthenticateAsync(userName, password);

            // Invalid credentials clear the password and refocus it for a retry; a locked account
            // clears it without moving focus.
            if (result.Status == AuthenticationStatus.InvalidCredentials)
            {
                MessageBox.Show(result.Message, "Acceso denegado", MessageBoxButton.OK, MessageBoxImage.Error);
                TxtPassword.Clear();
                TxtPassword.Focus();
                return;
            }

            if (result.Status == AuthenticationStatus.Locked)
            {
                MessageBox.Show(result.Message, "Acceso bloqueado", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtPassword.Clear();
                return;
            }

            // For a normal success this is the final user; for PasswordChangeRequired it is
            // replaced by the user returned from the change dialog.
            var authenticatedUser = result.User;

            if (result.Status == AuthenticationStatus.PasswordChangeRequired)
            {
                // Both the user and the ticket are needed to open the change dialog; if either is
                // missing, the throw ends in the generic catch below.
                if (authenticatedUser is null || string.IsNullOrWhiteSpace(result.PasswordChangeTicket))
                    throw new InvalidOperationException("La autorización de cambio de contraseña no fue generada correctamente.");

                var changeWindow = new CambiarPasswordWindow(
                    _authentication,
                    authenticatedUser.UserId,
                    result.PasswordChangeTicket)
                {
                    Owner = this
                };

                // Closing the dialog without a completed change blocks login.
                if (changeWindow.ShowDialog() != true || changeWindow.AuthenticatedUser is null)
                {
                    MessageBox.Show(
                        "Debe cambiar la contraseña inicial antes de entrar a PRIBEREN.",
                        "Cambio obligatorio",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    TxtPassword.Clear();
                    return;
                }

                authenticatedUser = changeWindow.AuthenticatedUser;
            }

            if (authenticatedUser is null)
                throw new InvalidOperationException("La autenticación no devolvió una sesión válida.");

            var access = await _accessService.EvaluateAsync();
            // Read-only access does not block login; the user may activate a license now, after
            // which access is evaluated again.
            if (access.IsReadOnly)
            {
                var answer = MessageBox.Show(
                    access.Message + "\n\nPuede continuar en modo de sólo lectura o activar una licencia ahora. ¿Desea activar?",
                    "PRIBEREN - Modo de sólo lectura",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (answer == MessageBoxResult.Yes)
                {
                    await App.ShowActivationWindowAsync(this);
                    access = await _accessService.EvaluateAsync();
                }
            }

            // The session starts only after every check above has passed, so an early return or
            // exception leaves no session started.
            _session.Start(
                authenticatedUser.UserId,
                authenticatedUser.UserName,
                authenticatedUser.FullName,
                authenticatedUser.IsMasterAccount,
                authenticatedUser.Roles,
                authenticatedUser.Permissions);

            var mainWindow = _services.GetRequiredService<MainWindow>();
            // The resolved window becomes Application.Current.MainWindow and is shown before this
            // login window closes.
            Application.Current.MainWindow = mainWindow;
            mainWindow.Show();
            Close();
        }
        catch (Exception ex)
        {
            // The log entry carries the user name in its context tag, while the user sees only a
            // generic message.
            App.WriteCriticalLog(ex, "Login:" + userName);
            MessageBox.Show(
                "No fue posible completar el inicio de sesión. Revise el registro técnico de PRIBEREN.",
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Runs on every exit path, including the early returns, so another attempt is possible
            // afterwards.
            _authenticating = false;
            BtnLogin.IsEnabled = true;
        }
    }

    private static void MostrarValidacion(string message, IInputElement control)
    {
        MessageBox.Show(message, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        Keyboard.Focus(control);
    }

    private void TxtUsuario_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;

        TxtPassword.Focus();
        e.Handled = true;
    }

    private void TxtPassword_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;

        // Enter in the password box reuses the click handler, which applies its own
        // _authenticating guard.
        BtnEntrar_Click(sender, e);
        e.Handled = true;
    }

    private void RecoveryLink_Click(object sender, MouseButtonEventArgs e)
    {
        new RecoveryAccessWindow(_installation) { Owner = this }.ShowDialog();
    }

    private async void Activation_Click(object sender, RoutedEventArgs e)
    {
        await App.ShowActivationWindowAsync(this);
        await RefreshAccessStatusAsync();
    }

    private async Task RefreshAccessStatusAsync()
    {
        try
        {
            var access = await _accessService.EvaluateAsync();
            // Any mode other than the three listed shows the pending-installation text.
            TxtAccessStatus.Text = access.Mode switch
            {
                ApplicationAccessMode.Licensed => "Licencia: Activa",
                ApplicationAccessMode.TrialActive => $"Prueba integral: {access.TrialDaysRemaining} día(s)",
                ApplicationAccessMode.ReadOnly => "Licencia: Modo de sólo lectura",
                _ => "Instalación pendiente"
            };

            // Orange marks read-only; every other mode, including pending installation, shows
            // green.
            TxtAccessStatus.Foreground = access.IsReadOnly ? Brushes.Orange : Brushes.LimeGreen;
        }
        catch (Exception ex)
        {
            // A failure only changes the label and is logged, so the window stays usable.
            TxtAccessStatus.Text = "Estado comercial no disponible";
            App.WriteCriticalLog(ex, "LoginAccessStatus");
        }
    }

    private void EnfocarUsuario()
    {
        TxtUsuario.Focus();
        Keyboard.Focus(TxtUsuario);
        // Selecting all lets typing replace whatever text the box already holds.
        TxtUsuario.SelectAll();
    }
}
