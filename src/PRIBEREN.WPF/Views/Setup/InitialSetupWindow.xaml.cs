/*
 * Gathers the institution, administrator, username, email and two password fields and, once the
 * acceptance box is checked, hands them to the installation service to finish setup. On success
 * the recovery-code dialog opens modally over this window, and this window closes with a true
 * dialog result only after that dialog returns. An InvalidOperationException shows its own message
 * in the status text, while any other failure gets a generic prefix.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PRIBEREN.Data;
using PRIBEREN.Services;
using Microsoft.EntityFrameworkCore;

namespace PRIBEREN.WPF.Views.Setup;

public partial class InitialSetupWindow : Window
{
    private readonly InstallationService _installation;
    /// <summary>
    /// Set while setup is awaited, together with disabling the button, so a second click cannot
    /// start a second setup.
    /// </summary>
    private bool _saving;

    public InitialSetupWindow(InstallationService installation)
    {
        _installation = installation;
        InitializeComponent();
        Loaded += (_, _) => TxtInstitution.Focus();
    }

    private async void BtnComplete_Click(object sender, RoutedEventArgs e)
    {
        if (_saving)
            return;

        if (ChkAccept.IsChecked != true)
        {
            TxtStatus.Text = "Debe confirmar el inicio de la prueba integral.";
            return;
        }

        _saving = true;
        BtnComplete.IsEnabled = false;
        TxtStatus.Text = "Creando la instalación segura...";

        try
        {
            var result = await _installation.CompleteSetupAsync(new InitialSetupRequest(
                TxtInstitution.Text,
                TxtAdministratorName.Text,
                TxtUserName.Text,
                TxtEmail.Text,
                PwdPassword.Password,
                PwdConfirmation.Password));

            var recovery = new RecoveryCodeWindow(result.RecoveryCode, result.TrialExpiresAtUtc)
            {
                Owner = this
            };
            recovery.ShowDialog();
            // Reached only after the modal recovery dialog has returned.
            DialogResult = true;
            Close();
        }
        catch (InvalidOperationException ex)
        {
            TxtStatus.Text = ex.Message;
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "No fue posible completar la configuración. " + App.UserSafeError(ex, "InitialSetup");
        }
        finally
        {
            _saving = false;
            BtnComplete.IsEnabled = true;
        }
    }
}
