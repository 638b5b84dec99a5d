/*
 * Checks whether a release candidate is ready for a pilot. The user picks a release-validation
 * JSON report and an installer EXE, PilotReadinessService evaluates them, and the window shows the
 * checks and counts. A successful evaluation is kept in _report and can be exported as a ZIP
 * evidence package. The _busy flag and SetButtonsEnabled stop evaluation and export from
 * overlapping, and export stays disabled until a report exists.
 */
using PRIBEREN.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace PRIBEREN.WPF.Views.Configuracion
{
    public partial class PilotReadinessWindow : Window
    {
        /// <summary>
        /// Taken from App.CurrentServices in the constructor; GetRequiredService throws if the
        /// service is not registered.
        /// </summary>
        private readonly PilotReadinessService _pilotService;
        /// <summary>
        /// Bound to DgChecks; cleared when each evaluation starts and refilled from the report.
        /// </summary>
        private readonly ObservableCollection<PilotReadinessCheck> _checks = new();
        /// <summary>
        /// Null until an evaluation succeeds and reset to null when one fails, which disables
        /// export.
        /// </summary>
        private PilotReadinessReport? _report;
        /// <summary>
        /// True while an evaluation or export awaits; the async void handlers return early so a
        /// repeated click cannot start overlapping work.
        /// </summary>
        private bool _busy;

        public PilotReadinessWindow()
        {
            InitializeComponent();
            _pilotService = App.CurrentServices.GetRequiredService<PilotReadinessService>();
            DgChecks.ItemsSource = _checks;
        }

        /// <summary>
        /// The dialog only fills the path box; nothing is read until the evaluation runs.
        /// </summary>
        private void BtnSelectRelease_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Seleccionar informe JSON de PRIBEREN.ReleaseValidation",
                Filter = "Informe JSON (*.json)|*.json|Todos los archivos|*.*",
                CheckFileExists = true
            };
            if (dialog.ShowDialog() == true)
            {
                TxtReleaseEvidence.Text = dialog.FileName;
            }
        }

        private void BtnSelectInstaller_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Seleccionar instalador candidato de PRIBEREN",
                Filter = "Ejecutable de instalación (*.exe)|*.exe|Todos los archivos|*.*",
                CheckFileExists = true
            };
            if (dialog.ShowDialog() == true)
            {
                TxtInstaller.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// async void matches the event handler signature; the work itself is in
        /// ExecutePilotGateAsync.
        /// </summary>
        private async void BtnEjecutar_Click(object sender, RoutedEventArgs e)
        {
            await ExecutePilotGateAsync();
        }

        private async Task ExecutePilotGateAsync()
        {
            if (_busy)
            {
                return;
            }
            // Both paths must be non-blank here; whether the files exist is left to the service.
            if (string.IsNullOrWhiteSpace(TxtReleaseEvidence.Text) || string.IsNullOrWhiteSpace(TxtInstaller.Text))
            {
                MessageBox.Show("Seleccione el informe JSON de liberación y el instalador EXE candidato.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Busy state and disabled buttons are set before the await, so a second click during
            // the run finds _busy set.
            _busy = true;
            SetButtonsEnabled(false);
            TxtResultado.Text = "EVALUANDO EVIDENCIAS...";
            TxtResultado.Foreground = Brushes.DodgerBlue;
            // Earlier checks are removed first, so a failed run leaves the grid empty.
            _checks.Clear();

            try
            {
                var report = await _pilotService.RunAsync(TxtReleaseEvidence.Text, TxtInstaller.Text);
                _report = report;
                foreach (var check in _report.Checks)
                {
                    _checks.Add(check);
                }

                TxtAprobados.Text = _report.PassedCount.ToString(System.Globalization.CultureInfo.CurrentCulture);
                TxtAdvertencias.Text = _report.WarningCount.ToString(System.Globalization.CultureInfo.CurrentCulture);
                TxtFallos.Text = _report.FailedCount.ToString(System.Globalization.CultureInfo.CurrentCulture);
                TxtResultado.Text = _report.ResultText;
                TxtResultado.Foreground = _report.IsPilotReady ? Brushes.ForestGreen : Brushes.Firebrick;
                MessageBox.Show(
                    _report.IsPilotReady
                        ? "Las puertas automáticas del piloto fueron aprobadas. Genere el expediente y continúe con la instalación controlada en la institución."
                        : "El piloto continúa bloqueado. Corrija los controles fallidos, regenere las evidencias y repita la evaluación.",
                    "PRIBEREN Enterprise",
                    MessageBoxButton.OK,
                    _report.IsPilotReady ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // Dropping the report makes SetButtonsEnabled in finally keep export disabled.
                _report = null;
                TxtResultado.Text = "EVALUACIÓN INTERRUMPIDA";
                TxtResultado.Foreground = Brushes.Firebrick;
                MessageBox.Show("No se pudo evaluar la preparación del piloto.\n\n" + App.UserSafeError(ex, "PilotReadiness"), "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success and on failure, so the window is never left locked.
                _busy = false;
                SetButtonsEnabled(true);
            }
        }

        private async void BtnExportar_Click(object sender, RoutedEventArgs e)
        {
            if (_report is null || _busy)
            {
                return;
            }

            // A year-month-day_hour-minute stamp in invariant culture keeps the suggested file
            // name free of culture-specific digits or separators.
            var fileName = DateTime.Now.ToString("yyyyMMdd_HHmm", System.Globalization.CultureInfo.InvariantCulture);
            var dialog = new SaveFileDialog
            {
                Title = "Guardar expediente técnico del piloto",
                Filter = "Paquete ZIP (*.zip)|*.zip",
                FileName = $"PRIBEREN_Pilot_1.26.2_{fileName}.zip",
                AddExtension = true,
                DefaultExt = ".zip"
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            _busy = true;
            SetButtonsEnabled(false);
            try
            {
                // Passes the kept report, the current path texts and the chosen destination; the
                // result supplies the package, hash file, SHA-256 and file count shown below.
                var result = await _pilotService.ExportPackageAsync(_report, TxtReleaseEvidence.Text, TxtInstaller.Text, dialog.FileName);
                MessageBox.Show(
                    $"Expediente técnico generado correctamente.\n\nPaquete: {result.PackagePath}\nComprobación: {result.HashPath}\nSHA-256: {result.Sha256}\nArchivos: {result.IncludedFiles.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
                    "PRIBEREN Enterprise",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo generar el expediente del piloto.\n\n" + App.UserSafeError(ex, "PilotPackage"), "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _busy = false;
                SetButtonsEnabled(true);
            }
        }

        private void SetButtonsEnabled(bool enabled)
        {
            BtnEjecutar.IsEnabled = enabled;
            // Export needs both: not busy and a report from a successful evaluation.
            BtnExportar.IsEnabled = enabled && _report is not null;
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
