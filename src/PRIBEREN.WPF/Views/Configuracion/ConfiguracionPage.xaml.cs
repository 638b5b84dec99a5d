/*
 * Backs the settings page: it loads the stored institution configuration and the system licence
 * list when the page loads, validates and saves the form, and runs database backup, backup
 * inspection, restore and support-bundle tasks. Field values go from the form into a new
 * Configuracion object that replaces _configuracionActual after a successful save. Licence
 * searches rebuild the grid's collection on each query. All maintenance actions go through
 * RunMaintenanceAsync, which uses a shared busy flag to allow one operation at a time and disables
 * the four maintenance buttons while it runs.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using PRIBEREN.Data.Entities;
using PRIBEREN.Services;
using PRIBEREN.WPF.Helpers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace PRIBEREN.WPF.Views.Configuracion;

public partial class ConfiguracionPage : Page
{
    /// <summary>
    /// Every service is resolved once in the constructor from App.CurrentServices, and the page
    /// holds it for its whole lifetime.
    /// </summary>
    private readonly ConfiguracionService _configuracionService;
    private readonly LicenciaService _licenciaService;
    private readonly DatabaseMaintenanceService _databaseMaintenanceService;
    private readonly SupportBundleService _supportBundleService;

    /// <summary>
    /// Null until CargarConfiguracionAsync succeeds. After that it holds the last loaded or saved
    /// settings, or the object BtnLogo_Click creates. The form builder reads ConfiguracionId and
    /// LogoPath from it, so those two values come from here rather than from the form.
    /// </summary>
    private Data.Entities.Configuracion? _configuracionActual;
    /// <summary>
    /// Each licence load replaces this collection with a new one and binds the grid to it again, so
    /// no code adds items to an existing instance.
    /// </summary>
    private System.Collections
        .ObjectModel.ObservableCollection<LicenciaSistemaDto>
        _licencias = new();
    /// <summary>
    /// Re-entrancy guard for RunMaintenanceAsync. It is set before an operation starts and cleared
    /// in its finally block.
    /// </summary>
    private bool _maintenanceBusy;

    public ConfiguracionPage()
    {
        InitializeComponent();

        // GetRequiredService throws if a service is not registered, so a missing registration
        // stops the page from being built.
        _configuracionService =
            App
                .CurrentServices
                .GetRequiredService<ConfiguracionService>();

        _licenciaService =
            App
                .CurrentServices
                .GetRequiredService<LicenciaService>();

        _databaseMaintenanceService =
            App
                .CurrentServices
                .GetRequiredService<DatabaseMaintenanceService>();

        _supportBundleService =
            App
                .CurrentServices
                .GetRequiredService<SupportBundleService>();

        // The grid is made read-only before it is bound, so licences can only be changed through
        // the copy and revoke buttons.
        DataGridHelper.ConfigurarSoloLectura(
            DgLicenciasSistema
        );

        DgLicenciasSistema.ItemsSource =
            _licencias;

        // Data is loaded on Loaded rather than in the constructor so the async calls run after the
        // page is in the visual tree. Loaded fires again each time the page re-enters the tree,
        // which reloads both data sets.
        Loaded += ConfiguracionPage_Loaded;
    }

    /// <summary>
    /// Configuration loads first and licences second. Each method catches its own exceptions, so a
    /// failed configuration load still lets the licence list load.
    /// </summary>
    private async void ConfiguracionPage_Loaded(
        object sender,
        RoutedEventArgs e)
    {
        await CargarConfiguracionAsync();

        await CargarLicenciasAsync();
    }

    private async Task CargarConfiguracionAsync()
    {
        try
        {
            // The returned entity is kept as _configuracionActual, not just copied to the
            // controls, because saving later reuses its ConfiguracionId and LogoPath.
            _configuracionActual =
                await _configuracionService
                    .ObtenerConfiguracionAsync();

            TxtNombreInstitucion.Text =
                _configuracionActual.NombreInstitucion;

            TxtRnc.Text =
                _configuracionActual.Rnc;

            TxtTelefono.Text =
                _configuracionActual.Telefono;

            TxtCorreo.Text =
                _configuracionActual.Correo;

            TxtDireccion.Text =
                _configuracionActual.Direccion;

            TxtServidorSmtp.Text =
                _configuracionActual.ServidorSmtp;

            // Formatted with the invariant culture so the box always holds plain digits, which the
            // NumberStyles.None parse on save accepts.
            TxtPuerto.Text =
                _configuracionActual
                    .PuertoSmtp
                    .ToString(CultureInfo.InvariantCulture);

            TxtUsuarioSmtp.Text =
                _configuracionActual.UsuarioSmtp;

            TxtServidor.Text =
                _configuracionActual.ServidorBd;

            TxtBaseDatos.Text =
                _configuracionActual.BaseDatos;

            TxtUsuarioBd.Text =
                _configuracionActual.UsuarioBd;

            // The dark-theme box is always shown unchecked, whatever is stored, and the form
            // builder always writes TemaOscuro as false.
            ChkTemaOscuro.IsChecked =
                false;

            ChkBackupAutomatico.IsChecked =
                _configuracionActual.BackupAutomatico;

            ChkNotificaciones.IsChecked =
                _configuracionActual.Notificaciones;

            DpInicioEscolar.SelectedDate =
                _configuracionActual.FechaInicioEscolar;

            DpFinEscolar.SelectedDate =
                _configuracionActual.FechaFinEscolar;
        }

        catch (Exception ex)
        {
            // On failure the form keeps whatever it already showed and _configuracionActual is
            // left as it was. The error text passes through App.UserSafeError with its own context
            // key.
            MessageBox.Show(
                "Error cargando configuración: " + App.UserSafeError(ex, "Configuracion/Cargar"),
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// An empty filter is passed straight to ObtenerLicenciasAsync. The search button and the
    /// search box both pass the trimmed box text.
    /// </summary>
    private async Task CargarLicenciasAsync(
        string filtro = "")
    {
        try
        {
            var licencias =
                await _licenciaService
                    .ObtenerLicenciasAsync(filtro);

            // A fresh ObservableCollection is built from the results and the grid's ItemsSource is
            // set again, because a reassigned field alone would not be seen by the grid.
            _licencias =
                new(licencias);

            DgLicenciasSistema.ItemsSource =
                _licencias;
        }

        catch (Exception ex)
        {
            // If loading fails, the grid keeps its previous collection and the user gets only a
            // warning.
            MessageBox.Show(
                "No se pudieron cargar las licencias desde PRIBEREN_DB.\n\n" + App.UserSafeError(ex, "Configuracion/Licencias"),
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private async void BtnGuardar_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Validation runs first, so the port check inside ConstruirConfiguracionDesdeFormulario
        // cannot throw here. That call sits outside the try block.
        if (!ValidarFormulario())
            return;

        var configuracion =
            ConstruirConfiguracionDesdeFormulario();

        try
        {
            await _configuracionService
                .GuardarConfiguracionAsync(
                    configuracion);

            // _configuracionActual is replaced only after the service call finishes without
            // throwing, so a failed save keeps the previously loaded values as the source of
            // ConfiguracionId and LogoPath.
            _configuracionActual =
                configuracion;

            MessageBox.Show(
                "Configuración guardada correctamente.",
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        catch (Exception ex)
        {
            MessageBox.Show(
                "Error guardando configuración: " + App.UserSafeError(ex, "Configuracion/Guardar"),
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Builds a complete entity from the form. It throws InvalidOperationException when the port
    /// text is not a whole number from 1 to 65535. NumberStyles.None rejects signs, inner spaces
    /// and separators: "587" passes, while "+587", "5 87" and "1,000" fail. Numbers too large for
    /// int also fail TryParse. When _configuracionActual is null, ConfiguracionId falls back to 1
    /// and LogoPath to an empty string. Empty date pickers fall back to today and today plus ten
    /// months. Validation blocks that case on the save path, but it can occur when the method is
    /// called from BtnLogo_Click. Password fields are written as empty strings, and
    /// FechaActualizacion uses local time.
    /// </summary>
    private Data.Entities.Configuracion ConstruirConfiguracionDesdeFormulario()
    {
        if (!int.TryParse(
            TxtPuerto.Text.Trim(),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out int puertoSmtp) ||
            puertoSmtp < 1 ||
            puertoSmtp > 65535)
        {
            throw new InvalidOperationException(
                "El puerto SMTP debe ser un número entre 1 y 65535.");
        }

        return new Data.Entities.Configuracion
        {
            ConfiguracionId =
                _configuracionActual?.ConfiguracionId ?? 1,

            NombreInstitucion =
                TxtNombreInstitucion.Text.Trim(),

            Rnc =
                TxtRnc.Text.Trim(),

            Telefono =
                TxtTelefono.Text.Trim(),

            Correo =
                TxtCorreo.Text.Trim(),

            Direccion =
                TxtDireccion.Text.Trim(),

            LogoPath =
                _configuracionActual?.LogoPath ?? string.Empty,

            FechaInicioEscolar =
                DpInicioEscolar.SelectedDate ?? DateTime.Today,

            FechaFinEscolar =
                DpFinEscolar.SelectedDate ?? DateTime.Today.AddMonths(10),

            ServidorSmtp =
                TxtServidorSmtp.Text.Trim(),

            PuertoSmtp =
                puertoSmtp,

            UsuarioSmtp =
                TxtUsuarioSmtp.Text.Trim(),

            PasswordSmtp =
                string.Empty,

            ServidorBd =
                TxtServidor.Text.Trim(),

            BaseDatos =
                TxtBaseDatos.Text.Trim(),

            UsuarioBd =
                TxtUsuarioBd.Text.Trim(),

            PasswordBd =
                string.Empty,

            TemaOscuro =
                false,

            BackupAutomatico =
                ChkBackupAutomatico.IsChecked == true,

            Notificaciones =
                ChkNotificaciones.IsChecked == true,

            FechaActualizacion =
                DateTime.Now
        };
    }

    /// <summary>
    /// The checks run in a fixed order, and the first failure shows one warning, moves focus to the
    /// control at fault and returns false. The two dates must both be set. An end date equal to the
    /// start date passes, because only an end date earlier than the start is rejected. The port
    /// rule here matches the one in ConstruirConfiguracionDesdeFormulario, so both must change
    /// together.
    /// </summary>
    private bool ValidarFormulario()
    {
        if (string.IsNullOrWhiteSpace(
            TxtNombreInstitucion.Text))
        {
            MostrarAdvertencia(
                "Debe ingresar el nombre de la institución.",
                TxtNombreInstitucion);

            return false;
        }

        if (string.IsNullOrWhiteSpace(
            TxtCorreo.Text))
        {
            MostrarAdvertencia(
                "Debe ingresar el correo institucional.",
                TxtCorreo);

            return false;
        }

        if (DpInicioEscolar.SelectedDate is null)
        {
            MessageBox.Show(
                "Debe seleccionar la fecha de inicio escolar.",
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            DpInicioEscolar.Focus();
            return false;
        }

        if (DpFinEscolar.SelectedDate is null)
        {
            MessageBox.Show(
                "Debe seleccionar la fecha de fin escolar.",
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            DpFinEscolar.Focus();
            return false;
        }

        // Both dates are known to be non-null at this point, so this lifted comparison compares
        // real values.
        if (DpFinEscolar.SelectedDate <
            DpInicioEscolar.SelectedDate)
        {
            MessageBox.Show(
                "La fecha de fin escolar no puede ser menor que la fecha de inicio.",
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            DpFinEscolar.Focus();
            return false;
        }

        if (!int.TryParse(
            TxtPuerto.Text.Trim(),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out int puerto)
            || puerto <= 0
            || puerto > 65535)
        {
            MostrarAdvertencia(
                "Debe ingresar un puerto SMTP válido entre 1 y 65535.",
                TxtPuerto);

            return false;
        }

        if (string.IsNullOrWhiteSpace(
            TxtServidor.Text))
        {
            MostrarAdvertencia(
                "Debe ingresar el servidor SQL Server.",
                TxtServidor);

            return false;
        }

        if (string.IsNullOrWhiteSpace(
            TxtBaseDatos.Text))
        {
            MostrarAdvertencia(
                "Debe ingresar el nombre de la base de datos.",
                TxtBaseDatos);

            return false;
        }

        return true;
    }

    /// <summary>
    /// Shared by the text-field checks. The date checks show their own message boxes because they
    /// focus a DatePicker rather than a text box.
    /// </summary>
    private static void MostrarAdvertencia(
        string mensaje,
        Control control)
    {
        MessageBox.Show(
            mensaje,
            "PRIBEREN Enterprise",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);

        control.Focus();
    }

    /// <summary>
    /// The chosen path is kept only in memory on _configuracionActual. It reaches storage when
    /// Guardar rebuilds the entity, which copies LogoPath from that object.
    /// </summary>
    private void BtnLogo_Click(
        object sender,
        RoutedEventArgs e)
    {
        OpenFileDialog dialogo =
            new()
            {
                Title =
                    "Seleccionar logo institucional",

                Filter =
                    "Imágenes|*.png;*.jpg;*.jpeg;*.bmp|" +
                    "Todos los archivos|*.*"
            };

        if (dialogo.ShowDialog() == true)
        {
            // When the page loaded no configuration, an entity is built from the current form so
            // there is an object to hold the path.
            _configuracionActual ??=
                ConstruirConfiguracionDesdeFormulario();

            _configuracionActual.LogoPath =
                dialogo.FileName;

            MessageBox.Show(
                "Logo seleccionado correctamente.",
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// The task is discarded. RunMaintenanceAsync catches exceptions thrown by the operation, and
    /// the dialog step before it runs synchronously on the UI thread.
    /// </summary>
    private void BtnBackup_Click(
        object sender,
        RoutedEventArgs e)
    {
        _ = CrearBackupAsync();
    }

    private void BtnRestore_Click(
        object sender,
        RoutedEventArgs e)
    {
        _ = RestaurarBackupAsync();
    }

    private async void BtnLicenciaBuscar_Click(
        object sender,
        RoutedEventArgs e)
    {
        await CargarLicenciasAsync(
            TxtLicenciaBuscar.Text.Trim());
    }

    /// <summary>
    /// This handler runs on every text change, so each keystroke starts a new filtered query. The
    /// IsLoaded check skips changes made before the page is shown, such as initial values set while
    /// the XAML is built.
    /// </summary>
    private async void TxtLicenciaBuscar_TextChanged(
        object sender,
        TextChangedEventArgs e)
    {
        if (!IsLoaded)
            return;

        await CargarLicenciasAsync(
            TxtLicenciaBuscar.Text.Trim());
    }

    private void BtnLicenciaCopiar_Click(
        object sender,
        RoutedEventArgs e)
    {
        // The selected row must be a LicenciaSistemaDto. Nothing selected, or any other item type,
        // gives the same warning.
        if (DgLicenciasSistema.SelectedItem
            is not LicenciaSistemaDto licencia)
        {
            MessageBox.Show(
                "Seleccione una licencia.",
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        Clipboard.SetText(
            licencia.Serial);

        MessageBox.Show(
            "Serial copiado al portapapeles.",
            "PRIBEREN Enterprise",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private async void BtnLicenciaRevocar_Click(
        object sender,
        RoutedEventArgs e)
    {
        if (_licenciaService == null ||
            DgLicenciasSistema.SelectedItem
                is not LicenciaSistemaDto licencia)
        {
            MessageBox.Show(
                "Seleccione una licencia.",
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        MessageBoxResult confirmacion =
            MessageBox.Show(
                $"¿Desea revocar esta licencia?\n\n{licencia.Serial}",
                "PRIBEREN Enterprise",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

        if (confirmacion != MessageBoxResult.Yes)
            return;

        try
        {
            // The reason text is fixed. After revoking, the list reloads with the current filter
            // so the grid shows the updated state.
            await _licenciaService
                .RevocarLicenciaAsync(
                    licencia.LicenciaId,
                    "Revocada desde Configuración PRIBEREN");

            await CargarLicenciasAsync(
                TxtLicenciaBuscar.Text.Trim());

            MessageBox.Show(
                "Licencia revocada correctamente.",
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        catch (Exception ex)
        {
            MessageBox.Show(
                "No se pudo revocar la licencia.\n\n" + App.UserSafeError(ex, "Operation"),
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void BtnProductionAcceptance_Click(object sender, RoutedEventArgs e)
    {
        // Owner is set to the hosting window so the modal dialog belongs to it.
        // AppThemeManager.PrepareWindow is called before ShowDialog, which blocks until the window
        // closes.
        var acceptanceWindow = new ProductionAcceptanceWindow
        {
            Owner = Window.GetWindow(this)
        };

        AppThemeManager.PrepareWindow(acceptanceWindow);
        acceptanceWindow.ShowDialog();
    }

    private void BtnPilotReadiness_Click(object sender, RoutedEventArgs e)
    {
        // Follows the same owner, prepare and ShowDialog sequence as the production acceptance
        // window.
        var pilotWindow = new PilotReadinessWindow
        {
            Owner = Window.GetWindow(this)
        };

        AppThemeManager.PrepareWindow(pilotWindow);
        pilotWindow.ShowDialog();
    }

    /// <summary>
    /// Returns the content text of the selected ComboBoxItem. Otherwise it returns the editable
    /// text, and null becomes an empty string in both cases.
    /// </summary>
    private static string ObtenerCombo(ComboBox combo)
    {
        return combo.SelectedItem is ComboBoxItem item
            ? item.Content?.ToString()
              ?? string.Empty
            : combo.Text ?? string.Empty;
    }

    private async void BtnSupportBundle_Click(
        object sender,
        RoutedEventArgs e)
    {
        // The default file name carries a minute-level timestamp in the invariant culture, so the
        // digits do not depend on the user's regional settings.
        string stamp = DateTime.Now.ToString(
            "yyyyMMdd_HHmm",
            CultureInfo.InvariantCulture);
        var dialog = new SaveFileDialog
        {
            Title = "Guardar paquete sanitizado de soporte PRIBEREN",
            Filter = "Paquete ZIP (*.zip)|*.zip",
            FileName = "PRIBEREN_Support_" + stamp + ".zip",
            AddExtension = true,
            DefaultExt = ".zip"
        };

        if (dialog.ShowDialog() != true)
            return;

        // Cancelling the dialog returns before RunMaintenanceAsync, so the buttons are never
        // disabled. Results go to TxtSupportEstado and to a message box that lists the bundle
        // path, the hash file, the SHA-256 value and the diagnostic count.
        await RunMaintenanceAsync(
            async () =>
            {
                var result = await _supportBundleService.CreateAsync(
                    dialog.FileName);
                TxtSupportEstado.Text =
                    $"Paquete: {Path.GetFileName(result.BundlePath)} | " +
                    $"{FormatBytes(result.LengthBytes)} | " +
                    result.IncludedFiles.ToString(CultureInfo.InvariantCulture) +
                    " archivos";

                MessageBox.Show(
                    "Paquete de soporte generado y sanitizado correctamente.\n\n" +
                    "Archivo: " + result.BundlePath + "\n" +
                    "Comprobación: " + result.HashPath + "\n" +
                    "SHA-256: " + result.Sha256 + "\n" +
                    "Diagnósticos incluidos: " +
                    result.DiagnosticFiles.ToString(CultureInfo.InvariantCulture),
                    "PRIBEREN Enterprise",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            },
            "No se pudo generar el paquete de soporte.");
    }

    private async Task CrearBackupAsync()
    {
        // Uses the same timestamp pattern as the support bundle, with a .bak extension.
        // AddExtension and DefaultExt add ".bak" when the user leaves it out.
        string defaultName =
            "PRIBEREN_DB_" + DateTime.Now.ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture) + ".bak";

        SaveFileDialog dialogo = new()
        {
            Title = "Guardar backup verificado de PRIBEREN_DB",
            Filter = "Backup SQL Server (*.bak)|*.bak",
            FileName = defaultName,
            AddExtension = true,
            DefaultExt = ".bak"
        };

        if (dialogo.ShowDialog() != true)
            return;

        await RunMaintenanceAsync(
            async () =>
            {
                // The service both creates and verifies the backup. Its result supplies the path,
                // size, manifest and hash that are shown to the user.
                DatabaseBackupResult result =
                    await _databaseMaintenanceService
                        .CreateManualBackupAsync(dialogo.FileName);
                TxtBackupEstado.Text =
                    $"Último backup: {Path.GetFileName(result.BackupPath)} | "
                    + $"{FormatBytes(result.LengthBytes)} | SHA-256 verificado";

                MessageBox.Show(
                    $"Backup creado y verificado correctamente.\n\n"
                    + $"Archivo: {result.BackupPath}\n"
                    + $"Manifiesto: {result.ManifestPath}\n"
                    + $"SHA-256: {result.Sha256}",
                    "PRIBEREN Enterprise",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            },
            "No se pudo crear o verificar el backup.");
    }

    /// <summary>
    /// Inspection only reads the file and reports on it. It goes through RunMaintenanceAsync so it
    /// cannot overlap a backup or restore.
    /// </summary>
    private async void BtnBackupInspect_Click(
        object sender,
        RoutedEventArgs e)
    {
        OpenFileDialog dialogo = new()
        {
            Title = "Validar backup de PRIBEREN_DB",
            Filter = "Backup SQL Server (*.bak)|*.bak|Todos los archivos|*.*"
        };

        if (dialogo.ShowDialog() != true)
            return;

        await RunMaintenanceAsync(
            async () =>
            {
                DatabaseBackupInspection inspection =
                    await _databaseMaintenanceService.InspectBackupAsync(
                        dialogo.FileName);
                TxtBackupEstado.Text = BuildInspectionSummary(inspection);

                // The message box title and icon follow IsRestorable, so a rejected backup shows
                // as a warning rather than as an error.
                MessageBox.Show(
                    BuildInspectionDetails(inspection),
                    inspection.IsRestorable
                        ? "Backup válido"
                        : "Backup rechazado",
                    MessageBoxButton.OK,
                    inspection.IsRestorable
                        ? MessageBoxImage.Information
                        : MessageBoxImage.Warning);
            },
            "No fue posible inspeccionar el backup.");
    }

    /// <summary>
    /// The restore is gated in order: inspect, block the restore if the backup is not restorable,
    /// ask for explicit consent if it has no trusted manifest, then ask for a final confirmation.
    /// Each early return inside the lambda still passes through RunMaintenanceAsync's finally
    /// block, which re-enables the buttons.
    /// </summary>
    private async Task RestaurarBackupAsync()
    {
        OpenFileDialog dialogo = new()
        {
            Title = "Seleccionar backup verificado de PRIBEREN_DB",
            Filter = "Backup SQL Server (*.bak)|*.bak|Todos los archivos|*.*"
        };

        if (dialogo.ShowDialog() != true)
            return;

        await RunMaintenanceAsync(
            async () =>
            {
                DatabaseBackupInspection inspection =
                    await _databaseMaintenanceService.InspectBackupAsync(
                        dialogo.FileName);
                TxtBackupEstado.Text = BuildInspectionSummary(inspection);

                if (!inspection.IsRestorable)
                {
                    MessageBox.Show(
                        BuildInspectionDetails(inspection),
                        "Restauración bloqueada",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                // allowLegacy stays false unless the user accepts the untrusted-backup prompt, and
                // it is the only way the service is told to accept a backup without a manifest.
                bool allowLegacy = false;

                if (!inspection.IsTrusted)
                {
                    var legacyDecision = MessageBox.Show(
                        "El backup superó RESTORE VERIFYONLY, pero no contiene un manifiesto PRIBEREN verificable. "
                        + "Sólo continúe si es una copia heredada creada por una versión anterior de PRIBEREN.\n\n"
                        + "¿Desea autorizar expresamente esta copia heredada?",
                        "Backup heredado",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (legacyDecision != MessageBoxResult.Yes)
                        return;

                    allowLegacy = true;
                }

                var decision = MessageBox.Show(
                    BuildInspectionDetails(inspection) +
                    "\n\nPRIBEREN creará primero una copia preventiva de la base actual. " +
                    "Después de restaurar, la aplicación se cerrará obligatoriamente." +
                    "\n\n¿Desea continuar?",
                    "Confirmar restauración",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (decision != MessageBoxResult.Yes)
                    return;

                // The dialog text states that the service makes a safety backup first. The path of
                // that backup comes back in SafetyBackupPath.
                DatabaseRestoreResult result =
                    await _databaseMaintenanceService
                        .RestoreBackupAsync(
                            dialogo.FileName,
                            allowLegacy);

                MessageBox.Show(
                    "La restauración terminó correctamente.\n\n" +
                    "Copia preventiva: " + result.SafetyBackupPath +
                    "\n\nPRIBEREN se cerrará ahora para liberar todas las conexiones y validar la base restaurada en el próximo inicio.",
                    "Restauración completada",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // The application shuts down with exit code 0 after a restore instead of
                // continuing to run, as the message before it states.
                Application.Current.Shutdown(0);
            },
            "No se pudo restaurar el backup.");
    }

    /// <summary>
    /// Runs one maintenance operation at a time. A second call while one is running returns at once
    /// without a message. The backup, inspect, restore and support-bundle buttons are disabled for
    /// the duration, and an exception sets a generic status line and shows failureMessage together
    /// with the safe error text. The finally block clears the flag and re-enables the buttons on
    /// success, failure and early return alike.
    /// </summary>
    private async Task RunMaintenanceAsync(
        Func<Task> operation,
        string failureMessage)
    {
        if (_maintenanceBusy)
            return;

        _maintenanceBusy = true;
        BtnBackup.IsEnabled = false;
        BtnBackupInspect.IsEnabled = false;
        BtnRestore.IsEnabled = false;
        BtnSupportBundle.IsEnabled = false;
        // This placeholder is set before the operation runs. The backup and inspection paths
        // replace it with their own result text on success.
        TxtBackupEstado.Text =
            "Procesando operación segura de base de datos...";

        try
        {
            await operation();
        }
        catch (Exception ex)
        {
            TxtBackupEstado.Text =
                "La operación fue detenida. Revise el registro técnico.";

            MessageBox.Show(
                failureMessage + "\n\n" + App.UserSafeError(ex, "DatabaseMaintenance"),
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            _maintenanceBusy = false;
            BtnBackup.IsEnabled = true;
            BtnBackupInspect.IsEnabled = true;
            BtnRestore.IsEnabled = true;
            BtnSupportBundle.IsEnabled = true;
        }
    }

    /// <summary>
    /// Produces a single status line, for example "Restaurable | Manifiesto válido |
    /// &lt;database&gt; | 12.5 MB".
    /// </summary>
    private static string BuildInspectionSummary(
        DatabaseBackupInspection inspection)
    {
        string trust = inspection.IsTrusted
            ? "Manifiesto válido"
            : "Copia heredada";
        string restorable = inspection.IsRestorable
            ? "Restaurable"
            : "Rechazado";

        return $"{restorable} | {trust} | {inspection.DatabaseName} | " +
               $"{FormatBytes(inspection.BackupSizeBytes)}";
    }

    private static string BuildInspectionDetails(
        DatabaseBackupInspection inspection)
    {
        // The issues are joined with "\n- " and the template adds the first "- ", so ["A","B"]
        // becomes "- A\n- B", one bullet per line. An empty list shows a single line saying there
        // are none.
        string issues = inspection.Issues.Count == 0
            ? "Ninguna incidencia detectada."
            : string.Join("\n- ", inspection.Issues);

        // When BackupFinishedAtUtc is null, the null-conditional conversion makes the date part of
        // this line empty. Otherwise the UTC time is converted to local time first.
        return $"Archivo: {inspection.BackupPath}\n" +
               $"Base: {inspection.DatabaseName}\n" +
               $"Tamaño: {FormatBytes(inspection.BackupSizeBytes)}\n" +
               $"Fecha del backup: {inspection.BackupFinishedAtUtc?.ToLocalTime():dd/MM/yyyy HH:mm}\n" +
               $"CHECKSUM: {(inspection.HasBackupChecksums ? "Sí" : "No")}\n" +
               $"RESTORE VERIFYONLY: {(inspection.SqlVerificationPassed ? "Aprobado" : "Falló")}\n" +
               $"Manifiesto: {inspection.ManifestMessage}\n" +
               $"SHA-256: {inspection.Sha256}\n\n" +
               $"Incidencias:\n- {issues}";
    }

    /// <summary>
    /// Divides by 1024 at each step and picks the first unit under 1024. For example, 1023 gives
    /// "1023 B", 1536 gives "1.5 KB" (or "1,5 KB" in a comma-decimal culture), and 5,242,880 gives
    /// "5.0 MB". Anything from 1024 MB up is shown in GB with two decimals.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        // Whole bytes use the invariant culture, while the larger units use the current culture
        // for their decimal separator.
        if (bytes < 1024)
            return bytes.ToString(CultureInfo.InvariantCulture) + " B";

        double kilobytes = bytes / 1024d;
        if (kilobytes < 1024)
            return kilobytes.ToString("N1", CultureInfo.CurrentCulture) + " KB";

        double megabytes = kilobytes / 1024d;
        if (megabytes < 1024)
            return megabytes.ToString("N1", CultureInfo.CurrentCulture) + " MB";

        return (megabytes / 1024d).ToString("N2", CultureInfo.CurrentCulture) + " GB";
    }
}
