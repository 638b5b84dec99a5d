/*
 * Shows a newly issued recovery code and the trial expiry, converted from UTC to local time, and
 * refuses to close until the user confirms saving it. The Closing handler cancels every close,
 * including the title-bar button, while _acknowledged is false.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PRIBEREN.WPF.Views.Setup;

public partial class RecoveryCodeWindow : Window
{
    private bool _acknowledged;

    public RecoveryCodeWindow(string recoveryCode, DateTime trialExpiresAtUtc)
    {
        InitializeComponent();
        TxtCode.Text = recoveryCode;
        TxtExpiration.Text = $"Prueba integral vigente hasta {trialExpiresAtUtc.ToLocalTime():dd/MM/yyyy HH:mm}.";
        Closing += (_, e) =>
        {
            if (!_acknowledged)
            {
                e.Cancel = true;
                MessageBox.Show("Debe guardar y confirmar el código antes de continuar.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };
    }

    private void Copy_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(TxtCode.Text);

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        if (ChkSaved.IsChecked != true)
        {
            MessageBox.Show("Confirme que guardó el código antes de continuar.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Must be set before Close, or the Closing handler would cancel this close too.
        _acknowledged = true;
        DialogResult = true;
        Close();
    }
}
