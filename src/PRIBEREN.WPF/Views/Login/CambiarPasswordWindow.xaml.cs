/*
 * Completes a required password change. The caller passes in a user id and ticket, and the save
 * button sends them with the new password and its confirmation to the authentication service. On
 * success the returned user is exposed through AuthenticatedUser and the dialog closes with
 * DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PRIBEREN.Services;

namespace PRIBEREN.WPF.Views.Login;

public partial class CambiarPasswordWindow : Window
{
    private readonly AuthenticationService _authentication;
    private readonly int _userId;
    private readonly string _ticket;

    public CambiarPasswordWindow(AuthenticationService authentication, int userId, string ticket)
    {
        _authentication = authentication;
        _userId = userId;
        _ticket = ticket;
        InitializeComponent();
        Loaded += (_, _) => TxtNueva.Focus();
    }

    public AuthenticatedUserDto? AuthenticatedUser { get; private set; }

    private async void BtnGuardar_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while the call runs so a second click cannot submit twice;
        // finally re-enables it on every outcome.
        BtnGuardar.IsEnabled = false;
        TxtEstado.Text = string.Empty;
        try
        {
            AuthenticatedUser = await _authentication.CompleteRequiredPasswordChangeAsync(
                _userId, _ticket, TxtNueva.Password, TxtConfirmar.Password);
            DialogResult = true;
            Close();
        }
        catch (InvalidOperationException ex)
        {
            // InvalidOperationException messages are shown as-is; any other exception gets a
            // generic prefix plus the text from App.UserSafeError.
            TxtEstado.Text = ex.Message;
        }
        catch (Exception ex)
        {
            TxtEstado.Text = "No fue posible guardar la contraseña. " + App.UserSafeError(ex, "RequiredPasswordChange");
        }
        finally
        {
            BtnGuardar.IsEnabled = true;
        }
    }
}
