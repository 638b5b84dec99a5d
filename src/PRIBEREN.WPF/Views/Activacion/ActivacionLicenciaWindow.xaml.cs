/*
 * Shows a licence activation dialog with this PC's equipment ID and the message from an earlier
 * activation check, then activates a pasted serial through LicenciaService. On success it sets
 * ActivacionCorrecta, shows the expiry date and closes with DialogResult true. Failures and
 * exceptions keep the window open and show the reason in the status text. Leaving closes with
 * DialogResult false.
 */
using System;
using System.Windows;
using PRIBEREN.Services;

namespace PRIBEREN.WPF.Views.Activacion;

public partial class ActivacionLicenciaWindow : Window
{
    private readonly LicenciaService _licenciaService;
    private readonly EstadoActivacionDto _estado;
    public bool ActivacionCorrecta { get; private set; }

    public ActivacionLicenciaWindow(EstadoActivacionDto estado, LicenciaService licenciaService)
    {
        InitializeComponent();
        _estado = estado;
        _licenciaService = licenciaService;
        TxtVersion.Text = $"PRIBEREN Producción {typeof(App).Assembly.GetName().Version?.Major}.{typeof(App).Assembly.GetName().Version?.Minor}.{typeof(App).Assembly.GetName().Version?.Build}";
        // If the state carries no equipment ID, the ID is read from this PC, so the copy button
        // and status text still show one.
        TxtEquipoId.Text = string.IsNullOrWhiteSpace(estado.EquipoId) ? LicenciaService.ObtenerEquipoIdActual() : estado.EquipoId;
        TxtMensaje.Text = string.IsNullOrWhiteSpace(estado.Mensaje) ? "La licencia actual no existe, esta vencida o no pertenece a este equipo." : estado.Mensaje;
        TxtEstado.Text = $"Este ID identifica esta PC: {TxtEquipoId.Text}. Genere la licencia en WELNETIX BIOS License Manager y pegue aquí el serial corto.";
        TxtSerial.Focus();
    }

    private async void BtnActivar_Click(object sender, RoutedEventArgs e)
    {
        // Blocks a second activation while the await is pending; the finally block turns the
        // button back on after failures and exceptions.
        BtnActivar.IsEnabled = false;
        try
        {
            var resultado = await _licenciaService.ActivarLicenciaAsync(TxtSerial.Text);
            if (!resultado.Correcta)
            {
                TxtEstado.Text = $"[{resultado.Codigo}] {resultado.Mensaje}";
                return;
            }

            // Set before closing so the caller can read it once the dialog returns.
            ActivacionCorrecta = true;
            TxtEstado.Text = $"{resultado.Mensaje} Vigente hasta {resultado.FechaExpiracion:dd/MM/yyyy}.";
            MessageBox.Show(TxtEstado.Text, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            TxtEstado.Text = "No se pudo activar la licencia. " + App.UserSafeError(ex, "Operation");
        }
        finally
        {
            BtnActivar.IsEnabled = true;
        }
    }

    private void BtnCopiarEquipo_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(TxtEquipoId.Text);
        TxtEstado.Text = "ID de equipo copiado al portapapeles.";
    }

    private void BtnSalir_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
