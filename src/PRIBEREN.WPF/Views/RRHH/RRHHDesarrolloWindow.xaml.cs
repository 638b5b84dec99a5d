/*
 * Code-behind for an HR development window with three read-only grids (dashboard indicators,
 * trainings, reports) plus a settings panel, all backed by RRHHDesarrolloService. The constructor
 * fills combos and settings with local defaults and binds empty collections, then the Loaded
 * handler fetches the five data sections and the saved settings. Each reload replaces the backing
 * fields with new collections and calls CargarCombos and RefrescarTodo to rebind them. Saving a
 * training goes through the service and then reloads everything. Search boxes and report
 * generation only swap the grid's ItemsSource for a filtered list and leave the fields untouched.
 */
using PRIBEREN.Services;
using PRIBEREN.WPF.Helpers;
using PRIBEREN.WPF.Services;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace PRIBEREN.WPF.Views.RRHH;

public partial class RRHHDesarrolloWindow : Window
{
    /// <summary>
    /// Replaced by a new collection on every successful reload rather than changed in place, which
    /// is why RefrescarTodo must rebind the grid afterwards.
    /// </summary>
    private ObservableCollection<RRHHDashboardDesarrolloItem> _dashboard;
    private ObservableCollection<RRHHCapacitacionDesarrolloItem> _capacitaciones;
    private ObservableCollection<RRHHReporteDesarrolloItem> _reportes;
    /// <summary>
    /// Serves two purposes: it is the items source of the training employee combo, and
    /// ObtenerEmpleadoSeleccionadoId searches it by name. A failed reload leaves the previous list
    /// in place.
    /// </summary>
    private List<RRHHEmpleadoComboDto> _empleadosDb;
    private List<string> _departamentosDb;
    private readonly RRHHDesarrolloService _desarrolloService;

    /// <summary>
    /// Parameterless constructor for XAML and plain `new`. It resolves the service from the
    /// application container, and GetRequiredService throws if the service is not registered.
    /// </summary>
    public RRHHDesarrolloWindow() : this(App.CurrentServices.GetRequiredService<RRHHDesarrolloService>())
    {
    }

    /// <summary>
    /// Everything here runs synchronously before the window is shown: the grids start empty and the
    /// combos and checkboxes hold local defaults. Database data arrives only when Loaded fires.
    /// </summary>
    public RRHHDesarrolloWindow(RRHHDesarrolloService desarrolloService)
    {
        InitializeComponent();

        // A null service fails construction right away instead of surfacing later as a null
        // reference inside a click handler.
        _desarrolloService = desarrolloService ??
            throw new InvalidOperationException("El servicio de desarrollo de RRHH no está disponible.");

        _dashboard = new ObservableCollection<RRHHDashboardDesarrolloItem>();
        _capacitaciones = new ObservableCollection<RRHHCapacitacionDesarrolloItem>();
        _reportes = new ObservableCollection<RRHHReporteDesarrolloItem>();
        _empleadosDb = new List<RRHHEmpleadoComboDto>();
        _departamentosDb = new List<string>();

        ConfigurarDataGrids();
        CargarCombos();
        CargarConfiguracion();
        RefrescarTodo();

        // Data loads before settings, and each awaits in turn. CargarDatosDesdeBaseAsync collects
        // its own errors, while CargarConfiguracionAsync reports its failure in a message box.
        Loaded += async (_, _) =>
        {
            await CargarDatosDesdeBaseAsync();
            await CargarConfiguracionAsync();
        };
    }

    private void ConfigurarDataGrids()
    {
        DataGridHelper.ConfigurarSoloLectura(DgDashboardDesarrollo);
        DataGridHelper.ConfigurarSoloLectura(DgCapacitacionesDesarrollo);
        DataGridHelper.ConfigurarSoloLectura(DgReportesDesarrollo);
    }

    /// <summary>
    /// Returns the employee names, or an empty array when no employees are loaded.
    /// </summary>
    private string[] EmpleadosBase()
    {
        return _empleadosDb.Count > 0
            ? _empleadosDb.Select(e => e.Nombre).ToArray()
            : Array.Empty<string>();
    }

    private string[] DepartamentosBase()
    {
        return _departamentosDb.Count > 0
            ? _departamentosDb.ToArray()
            : new[] { "Todos" };
    }

    /// <summary>
    /// Rebinds the employee and department sources and resets every selection to its first item, so
    /// it also wipes any choices the user had made. Selection is guarded by Items.Count because a
    /// source can be empty.
    /// </summary>
    private void CargarCombos()
    {
        CmbCapEmpleado.ItemsSource = _empleadosDb;
        if (CmbCapEmpleado.Items.Count > 0) CmbCapEmpleado.SelectedIndex = 0;
        if (CmbCapTipo.Items.Count > 0) CmbCapTipo.SelectedIndex = 0;
        if (CmbCapEstado.Items.Count > 0) CmbCapEstado.SelectedIndex = 0;
        DpCapFecha.SelectedDate = DateTime.Today;
        TxtCapHorasForm.Text = "1";

        if (CmbRepTipo.Items.Count > 0) CmbRepTipo.SelectedIndex = 0;
        CmbRepDepartamento.ItemsSource = DepartamentosBase();
        if (CmbRepDepartamento.Items.Count > 0) CmbRepDepartamento.SelectedIndex = 0;
        if (CmbRepEstado.Items.Count > 0) CmbRepEstado.SelectedIndex = 0;
        DpRepDesde.SelectedDate = DateTime.Today.AddMonths(-1);
        DpRepHasta.SelectedDate = DateTime.Today;
    }

    /// <summary>
    /// Handles both kinds of combo: those with items declared as ComboBoxItem, where Content is
    /// read, and data-bound ones, where the item's own ToString is used. An empty selection yields
    /// "".
    /// </summary>
    private static string ComboTexto(ComboBox combo)
    {
        if (combo.SelectedItem is ComboBoxItem item)
            return item.Content?.ToString() ?? string.Empty;

        return combo.SelectedItem?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Case-insensitive substring test used by both search boxes.
    /// </summary>
    private static bool Contiene(string origen, string filtro)
        => origen.Contains(filtro, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Loads five sections in a fixed order: employees, departments, dashboard, trainings, reports.
    /// Each section runs inside CargarAsync, so one failure does not stop the rest. A failed
    /// section keeps whatever its field already held.
    /// </summary>
    private async Task CargarDatosDesdeBaseAsync()
    {
        var errores = new List<string>();

        // Local wrapper that records the failure as "section: message" instead of rethrowing. The
        // wording comes from App.UserSafeError.
        async Task CargarAsync(string seccion, Func<Task> accion)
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

        await CargarAsync("Empleados", async () =>
        {
            var rows = await _desarrolloService.ObtenerEmpleadosAsync();
            _empleadosDb = rows;
        });

        await CargarAsync("Departamentos", async () =>
        {
            var rows = await _desarrolloService.ObtenerDepartamentosAsync();
            _departamentosDb = rows;
        });

        await CargarAsync("Dashboard", async () =>
        {
            var rows = await _desarrolloService.ObtenerDashboardAsync();
            // Copies each service row into the window's own item type, so the grid binds to
            // RRHHDashboardDesarrolloItem rather than the service result.
            _dashboard = new ObservableCollection<RRHHDashboardDesarrolloItem>(rows.Select(x => new RRHHDashboardDesarrolloItem
            {
                IndicadorId = x.IndicadorId,
                Indicador = x.Indicador,
                Valor = x.Valor,
                Estado = x.Estado,
                Detalle = x.Detalle,
                Fecha = x.Fecha
            }));
        });

        await CargarAsync("Capacitaciones", async () =>
        {
            var rows = await _desarrolloService.ObtenerCapacitacionesAsync();
            _capacitaciones = new ObservableCollection<RRHHCapacitacionDesarrolloItem>(rows.Select(x => new RRHHCapacitacionDesarrolloItem
            {
                CapacitacionId = x.CapacitacionId,
                EmpleadoId = x.EmpleadoId,
                Empleado = x.Empleado,
                Nombre = x.Nombre,
                Tipo = x.Tipo,
                Horas = x.Horas,
                Fecha = x.Fecha,
                Estado = x.Estado
            }));
        });

        await CargarAsync("Reportes", async () =>
        {
            var rows = await _desarrolloService.ObtenerReportesAsync();
            _reportes = new ObservableCollection<RRHHReporteDesarrolloItem>(rows.Select(x => new RRHHReporteDesarrolloItem
            {
                ReporteId = x.ReporteId,
                TipoReporte = x.TipoReporte,
                Empleado = x.Empleado,
                Departamento = x.Departamento,
                Detalle = x.Detalle,
                Estado = x.Estado,
                Fecha = x.Fecha
            }));
        });

        // Has to come after the loads because the fields now point to new objects. Without it, the
        // combos and grids would keep showing the old instances.
        CargarCombos();
        RefrescarTodo();

        // Reports how many of the five sections loaded. For example, with 2 errors this reads
        // "parcial (3/5)", and the tooltip lists both error lines.
        TxtFuenteDatos.Text = errores.Count == 0
            ? "Fuente: PRIBEREN_DB conectada"
            : $"Fuente: PRIBEREN_DB parcial ({Math.Max(0, 5 - errores.Count)}/5)";
        TxtFuenteDatos.ToolTip = errores.Count == 0
            ? "RRHH Desarrollo cargado desde PRIBEREN_DB."
            : string.Join(Environment.NewLine, errores);
    }

    /// <summary>
    /// Synchronous defaults shown until CargarConfiguracionAsync replaces them with saved values.
    /// They stay in effect if that load fails.
    /// </summary>
    private void CargarConfiguracion()
    {
        ChkDesAsistencia.IsChecked = true;
        ChkDesEvaluacion.IsChecked = true;
        ChkDesVacaciones.IsChecked = true;
        ChkDesLicencias.IsChecked = true;
        ChkDesContratos.IsChecked = true;
        ChkDesAlertaVacaciones.IsChecked = true;
        ChkDesAlertaLicencias.IsChecked = true;
        ChkDesAlertaEvaluaciones.IsChecked = true;
        ChkDesCorreo.IsChecked = true;
        ChkDesSistema.IsChecked = true;
        ChkDesWhatsapp.IsChecked = false;

        TxtDesDiasVacaciones.Text = "14";
        TxtDesHorasLaborales.Text = "8";
        CmbDesPeriodoEvaluacion.SelectedIndex = 3;
    }

    /// <summary>
    /// A failure here leaves the current checkbox and text values as they were and only warns the
    /// user.
    /// </summary>
    private async Task CargarConfiguracionAsync()
    {
        try
        {
            AplicarConfiguracion(await _desarrolloService.ObtenerConfiguracionAsync());
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "No se pudo cargar la configuración de RRHH desde PRIBEREN_DB.\n\n" + App.UserSafeError(ex, "Operation"),
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Copies every setting from the DTO onto its control. The evaluation period is matched by
    /// text, so an unknown value falls back to the first combo item.
    /// </summary>
    private void AplicarConfiguracion(RRHHDesarrolloConfiguracionDto configuracion)
    {
        ChkDesAsistencia.IsChecked = configuracion.AsistenciaObligatoria;
        ChkDesEvaluacion.IsChecked = configuracion.EvaluacionActiva;
        ChkDesVacaciones.IsChecked = configuracion.VacacionesAutomaticas;
        ChkDesLicencias.IsChecked = configuracion.LicenciasAutomaticas;
        ChkDesContratos.IsChecked = configuracion.AlertarContratos;
        ChkDesAlertaVacaciones.IsChecked = configuracion.AlertarVacaciones;
        ChkDesAlertaLicencias.IsChecked = configuracion.AlertarLicencias;
        ChkDesAlertaEvaluaciones.IsChecked = configuracion.AlertarEvaluaciones;
        ChkDesCorreo.IsChecked = configuracion.NotificarCorreo;
        ChkDesSistema.IsChecked = configuracion.NotificarSistema;
        ChkDesWhatsapp.IsChecked = configuracion.NotificarWhatsapp;
        TxtDesDiasVacaciones.Text = configuracion.DiasVacaciones.ToString();
        TxtDesHorasLaborales.Text = configuracion.HorasLaborales.ToString();
        SeleccionarComboPorTexto(CmbDesPeriodoEvaluacion, configuracion.PeriodoEvaluacion);
    }

    /// <summary>
    /// Assigning null first forces each grid to rebind even when the field still holds the same
    /// instance. This also removes any search or report filter that was applied to a grid.
    /// </summary>
    private void RefrescarTodo()
    {
        DgDashboardDesarrollo.ItemsSource = null;
        DgDashboardDesarrollo.ItemsSource = _dashboard;

        DgCapacitacionesDesarrollo.ItemsSource = null;
        DgCapacitacionesDesarrollo.ItemsSource = _capacitaciones;
        DgReportesDesarrollo.ItemsSource = null;
        DgReportesDesarrollo.ItemsSource = _reportes;
        ActualizarMetricasCapacitaciones();
    }

    /// <summary>
    /// Counts trainings by exact, case-sensitive state strings, so a state spelled differently is
    /// counted in none of the three. Total hours are summed over all trainings regardless of state.
    /// </summary>
    private void ActualizarMetricasCapacitaciones()
    {
        TxtCapProgramadas.Text = _capacitaciones.Count(x => x.Estado == "Programada").ToString();
        TxtCapCompletadas.Text = _capacitaciones.Count(x => x.Estado == "Completada").ToString();
        TxtCapPendientes.Text = _capacitaciones.Count(x => x.Estado == "Pendiente").ToString();
        TxtCapHoras.Text = _capacitaciones.Sum(x => x.Horas).ToString();
    }

    /// <summary>
    /// A bound DTO gives its id directly. Otherwise the selection's text is matched to an employee
    /// name, and the first match wins. If nothing matches, the result is 0, which the caller treats
    /// as "not found".
    /// </summary>
    private int ObtenerEmpleadoSeleccionadoId(ComboBox comboBox)
    {
        if (comboBox.SelectedItem is RRHHEmpleadoComboDto seleccionado)
            return seleccionado.EmpleadoId;

        var nombre = comboBox.SelectedItem?.ToString() ?? string.Empty;
        return _empleadosDb.FirstOrDefault(e => e.Nombre == nombre)?.EmpleadoId ?? 0;
    }

    /// <summary>
    /// Shows the success message after every reload, even a partial one; partial failures appear
    /// only in the TxtFuenteDatos status.
    /// </summary>
    private async void BtnDashActualizar_Click(object sender, RoutedEventArgs e)
    {
        await CargarDatosDesdeBaseAsync();
        MessageBox.Show("Dashboard RRHH actualizado desde PRIBEREN_DB.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Validation runs in this order: employee selected, name not blank, hours a positive whole
    /// number (for example "1.5" or "0" is rejected), and finally the employee id resolves to a
    /// value above zero.
    /// </summary>
    private async void BtnCapGuardar_Click(object sender, RoutedEventArgs e)
    {
        if (CmbCapEmpleado.SelectedItem == null)
        {
            MessageBox.Show("Seleccione un empleado.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(TxtCapNombre.Text))
        {
            MessageBox.Show("Debe ingresar el nombre de la capacitación.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtCapNombre.Focus();
            return;
        }

        if (!int.TryParse(TxtCapHorasForm.Text.Trim(), out var horas) || horas <= 0)
        {
            MessageBox.Show("Debe ingresar una cantidad de horas válida.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtCapHorasForm.Focus();
            return;
        }

        var empleadoId = ObtenerEmpleadoSeleccionadoId(CmbCapEmpleado);
        var nombre = TxtCapNombre.Text.Trim();
        var tipo = ComboTexto(CmbCapTipo);
        // A cleared date picker falls back to today.
        var fecha = DpCapFecha.SelectedDate ?? DateTime.Today;
        var estado = ComboTexto(CmbCapEstado);

        if (empleadoId <= 0)
        {
            MessageBox.Show("El empleado seleccionado no existe en PRIBEREN_DB.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            await _desarrolloService.RegistrarCapacitacionAsync(empleadoId, nombre, tipo, horas, fecha, estado);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "No se pudo guardar la capacitación en PRIBEREN_DB.\n\n" + App.UserSafeError(ex, "Operation"),
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Clears the form only after a successful save, so a failed save keeps the user's input
        // for another try. The full reload then shows the new row and updates the metrics.
        BtnCapLimpiar_Click(sender, e);
        await CargarDatosDesdeBaseAsync();
    }

    /// <summary>
    /// Returns the form to the same defaults CargarCombos sets.
    /// </summary>
    private void BtnCapLimpiar_Click(object sender, RoutedEventArgs e)
    {
        if (CmbCapEmpleado.Items.Count > 0) CmbCapEmpleado.SelectedIndex = 0;
        if (CmbCapTipo.Items.Count > 0) CmbCapTipo.SelectedIndex = 0;
        if (CmbCapEstado.Items.Count > 0) CmbCapEstado.SelectedIndex = 0;
        DpCapFecha.SelectedDate = DateTime.Today;
        TxtCapNombre.Clear();
        TxtCapHorasForm.Text = "1";
    }

    /// <summary>
    /// Binds the grid to a filtered snapshot list. New data does not appear in it until the filter
    /// changes or RefrescarTodo rebinds the full collection.
    /// </summary>
    private void TxtCapBuscar_TextChanged(object sender, TextChangedEventArgs e)
    {
        var filtro = TxtCapBuscar.Text.Trim();

        // The id is matched as an ordinal substring of its invariant text, so "12" matches ids 12
        // and 112. Hours use the current culture's ToString, and the text fields are compared
        // case-insensitively.
        DgCapacitacionesDesarrollo.ItemsSource = string.IsNullOrWhiteSpace(filtro)
            ? (IEnumerable)_capacitaciones
            : _capacitaciones.Where(x =>
                x.CapacitacionId.ToString(System.Globalization.CultureInfo.InvariantCulture).Contains(filtro, StringComparison.Ordinal) ||
                Contiene(x.Empleado, filtro) ||
                Contiene(x.Nombre, filtro) ||
                Contiene(x.Tipo, filtro) ||
                Contiene(x.Estado, filtro) ||
                x.Horas.ToString().Contains(filtro, StringComparison.Ordinal) ||
                Contiene(x.FechaTexto, filtro)).ToList();
    }

    /// <summary>
    /// Filters the full report collection, not the list currently shown by the search box.
    /// </summary>
    private void BtnRepGenerar_Click(object sender, RoutedEventArgs e)
    {
        if (!DpRepDesde.SelectedDate.HasValue || !DpRepHasta.SelectedDate.HasValue)
        {
            MessageBox.Show("Debe seleccionar fecha desde y fecha hasta.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (DpRepHasta.SelectedDate.Value.Date < DpRepDesde.SelectedDate.Value.Date)
        {
            MessageBox.Show("La fecha hasta no puede ser menor que la fecha desde.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var tipo = ComboTexto(CmbRepTipo);
        // The department combo holds plain strings, so its selection is read directly instead of
        // through ComboTexto.
        var departamento = CmbRepDepartamento.SelectedItem?.ToString() ?? "Todos";
        var estado = ComboTexto(CmbRepEstado);

        var fuente = _reportes.Where(x =>
            (tipo == "Todos" || x.TipoReporte == tipo) &&
            (departamento == "Todos" || x.Departamento == departamento) &&
            (estado == "Todos" || x.Estado == estado) &&
            x.Fecha.Date >= DpRepDesde.SelectedDate.Value.Date &&
            x.Fecha.Date <= DpRepHasta.SelectedDate.Value.Date).ToList();

        DgReportesDesarrollo.ItemsSource = fuente;
        MessageBox.Show($"Reporte generado correctamente. Registros encontrados: {fuente.Count}", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Only shows a message; no file is written.
    /// </summary>
    private void BtnRepPdf_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show("La exportación PDF aún no está habilitada en esta versión. No se generó ningún archivo.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Works like the training search: it binds a filtered snapshot list and matches the id as an
    /// ordinal substring.
    /// </summary>
    private void TxtRepBuscar_TextChanged(object sender, TextChangedEventArgs e)
    {
        var filtro = TxtRepBuscar.Text.Trim();

        // With an empty or whitespace filter the grid goes back to the full observable collection.
        DgReportesDesarrollo.ItemsSource = string.IsNullOrWhiteSpace(filtro)
            ? (IEnumerable)_reportes
            : _reportes.Where(x =>
                x.ReporteId.ToString(System.Globalization.CultureInfo.InvariantCulture).Contains(filtro, StringComparison.Ordinal) ||
                Contiene(x.TipoReporte, filtro) ||
                Contiene(x.Empleado, filtro) ||
                Contiene(x.Departamento, filtro) ||
                Contiene(x.Detalle, filtro) ||
                Contiene(x.Estado, filtro) ||
                Contiene(x.FechaTexto, filtro)).ToList();
    }

    /// <summary>
    /// Both numbers are checked before anything is sent. Days must be 1 to 365 and hours 1 to 24,
    /// so for example "0" or "400" days is rejected and focus moves to that box.
    /// </summary>
    private async void BtnConfigGuardar_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(TxtDesDiasVacaciones.Text.Trim(), out var diasVacaciones) || diasVacaciones < 1 || diasVacaciones > 365)
        {
            MessageBox.Show("Los días de vacaciones deben estar entre 1 y 365.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtDesDiasVacaciones.Focus();
            return;
        }

        if (!int.TryParse(TxtDesHorasLaborales.Text.Trim(), out var horasLaborales) || horasLaborales < 1 || horasLaborales > 24)
        {
            MessageBox.Show("Las horas laborales deben estar entre 1 y 24.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtDesHorasLaborales.Focus();
            return;
        }

        try
        {
            // `IsChecked == true` maps an unchecked or indeterminate checkbox (null) to false.
            await _desarrolloService.GuardarConfiguracionAsync(new RRHHDesarrolloConfiguracionDto
            {
                AsistenciaObligatoria = ChkDesAsistencia.IsChecked == true,
                EvaluacionActiva = ChkDesEvaluacion.IsChecked == true,
                VacacionesAutomaticas = ChkDesVacaciones.IsChecked == true,
                LicenciasAutomaticas = ChkDesLicencias.IsChecked == true,
                DiasVacaciones = diasVacaciones,
                HorasLaborales = horasLaborales,
                PeriodoEvaluacion = ComboTexto(CmbDesPeriodoEvaluacion),
                AlertarContratos = ChkDesContratos.IsChecked == true,
                AlertarVacaciones = ChkDesAlertaVacaciones.IsChecked == true,
                AlertarLicencias = ChkDesAlertaLicencias.IsChecked == true,
                AlertarEvaluaciones = ChkDesAlertaEvaluaciones.IsChecked == true,
                NotificarCorreo = ChkDesCorreo.IsChecked == true,
                NotificarSistema = ChkDesSistema.IsChecked == true,
                NotificarWhatsapp = ChkDesWhatsapp.IsChecked == true
            });
            MessageBox.Show("Configuración de RRHH guardada correctamente en PRIBEREN_DB.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                App.UserSafeError(ex, "Operation"),
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// CargarConfiguracionAsync handles its own failure with a warning, so this information message
    /// follows in either case.
    /// </summary>
    private async void BtnConfigRestaurar_Click(object sender, RoutedEventArgs e)
    {
        await CargarConfiguracionAsync();
        MessageBox.Show("Se restauraron los valores guardados en PRIBEREN_DB.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
    /// <summary>
    /// Selects the first item whose text equals the value, ignoring case, so "trimestral" selects
    /// an item "Trimestral". If nothing matches, it selects the first item, and with no items it
    /// changes nothing.
    /// </summary>
    private static void SeleccionarComboPorTexto(ComboBox combo, string? value)
    {
        for (var i = 0; i < combo.Items.Count; i++)
        {
            var item = combo.Items[i];
            var text = item is ComboBoxItem comboItem ? comboItem.Content?.ToString() : item?.ToString();
            if (string.Equals(text, value, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedIndex = i;
                return;
            }
        }

        if (combo.Items.Count > 0)
            combo.SelectedIndex = 0;
    }

}
