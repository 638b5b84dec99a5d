/*
 * Recovers the administrator account. The window sends the email, recovery code and new password
 * pair to InstallationService, then reports the recovered user name. It reads the trial expiry
 * from the installation state and shows it with the newly issued recovery code in
 * RecoveryCodeWindow. It then closes with DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PRIBEREN.Services;
using PRIBEREN.WPF.Views.Setup;

namespace PRIBEREN.WPF.Views.Login;

public partial class RecoveryAccessWindow : Window
{
    private readonly InstallationService _installation;

    public RecoveryAccessWindow(InstallationService installation)
    {
        _installation = installation;
        InitializeComponent();
    }

    private async void Recover_Click(object sender, RoutedEventArgs e)
    {
        BtnRecover.IsEnabled = false;
        try
        {
            var result = await _installation.RecoverAdministratorAsync(
                TxtEmail.Text,
                TxtRecoveryCode.Text,
                PwdNew.Password,
                PwdConfirm.Password);

            MessageBox.Show(
                "La contraseña fue restablecida. Su usuario es: " + result.UserName + ".\n\nPRIBEREN generará ahora un código nuevo; el código anterior dejó de funcionar.",
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // State is read after recovery so the code dialog can show the trial expiry.
            var state = await _installation.GetStateAsync();
            new RecoveryCodeWindow(result.NewRecoveryCode, state.TrialExpiresAtUtc) { Owner = this }.ShowDialog();
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // InvalidOperationException messages are shown directly; other exceptions go through
            // App.UserSafeError with the AccountRecovery context, and the button is re-enabled in
            // finally either way.
            TxtStatus.Text = ex is InvalidOperationException ? ex.Message : "No fue posible recuperar la cuenta. " + App.UserSafeError(ex, "AccountRecovery");
        }
        finally
        {
            BtnRecover.IsEnabled = true;
        }
    }
}
