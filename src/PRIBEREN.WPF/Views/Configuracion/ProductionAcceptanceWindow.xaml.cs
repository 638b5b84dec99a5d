/*
 * Runs ProductionAcceptanceService's automatic controls without user input, lists each check with
 * passed, warning and failure counts, and exports the held report as JSON evidence. A _busy flag
 * stops a run and an export from overlapping. The export button is enabled only while a report is
 * held.
 */
using PRIBEREN.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace PRIBEREN.WPF.Views.Configuracion
{
    public partial class ProductionAcceptanceWindow : Window
    {
        private readonly ProductionAcceptanceService _acceptanceService;
        /// <summary>
        /// Bound to DgChecks; emptied when a run starts and refilled from the report.
        /// </summary>
        private readonly ObservableCollection<ProductionAcceptanceCheck> _checks = new();
        /// <summary>
        /// Holds the last successful report; a failed run leaves any earlier report in place.
        /// </summary>
        private ProductionAcceptanceReport? _report;
        /// <summary>
        /// Guards the async void handlers against re-entry while a run or export awaits.
        /// </summary>
        private bool _busy;

        public ProductionAcceptanceWindow()
        {
            InitializeComponent();
            _acceptanceService = App.CurrentServices.GetRequiredService<ProductionAcceptanceService>();
            DgChecks.ItemsSource = _checks;
        }

        private async void BtnEjecutar_Click(object sender, RoutedEventArgs e)
        {
            await ExecuteAcceptanceAsync();
        }

        private async Task ExecuteAcceptanceAsync()
        {
            if (_busy)
            {
                return;
            }

            // Buttons are disabled before the await, so repeated clicks cannot start a second run.
            _busy = true;
            BtnEjecutar.IsEnabled = false;
            BtnExportar.IsEnabled = false;
            TxtResultado.Text = "EJECUTANDO CONTROLES...";
            TxtResultado.Foreground = Brushes.DodgerBlue;
            _checks.Clear();

            try
            {
                var report = await _acceptanceService.RunAsync();
                _report = report;

                foreach (var check in _report.Checks)
                {
                    _checks.Add(check);
                }

                TxtAprobados.Text = _report.PassedCount.ToString(System.Globalization.CultureInfo.CurrentCulture);
                TxtAdvertencias.Text = _report.WarningCount.ToString(System.Globalization.CultureInfo.CurrentCulture);
                TxtFallos.Text = _report.FailedCount.ToString(System.Globalization.CultureInfo.CurrentCulture);
                TxtResultado.Text = _report.ResultText;
                TxtResultado.Foreground = _report.IsCandidateReady ? Brushes.ForestGreen : Brushes.Firebrick;
                BtnExportar.IsEnabled = true;
                MessageBox.Show(
                    _report.IsCandidateReady
                        ? "Los controles automáticos obligatorios fueron aprobados. Exporte la evidencia y continúe con las puertas externas de liberación."
                        : "La aceptación automática detectó controles obligatorios pendientes. Revise los fallos antes de construir el instalador.",
                    "PRIBEREN Enterprise",
                    MessageBoxButton.OK,
                    _report.IsCandidateReady ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // _report is not cleared here, so finally re-enables export for any report from an
                // earlier run even though the grid is now empty.
                TxtResultado.Text = "VALIDACIÓN INTERRUMPIDA";
                TxtResultado.Foreground = Brushes.Firebrick;
                MessageBox.Show("No se pudo completar la aceptación productiva.\n\n" + App.UserSafeError(ex, "ProductionAcceptance"), "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Restores both buttons whatever the outcome; export follows whether a report is
                // held.
                _busy = false;
                BtnEjecutar.IsEnabled = true;
                BtnExportar.IsEnabled = _report is not null;
            }
        }

        private async void BtnExportar_Click(object sender, RoutedEventArgs e)
        {
            if (_report is null || _busy)
            {
                return;
            }

            // Invariant culture keeps the timestamp in the suggested name stable across regional
            // settings.
            var fileName = DateTime.Now.ToString("yyyyMMdd_HHmm", System.Globalization.CultureInfo.InvariantCulture);
            var dialog = new SaveFileDialog
            {
                Title = "Guardar evidencia de aceptación productiva",
                Filter = "Informe JSON (*.json)|*.json",
                FileName = $"PRIBEREN_Aceptacion_1.26.2_{fileName}.json",
                AddExtension = true,
                DefaultExt = ".json"
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            _busy = true;
            BtnEjecutar.IsEnabled = false;
            BtnExportar.IsEnabled = false;

            try
            {
                // The result returned by the service gives the paths of the JSON, summary and hash
                // files and the SHA-256, which are all shown to the user.
                var result = await _acceptanceService.ExportAsync(_report, dialog.FileName);
                MessageBox.Show(
                    $"Evidencia exportada correctamente.\n\nJSON: {result.JsonPath}\nResumen: {result.SummaryPath}\nSHA-256: {result.Sha256}\nComprobación: {result.HashPath}",
                    "PRIBEREN Enterprise",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo exportar la evidencia.\n\n" + App.UserSafeError(ex, "ProductionAcceptanceExport"), "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _busy = false;
                BtnEjecutar.IsEnabled = true;
                BtnExportar.IsEnabled = _report is not null;
            }
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
