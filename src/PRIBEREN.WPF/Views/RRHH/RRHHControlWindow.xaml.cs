/*
 * Shows a human-resources control screen with six read-only grids: attendance, permits, leaves,
 * vacations, sanctions and evaluations. The screen opens empty and fills from RRHHControlService
 * once the window has loaded. CargarDatosDesdeBaseAsync reloads every section and the employee
 * list. It then rebuilds the combos, resets the forms, rebinds the grids and recomputes the
 * summary counters. Attendance and permits are entered in inline forms, and the other four kinds
 * go through the modal RRHHRegistroWindow. Every successful save reloads all data, and each search
 * box filters its grid in memory.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PRIBEREN.Services;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;

namespace PRIBEREN.WPF.Views.RRHH;

public partial class RRHHControlWindow
{
    /// <summary>
    /// Backing lists for the grids. Each reload replaces them with new instances rather than
    /// changing them in place, so RefrescarTodo must rebind the grids afterwards.
    /// </summary>
    private ObservableCollection<RRHHAsistenciaControlItem> _asistencias = new();
    private ObservableCollection<RRHHPermisoControlItem> _permisos = new();
    private ObservableCollection<RRHHLicenciaControlItem> _licencias = new();
    private ObservableCollection<RRHHVacacionControlItem> _vacaciones = new();
    private ObservableCollection<RRHHSancionControlItem> _sanciones = new();
    private ObservableCollection<RRHHEvaluacionControlItem> _evaluaciones = new();
    /// <summary>
    /// Employee list shared by the two employee combos, by the name-to-id lookup and by the
    /// registration dialog. It stays empty until the first load succeeds.
    /// </summary>
    private List<RRHHEmpleadoComboDto> _empleadosDb = new();
    private readonly RRHHControlService _controlService;

    /// <summary>
    /// Parameterless path used when the window is created without injection; it resolves the
    /// service from the application's service provider.
    /// </summary>
    public RRHHControlWindow()
        : this(App.CurrentServices.GetRequiredService<RRHHControlService>())
    {
    }

    /// <summary>
    /// The calls in this constructor run before any data exists, so the combos and grids start
    /// empty. The Loaded handler does the first real load and repeats the same setup steps with
    /// data.
    /// </summary>
    public RRHHControlWindow(RRHHControlService controlService)
    {
        InitializeComponent();
        _controlService = controlService;

        ConfigurarDataGrids();
        CargarCombos();
        PrepararFormularios();
        RefrescarTodo();
        Loaded += async (_, _) => await CargarDatosDesdeBaseAsync();
    }

    /// <summary>
    /// Applies the shared read-only configuration to each of the six grids.
    /// </summary>
    private void ConfigurarDataGrids()
    {
        PRIBEREN.WPF.Helpers.DataGridHelper.ConfigurarSoloLectura(DgAsistenciaControl);
        PRIBEREN.WPF.Helpers.DataGridHelper.ConfigurarSoloLectura(DgPermisosControl);
        PRIBEREN.WPF.Helpers.DataGridHelper.ConfigurarSoloLectura(DgLicenciasControl);
        PRIBEREN.WPF.Helpers.DataGridHelper.ConfigurarSoloLectura(DgVacacionesControl);
        PRIBEREN.WPF.Helpers.DataGridHelper.ConfigurarSoloLectura(DgSancionesControl);
        PRIBEREN.WPF.Helpers.DataGridHelper.ConfigurarSoloLectura(DgEvaluacionesControl);
    }

    /// <summary>
    /// Returns employee names, or an empty array when no employees have been loaded.
    /// </summary>
    private string[] EmpleadosBase()
    {
        return _empleadosDb.Count > 0
            ? _empleadosDb.Select(e => e.Nombre).ToArray()
            : Array.Empty<string>();
    }

    /// <summary>
    /// When employees are loaded, the combos get the DTO objects themselves, which
    /// ObtenerEmpleadoSeleccionadoId reads by type. Otherwise they get the result of EmpleadosBase,
    /// which is empty in that case, so the combos show nothing.
    /// </summary>
    private void CargarCombos()
    {
        var empleados = _empleadosDb.Count > 0
            ? _empleadosDb.Cast<object>().ToArray()
            : EmpleadosBase().Cast<object>().ToArray();

        CmbAsisEmpleado.ItemsSource = empleados;
        CmbPermEmpleado.ItemsSource = empleados;
    }

    /// <summary>
    /// Seven sections load one after another, each inside Seccion. A failure only records a
    /// message, and that section keeps its previous collection. The remaining sections still run,
    /// so the screen can show partly fresh data.
    /// </summary>
    private async Task CargarDatosDesdeBaseAsync()
    {
        var errores = new List<string>();

        // Employees load first so that the combos rebuilt at the end see the new list.
        await Seccion("Empleados", async () =>
        {
            var data = await _controlService.ObtenerEmpleadosAsync();
            _empleadosDb = data;
        });
        await Seccion("Asistencia", async () =>
        {
            var data = await _controlService.ObtenerAsistenciasAsync();
            // Service rows are copied into the window's own item type, and the copy becomes a new
            // collection that replaces the old one.
            _asistencias = new ObservableCollection<RRHHAsistenciaControlItem>(data.Select(x => new RRHHAsistenciaControlItem
            {
                AsistenciaId = x.AsistenciaId,
                EmpleadoId = x.EmpleadoId,
                Empleado = x.Empleado,
                Fecha = x.Fecha,
                HoraEntrada = x.HoraEntrada,
                HoraSalida = x.HoraSalida,
                Estado = x.Estado,
                HorasExtras = x.HorasExtras,
                Observacion = x.Observacion
            }));
        });
        await Seccion("Permisos", async () =>
        {
            var data = await _controlService.ObtenerPermisosAsync();
            _permisos = new ObservableCollection<RRHHPermisoControlItem>(data.Select(x => new RRHHPermisoControlItem
            {
                PermisoId = x.PermisoId,
                EmpleadoId = x.EmpleadoId,
                Empleado = x.Empleado,
                TipoPermiso = x.TipoPermiso,
                Fecha = x.Fecha,
                Horas = x.Horas,
                Estado = x.Estado,
                Motivo = x.Motivo
            }));
        });
        await Seccion("Licencias", async () =>
        {
            var data = await _controlService.ObtenerLicenciasAsync();
            _licencias = new ObservableCollection<RRHHLicenciaControlItem>(data.Select(x => new RRHHLicenciaControlItem
            {
                LicenciaId = x.LicenciaId,
                EmpleadoId = x.EmpleadoId,
                Empleado = x.Empleado,
                TipoLicencia = x.TipoLicencia,
                FechaInicio = x.FechaInicio,
                FechaFin = x.FechaFin,
                Estado = x.Estado,
                Observacion = x.Observacion
            }));
        });
        await Seccion("Vacaciones", async () =>
        {
            var data = await _controlService.ObtenerVacacionesAsync();
            _vacaciones = new ObservableCollection<RRHHVacacionControlItem>(data.Select(x => new RRHHVacacionControlItem
            {
                VacacionId = x.VacacionId,
                EmpleadoId = x.EmpleadoId,
                Empleado = x.Empleado,
                FechaInicio = x.FechaInicio,
                FechaFin = x.FechaFin,
                Estado = x.Estado,
                FechaRegistro = x.FechaRegistro,
                Observacion = x.Observacion
            }));
        });
        await Seccion("Sanciones", async () =>
        {
            var data = await _controlService.ObtenerSancionesAsync();
            _sanciones = new ObservableCollection<RRHHSancionControlItem>(data.Select(x => new RRHHSancionControlItem
            {
                SancionId = x.SancionId,
                EmpleadoId = x.EmpleadoId,
                Empleado = x.Empleado,
                TipoFalta = x.TipoFalta,
                TipoSancion = x.TipoSancion,
                Fecha = x.Fecha,
                Estado = x.Estado,
                Observacion = x.Observacion
            }));
        });
        await Seccion("Evaluaciones", async () =>
        {
            var data = await _controlService.ObtenerEvaluacionesAsync();
            _evaluaciones = new ObservableCollection<RRHHEvaluacionControlItem>(data.Select(x => new RRHHEvaluacionControlItem
            {
                EvaluacionId = x.EvaluacionId,
                EmpleadoId = x.EmpleadoId,
                Empleado = x.Empleado,
                Area = x.Area,
                Fecha = x.Fecha,
                Puntuacion = x.Puntuacion,
                Resultado = x.Resultado,
                Observacion = x.Observacion
            }));
        });

        // Order matters: the combos must be repopulated before PrepararFormularios selects index
        // 0, and RefrescarTodo rebinds the grids to the newly assigned collections and updates the
        // counters.
        CargarCombos();
        PrepararFormularios();
        RefrescarTodo();

        // The seven in the message is the number of Seccion calls above. For example, two failed
        // sections give "parcial (5/7)"; Math.Max keeps the figure from going below zero.
        TxtFuenteDatos.Text = errores.Count == 0
            ? "Fuente: PRIBEREN_DB conectada"
            : $"Fuente: PRIBEREN_DB parcial ({Math.Max(0, 7 - errores.Count)}/7)";
        // When sections fail, the tooltip lists one line per failed section, in the form "Section:
        // message".
        TxtFuenteDatos.ToolTip = errores.Count == 0
            ? "Todas las secciones de RRHH Control se cargaron desde la base de datos."
            : string.Join(Environment.NewLine, errores);

        // Local helper that captures errores from the enclosing method. It swallows every
        // exception from one section and turns it into a user-facing message through
        // App.UserSafeError.
        async Task Seccion(string seccion, Func<Task> accion)
        {
            try
            {
                await accion();
            }
            catch (Exception ex)
            {
                errores.Add($"{seccion}: {App.UserSafeError(ex, "Operation")}");
            }
        }
    }

    /// <summary>
    /// Selects the first entry in each combo only when it has items, because setting SelectedIndex
    /// 0 on an empty combo is not valid. It also fills in default date, times and hours.
    /// </summary>
    private void PrepararFormularios()
    {
        if (CmbAsisEmpleado.Items.Count > 0) CmbAsisEmpleado.SelectedIndex = 0;
        if (CmbAsisEstado.Items.Count > 0) CmbAsisEstado.SelectedIndex = 0;
        DpAsisFecha.SelectedDate = DateTime.Today;
        TxtAsisEntrada.Text = "08:00";
        TxtAsisSalida.Text = "17:00";

        if (CmbPermEmpleado.Items.Count > 0) CmbPermEmpleado.SelectedIndex = 0;
        if (CmbPermTipo.Items.Count > 0) CmbPermTipo.SelectedIndex = 0;
        if (CmbPermEstado.Items.Count > 0) CmbPermEstado.SelectedIndex = 0;
        DpPermFecha.SelectedDate = DateTime.Today;
        TxtPermHorasForm.Text = "1";
    }

    /// <summary>
    /// Setting ItemsSource to null first forces each grid to rebind even if the collection instance
    /// is unchanged. The assignment also drops any filtered list that a search box had set.
    /// </summary>
    private void RefrescarTodo()
    {
        DgAsistenciaControl.ItemsSource = null;
        DgAsistenciaControl.ItemsSource = _asistencias;
        DgPermisosControl.ItemsSource = null;
        DgPermisosControl.ItemsSource = _permisos;
        DgLicenciasControl.ItemsSource = null;
        DgLicenciasControl.ItemsSource = _licencias;
        DgVacacionesControl.ItemsSource = null;
        DgVacacionesControl.ItemsSource = _vacaciones;
        DgSancionesControl.ItemsSource = null;
        DgSancionesControl.ItemsSource = _sanciones;
        DgEvaluacionesControl.ItemsSource = null;
        DgEvaluacionesControl.ItemsSource = _evaluaciones;
        ActualizarMetricas();
    }

    /// <summary>
    /// Combos declared with ComboBoxItem entries yield their Content text, while data-bound combos
    /// yield the item's ToString. A missing selection gives an empty string.
    /// </summary>
    private static string ComboTexto(ComboBox combo)
    {
        return combo.SelectedItem is ComboBoxItem item
            ? item.Content?.ToString() ?? string.Empty
            : combo.SelectedItem?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Case-insensitive ordinal substring test used by all search filters.
    /// </summary>
    private static bool Contiene(string origen, string filtro)
    {
        return origen.Contains(filtro, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Recomputes every summary counter from the full collections, not from the filtered grid
    /// views.
    /// </summary>
    private void ActualizarMetricas()
    {
        // Status and result checks are exact, case-sensitive comparisons, so a status stored as
        // "presente" would not be counted.
        TxtAsisPresentes.Text = _asistencias.Count(x => x.Estado == "Presente").ToString(CultureInfo.CurrentCulture);
        TxtAsisAusentes.Text = _asistencias.Count(x => x.Estado == "Ausente").ToString(CultureInfo.CurrentCulture);
        TxtAsisTardanzas.Text = _asistencias.Count(x => x.Estado == "Tardanza").ToString(CultureInfo.CurrentCulture);
        // With the "0.##" format, 3 shows as "3" and 2.5 shows as "2.5" using the current
        // culture's decimal separator. At most two decimals are shown.
        TxtAsisHorasExtras.Text = _asistencias.Sum(x => x.HorasExtras).ToString("0.##", CultureInfo.CurrentCulture);

        TxtPermTotal.Text = _permisos.Count.ToString(CultureInfo.CurrentCulture);
        TxtPermPendientes.Text = _permisos.Count(x => x.Estado == "Pendiente").ToString(CultureInfo.CurrentCulture);
        TxtPermAprobados.Text = _permisos.Count(x => x.Estado == "Aprobado").ToString(CultureInfo.CurrentCulture);
        TxtPermHoras.Text = _permisos.Sum(x => x.Horas).ToString("0.##", CultureInfo.CurrentCulture);

        TxtLicActivas.Text = _licencias.Count(x => x.Estado == "Activa").ToString(CultureInfo.CurrentCulture);
        TxtLicPendientes.Text = _licencias.Count(x => x.Estado == "Pendiente").ToString(CultureInfo.CurrentCulture);
        TxtLicFinalizadas.Text = _licencias.Count(x => x.Estado == "Finalizada").ToString(CultureInfo.CurrentCulture);
        TxtLicDias.Text = _licencias.Sum(x => x.Dias).ToString(CultureInfo.CurrentCulture);

        TxtVacPendientes.Text = _vacaciones.Count(x => x.Estado == "Pendiente").ToString(CultureInfo.CurrentCulture);
        TxtVacAprobadas.Text = _vacaciones.Count(x => x.Estado == "Aprobada").ToString(CultureInfo.CurrentCulture);
        TxtVacRechazadas.Text = _vacaciones.Count(x => x.Estado == "Rechazada").ToString(CultureInfo.CurrentCulture);
        TxtVacDias.Text = _vacaciones.Sum(x => x.Dias).ToString(CultureInfo.CurrentCulture);

        // The sanction counters match substrings of TipoSancion rather than whole values, so any
        // sanction type containing the word counts.
        TxtSanAmonestaciones.Text = _sanciones.Count(x => x.TipoSancion.Contains("Amonestación")).ToString(CultureInfo.CurrentCulture);
        TxtSanSuspensiones.Text = _sanciones.Count(x => x.TipoSancion.Contains("Suspensión")).ToString(CultureInfo.CurrentCulture);
        TxtSanAbiertos.Text = _sanciones.Count(x => x.Estado == "Abierto").ToString(CultureInfo.CurrentCulture);
        TxtSanCerrados.Text = _sanciones.Count(x => x.Estado == "Cerrado").ToString(CultureInfo.CurrentCulture);

        TxtEvaExcelente.Text = _evaluaciones.Count(x => x.Resultado == "Excelente").ToString(CultureInfo.CurrentCulture);
        TxtEvaBueno.Text = _evaluaciones.Count(x => x.Resultado == "Bueno").ToString(CultureInfo.CurrentCulture);
        TxtEvaRegular.Text = _evaluaciones.Count(x => x.Resultado == "Regular").ToString(CultureInfo.CurrentCulture);
        TxtEvaDeficiente.Text = _evaluaciones.Count(x => x.Resultado == "Deficiente").ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Returns the id when the combo holds a DTO. Otherwise it looks up the selected text by name
    /// and takes the first match, so duplicate names resolve to the earliest entry. It returns 0
    /// when nothing is selected or nothing matches, and the callers treat 0 as "no employee".
    /// </summary>
    private int ObtenerEmpleadoSeleccionadoId(ComboBox comboBox)
    {
        if (comboBox.SelectedItem is RRHHEmpleadoComboDto empleado)
        {
            return empleado.EmpleadoId;
        }

        var nombre = comboBox.SelectedItem?.ToString() ?? string.Empty;
        return _empleadosDb.FirstOrDefault(e => e.Nombre == nombre)?.EmpleadoId ?? 0;
    }

    /// <summary>
    /// async void event handler, so the try/catch is what keeps service errors from escaping. The
    /// employee check happens before any service call.
    /// </summary>
    private async void BtnAsisGuardar_Click(object sender, RoutedEventArgs e)
    {
        var estado = ComboTexto(CmbAsisEstado);
        var empleadoId = ObtenerEmpleadoSeleccionadoId(CmbAsisEmpleado);

        if (empleadoId <= 0)
        {
            MessageBox.Show("Debe seleccionar un empleado.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The entry and exit times are sent as trimmed text with no validation here. A missing
            // date falls back to today.
            await _controlService.RegistrarAsistenciaAsync(
                empleadoId,
                DpAsisFecha.SelectedDate ?? DateTime.Today,
                TxtAsisEntrada.Text.Trim(),
                TxtAsisSalida.Text.Trim(),
                estado,
                string.IsNullOrWhiteSpace(TxtAsisObservacion.Text) ? "Asistencia registrada como " + estado + "." : TxtAsisObservacion.Text.Trim());

            // The form is reset before the reload, so the reload's own call to PrepararFormularios
            // then runs on a clean form.
            BtnAsisLimpiar_Click(sender, e);
            await CargarDatosDesdeBaseAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(App.UserSafeError(ex, "Operation"), "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Resets to the same defaults as PrepararFormularios and also clears the observation, which
    /// that method leaves untouched.
    /// </summary>
    private void BtnAsisLimpiar_Click(object sender, RoutedEventArgs e)
    {
        if (CmbAsisEmpleado.Items.Count > 0) CmbAsisEmpleado.SelectedIndex = 0;
        if (CmbAsisEstado.Items.Count > 0) CmbAsisEstado.SelectedIndex = 0;
        DpAsisFecha.SelectedDate = DateTime.Today;
        TxtAsisEntrada.Text = "08:00";
        TxtAsisSalida.Text = "17:00";
        TxtAsisObservacion.Clear();
    }

    /// <summary>
    /// The filtered result is a snapshot List, not a live view. Rows added later appear only after
    /// the filter text changes or the grid is rebound. The id is matched as a plain substring, so
    /// "12" matches ids 12, 112 and 120.
    /// </summary>
    private void TxtAsisBuscar_TextChanged(object sender, TextChangedEventArgs e)
    {
        var filtro = TxtAsisBuscar.Text.Trim();
        DgAsistenciaControl.ItemsSource = string.IsNullOrWhiteSpace(filtro)
            ? _asistencias
            : _asistencias.Where(x =>
                    x.AsistenciaId.ToString(CultureInfo.InvariantCulture).Contains(filtro) ||
                    Contiene(x.Empleado, filtro) ||
                    Contiene(x.Estado, filtro) ||
                    Contiene(x.Observacion, filtro))
                .ToList();
    }

    /// <summary>
    /// The hours are checked first, before the employee. NumberStyles.Number with the current
    /// culture accepts that culture's decimal and thousands separators and a leading sign.
    /// </summary>
    private async void BtnPermGuardar_Click(object sender, RoutedEventArgs e)
    {
        if (!decimal.TryParse(TxtPermHorasForm.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var horas))
        {
            MessageBox.Show("Ingrese una cantidad de horas válida.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtPermHorasForm.Focus();
            return;
        }

        var tipoPermiso = ComboTexto(CmbPermTipo);
        // The employee's display name is used only to build the reason text. The id sent to the
        // service comes from ObtenerEmpleadoSeleccionadoId.
        var empleadoNombre = (CmbPermEmpleado.SelectedItem as RRHHEmpleadoComboDto)?.Nombre ?? CmbPermEmpleado.SelectedItem?.ToString() ?? string.Empty;
        var estado = ComboTexto(CmbPermEstado);

        var empleadoId = ObtenerEmpleadoSeleccionadoId(CmbPermEmpleado);
        if (empleadoId <= 0)
        {
            MessageBox.Show("Debe seleccionar un empleado.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The reason is always generated as "type - employee"; the form has no reason field.
            await _controlService.RegistrarPermisoAsync(
                empleadoId,
                tipoPermiso,
                DpPermFecha.SelectedDate ?? DateTime.Today,
                horas,
                estado,
                tipoPermiso + " - " + empleadoNombre);

            BtnPermLimpiar_Click(sender, e);
            await CargarDatosDesdeBaseAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(App.UserSafeError(ex, "Operation"), "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Restores the permit form defaults, the same as PrepararFormularios.
    /// </summary>
    private void BtnPermLimpiar_Click(object sender, RoutedEventArgs e)
    {
        if (CmbPermEmpleado.Items.Count > 0) CmbPermEmpleado.SelectedIndex = 0;
        if (CmbPermTipo.Items.Count > 0) CmbPermTipo.SelectedIndex = 0;
        if (CmbPermEstado.Items.Count > 0) CmbPermEstado.SelectedIndex = 0;
        DpPermFecha.SelectedDate = DateTime.Today;
        TxtPermHorasForm.Text = "1";
    }

    /// <summary>
    /// The four "new" buttons differ only in the record kind they pass to the shared dialog flow.
    /// </summary>
    private async void BtnNuevaLicencia_Click(object sender, RoutedEventArgs e)
    {
        await OpenControlRecordAsync(RRHHRecordKind.Licencia);
    }
    private async void BtnNuevaVacacion_Click(object sender, RoutedEventArgs e)
    {
        await OpenControlRecordAsync(RRHHRecordKind.Vacacion);
    }
    private async void BtnNuevaSancion_Click(object sender, RoutedEventArgs e)
    {
        await OpenControlRecordAsync(RRHHRecordKind.Sancion);
    }
    private async void BtnNuevaEvaluacion_Click(object sender, RoutedEventArgs e)
    {
        await OpenControlRecordAsync(RRHHRecordKind.Evaluacion);
    }

    /// <summary>
    /// The dialog is owned by this window and modal. A cancel or close without a true result saves
    /// nothing.
    /// </summary>
    private async Task OpenControlRecordAsync(RRHHRecordKind kind)
    {
        var window = new RRHHRegistroWindow(kind, _empleadosDb) { Owner = this };
        if (!window.ShowDialog().GetValueOrDefault())
        {
            return;
        }

        try
        {
            // The dialog exposes generic fields, and each kind picks its own subset and order.
            // Licencia and Sancion use Value1 (Sancion also Value2), Evaluacion uses Value1 and
            // Number, and Vacacion uses neither; both dates are used by Licencia and Vacacion,
            // Date1 only by the others.
            switch (kind)
            {
                case RRHHRecordKind.Licencia:
                    await _controlService.RegistrarLicenciaAsync(new RRHHLicenciaRequest(
                        window.EmployeeId, window.Value1, window.Date1, window.Date2, window.State, window.Notes));
                    break;
                case RRHHRecordKind.Vacacion:
                    await _controlService.RegistrarVacacionAsync(new RRHHVacacionRequest(
                        window.EmployeeId, window.Date1, window.Date2, window.State, window.Notes));
                    break;
                case RRHHRecordKind.Sancion:
                    await _controlService.RegistrarSancionAsync(new RRHHSancionRequest(
                        window.EmployeeId, window.Value1, window.Value2, window.Date1, window.State, window.Notes));
                    break;
                case RRHHRecordKind.Evaluacion:
                    await _controlService.RegistrarEvaluacionAsync(new RRHHEvaluacionRequest(
                        window.EmployeeId, window.Value1, window.Date1, window.Number, window.State, window.Notes));
                    break;
                default:
                    // An unexpected kind throws, and the catch below turns it into the same
                    // warning box as a failed save.
                    throw new InvalidOperationException("Tipo de registro de control no compatible.");
            }

            // Section errors inside the reload are caught by Seccion and do not throw, so the
            // success message still appears when the refresh is only partial.
            await CargarDatosDesdeBaseAsync();
            MessageBox.Show("Registro guardado correctamente.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(App.UserSafeError(ex, "Operation"), "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Same snapshot-filter approach as attendance, and it also searches permit type and reason.
    /// </summary>
    private void TxtPermBuscar_TextChanged(object sender, TextChangedEventArgs e)
    {
        var filtro = TxtPermBuscar.Text.Trim();
        DgPermisosControl.ItemsSource = string.IsNullOrWhiteSpace(filtro)
            ? _permisos
            : _permisos.Where(x =>
                    x.PermisoId.ToString(CultureInfo.InvariantCulture).Contains(filtro) ||
                    Contiene(x.Empleado, filtro) ||
                    Contiene(x.TipoPermiso, filtro) ||
                    Contiene(x.Estado, filtro) ||
                    Contiene(x.Motivo, filtro))
                .ToList();
    }

    /// <summary>
    /// Leave search covers id, employee, type and status, but not the observation.
    /// </summary>
    private void TxtLicBuscar_TextChanged(object sender, TextChangedEventArgs e)
    {
        var filtro = TxtLicBuscar.Text.Trim();
        DgLicenciasControl.ItemsSource = string.IsNullOrWhiteSpace(filtro)
            ? _licencias
            : _licencias.Where(x =>
                    x.LicenciaId.ToString(CultureInfo.InvariantCulture).Contains(filtro) ||
                    Contiene(x.Empleado, filtro) ||
                    Contiene(x.TipoLicencia, filtro) ||
                    Contiene(x.Estado, filtro))
                .ToList();
    }

    /// <summary>
    /// Vacation search covers only id, employee and status.
    /// </summary>
    private void TxtVacBuscar_TextChanged(object sender, TextChangedEventArgs e)
    {
        var filtro = TxtVacBuscar.Text.Trim();
        DgVacacionesControl.ItemsSource = string.IsNullOrWhiteSpace(filtro)
            ? _vacaciones
            : _vacaciones.Where(x =>
                    x.VacacionId.ToString(CultureInfo.InvariantCulture).Contains(filtro) ||
                    Contiene(x.Empleado, filtro) ||
                    Contiene(x.Estado, filtro))
                .ToList();
    }

    /// <summary>
    /// Sanction search also matches fault type, sanction type and observation.
    /// </summary>
    private void TxtSanBuscar_TextChanged(object sender, TextChangedEventArgs e)
    {
        var filtro = TxtSanBuscar.Text.Trim();
        DgSancionesControl.ItemsSource = string.IsNullOrWhiteSpace(filtro)
            ? _sanciones
            : _sanciones.Where(x =>
                    x.SancionId.ToString(CultureInfo.InvariantCulture).Contains(filtro) ||
                    Contiene(x.Empleado, filtro) ||
                    Contiene(x.TipoFalta, filtro) ||
                    Contiene(x.TipoSancion, filtro) ||
                    Contiene(x.Estado, filtro) ||
                    Contiene(x.Observacion, filtro))
                .ToList();
    }

    /// <summary>
    /// Evaluation search covers area and result in addition to id, employee and observation. The
    /// score is not searched.
    /// </summary>
    private void TxtEvaBuscar_TextChanged(object sender, TextChangedEventArgs e)
    {
        var filtro = TxtEvaBuscar.Text.Trim();
        DgEvaluacionesControl.ItemsSource = string.IsNullOrWhiteSpace(filtro)
            ? _evaluaciones
            : _evaluaciones.Where(x =>
                    x.EvaluacionId.ToString(CultureInfo.InvariantCulture).Contains(filtro) ||
                    Contiene(x.Empleado, filtro) ||
                    Contiene(x.Area, filtro) ||
                    Contiene(x.Resultado, filtro) ||
                    Contiene(x.Observacion, filtro))
                .ToList();
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
