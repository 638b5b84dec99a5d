/*
 * Manages a human-resources window that shows employees, departments, positions, contracts, files,
 * documents and work history in read-only grids, with search boxes, summary counters and entry
 * forms. The constructor builds empty collections and binds them, and the Loaded handler then
 * fetches every list from the services and proposes the next employee code. Each list is rebuilt
 * wholesale by CargarDatosDesdeBaseAsync, which then calls RefrescarTodo to rebind the grids,
 * refill the name combos and recompute the counters. Every save handler validates its form, calls
 * a service, clears the form and reloads everything. Files, documents and history entries are
 * captured in RRHHRegistroWindow rather than in inline forms.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PRIBEREN.Data.Entities;
using PRIBEREN.Services;
using PRIBEREN.WPF.Helpers;
using Microsoft.Extensions.DependencyInjection;

namespace PRIBEREN.WPF.Views.RRHH;

public partial class RRHHPersonalWindow : Window
{
    /// <summary>
    /// These collections are never edited in place: each load swaps in new instances, so the grids
    /// only see new data after RefrescarTodo rebinds them.
    /// </summary>
    private System.Collections.ObjectModel.ObservableCollection<EmpleadoRRHH> _empleados;
    private System.Collections.ObjectModel.ObservableCollection<RRHHDepartamentoItemPersonal> _departamentos;
    private System.Collections.ObjectModel.ObservableCollection<RRHHCargoItemPersonal> _cargos;
    private System.Collections.ObjectModel.ObservableCollection<RRHHContratoItemPersonal> _contratos;
    private System.Collections.ObjectModel.ObservableCollection<RRHHExpedienteItemPersonal> _expedientes;
    private System.Collections.ObjectModel.ObservableCollection<RRHHDocumentoItemPersonal> _documentos;
    private System.Collections.ObjectModel.ObservableCollection<RRHHHistorialLaboralItemPersonal> _historial;
    /// <summary>
    /// Services are held for the window's lifetime and used only from UI event handlers, so their
    /// calls all start on the UI thread.
    /// </summary>
    private readonly EmpleadoService _empleadoService;
    private readonly DepartamentoService _departamentoService;
    private readonly CargoService _cargoService;
    private readonly ContratoService _contratoService;
    private readonly RRHHPersonalRecordsService _recordsService;
    /// <summary>
    /// A null value puts the department form in create mode, because the save handler then uses id
    /// 0; a non-null value makes the same handler update that department.
    /// </summary>
    private RRHHDepartamentoItemPersonal? _departamentoSeleccionado;
    /// <summary>
    /// Plays the same create-or-update role for the position form that _departamentoSeleccionado
    /// plays for departments.
    /// </summary>
    private RRHHCargoItemPersonal? _cargoSeleccionado;

    /// <summary>
    /// Resolves each service from the application container; GetRequiredService throws if a service
    /// is not registered, so the window cannot open without all five.
    /// </summary>
    public RRHHPersonalWindow()
        : this(
            App.CurrentServices.GetRequiredService<EmpleadoService>(),
            App.CurrentServices.GetRequiredService<DepartamentoService>(),
            App.CurrentServices.GetRequiredService<CargoService>(),
            App.CurrentServices.GetRequiredService<ContratoService>(),
            App.CurrentServices.GetRequiredService<RRHHPersonalRecordsService>())
    {
    }

    /// <summary>
    /// The constructor only binds empty collections; database data arrives in the Loaded handler,
    /// after the window has been shown.
    /// </summary>
    public RRHHPersonalWindow(
        EmpleadoService empleadoService,
        DepartamentoService departamentoService,
        CargoService cargoService,
        ContratoService contratoService,
        RRHHPersonalRecordsService recordsService)
    {
        InitializeComponent();
        _empleadoService = empleadoService;
        _departamentoService = departamentoService;
        _cargoService = cargoService;
        _contratoService = contratoService;
        _recordsService = recordsService;
        _empleados = new System.Collections.ObjectModel.ObservableCollection<EmpleadoRRHH>();
        _departamentos = new System.Collections.ObjectModel.ObservableCollection<RRHHDepartamentoItemPersonal>();
        _cargos = new System.Collections.ObjectModel.ObservableCollection<RRHHCargoItemPersonal>();
        _contratos = new System.Collections.ObjectModel.ObservableCollection<RRHHContratoItemPersonal>();
        _expedientes = new System.Collections.ObjectModel.ObservableCollection<RRHHExpedienteItemPersonal>();
        _documentos = new System.Collections.ObjectModel.ObservableCollection<RRHHDocumentoItemPersonal>();
        _historial = new System.Collections.ObjectModel.ObservableCollection<RRHHHistorialLaboralItemPersonal>();
        // Grids are set read-only first, and the combos and default form values are set before the
        // first bind, so the window displays consistent empty state until the load completes.
        ConfigurarDataGrids();
        CargarCombos();
        PrepararFormularios();
        RefrescarTodo();
        // The load runs before the next-code request so that the employee form's code is fetched
        // after the lists are in place; both methods catch their own errors and report them in a
        // message box.
        Loaded += async (_, _) =>
        {
            await CargarDatosDesdeBaseAsync();
            await PrepararNuevoEmpleadoAsync();
        };
    }

    /// <summary>
    /// Applies the shared read-only setup to all seven grids, so editing happens only through the
    /// forms and dialogs.
    /// </summary>
    private void ConfigurarDataGrids()
    {
        DataGridHelper.ConfigurarSoloLectura(DgEmpleadosPersonal);
        DataGridHelper.ConfigurarSoloLectura(DgDepartamentosPersonal);
        DataGridHelper.ConfigurarSoloLectura(DgCargosPersonal);
        DataGridHelper.ConfigurarSoloLectura(DgContratosPersonal);
        DataGridHelper.ConfigurarSoloLectura(DgExpedientesPersonal);
        DataGridHelper.ConfigurarSoloLectura(DgDocumentosPersonal);
        DataGridHelper.ConfigurarSoloLectura(DgHistorialPersonal);
    }

    /// <summary>
    /// Fetches all seven lists one after another and maps each entity into the grid row type,
    /// turning the Activo flag into "Activo" or "Inactivo" text and null strings into empty
    /// strings. Any failure stops the load, keeps the previous collections and shows a warning, so
    /// the grids continue showing the last good data.
    /// </summary>
    private async Task CargarDatosDesdeBaseAsync()
    {
        try
        {
            var departamentos = await _departamentoService.ObtenerTodosAsync();
            var cargos = await _cargoService.ObtenerTodosAsync();
            var empleados = await _empleadoService.ObtenerTodosAsync();
            var contratos = await _contratoService.ObtenerTodosAsync();
            var expedientes = await _recordsService.ObtenerExpedientesAsync();
            var documentos = await _recordsService.ObtenerDocumentosAsync();
            var historial = await _recordsService.ObtenerHistorialAsync();
            // Departments are replaced first because the position and employee mappings below fall
            // back to ObtenerNombreDepartamento, which reads this field; the collection
            // constructor enumerates the Select at once, so the new list is already filled when
            // those mappings run.
            _departamentos = new System.Collections.ObjectModel.ObservableCollection<RRHHDepartamentoItemPersonal>(
                departamentos.Select(d => new RRHHDepartamentoItemPersonal
                {
                    DepartamentoId = d.DepartamentoId,
                    Nombre = d.Nombre,
                    Descripcion = d.Descripcion ?? string.Empty,
                    Estado = d.Activo ? "Activo" : "Inactivo",
                    FechaCreacion = d.FechaCreacion
                }));
            // When the navigation property is not loaded, the department name comes from the list
            // just built; for example, a position with DepartamentoId 3 and no loaded Departamento
            // gets the name of department 3, or an empty string if none has that id.
            _cargos = new System.Collections.ObjectModel.ObservableCollection<RRHHCargoItemPersonal>(
                cargos.Select(c => new RRHHCargoItemPersonal
                {
                    CargoId = c.CargoId,
                    DepartamentoId = c.DepartamentoId,
                    Nombre = c.Nombre,
                    Departamento = c.Departamento?.Nombre ?? ObtenerNombreDepartamento(c.DepartamentoId),
                    Descripcion = c.Descripcion ?? string.Empty,
                    SalarioBase = c.SalarioBase,
                    Estado = c.Activo ? "Activo" : "Inactivo"
                }));
            // Employees are mapped after both departments and positions are replaced, so the name
            // fallbacks read current data. The display name joins given and family names and
            // trims, so an empty family name leaves no trailing space.
            _empleados = new System.Collections.ObjectModel.ObservableCollection<EmpleadoRRHH>(
                empleados.Select(e => new EmpleadoRRHH
                {
                    EmpleadoId = e.EmpleadoId,
                    DepartamentoId = e.DepartamentoId,
                    CargoId = e.CargoId,
                    Codigo = e.Codigo,
                    Nombre = $"{e.Nombres} {e.Apellidos}".Trim(),
                    Cedula = e.Cedula ?? string.Empty,
                    Departamento = e.Departamento?.Nombre ?? ObtenerNombreDepartamento(e.DepartamentoId),
                    Cargo = e.Cargo?.Nombre ?? ObtenerNombreCargo(e.CargoId),
                    Telefono = e.Telefono ?? string.Empty,
                    Correo = e.Correo ?? string.Empty,
                    SalarioBase = e.SalarioBase,
                    Estado = e.Estado
                }));
            // A contract whose employee is not loaded shows an empty employee name rather than an
            // id.
            _contratos = new System.Collections.ObjectModel.ObservableCollection<RRHHContratoItemPersonal>(
                contratos.Select(c => new RRHHContratoItemPersonal
                {
                    ContratoId = c.ContratoId,
                    EmpleadoId = c.EmpleadoId,
                    Empleado = c.Empleado is null ? string.Empty : $"{c.Empleado.Nombres} {c.Empleado.Apellidos}".Trim(),
                    TipoContrato = c.TipoContrato,
                    FechaInicio = c.FechaInicio,
                    FechaFin = c.FechaFin,
                    Salario = c.Salario,
                    Estado = c.Estado
                }));
            // Files, documents and history arrive from the records service already holding display
            // text, so these mappings copy fields one to one.
            _expedientes = new System.Collections.ObjectModel.ObservableCollection<RRHHExpedienteItemPersonal>(
                expedientes.Select(x => new RRHHExpedienteItemPersonal
                {
                    ExpedienteId = x.ExpedienteId,
                    Empleado = x.Empleado,
                    TipoDocumento = x.TipoDocumento,
                    FechaDocumento = x.FechaDocumento,
                    Descripcion = x.Descripcion,
                    Estado = x.Estado
                }));
            _documentos = new System.Collections.ObjectModel.ObservableCollection<RRHHDocumentoItemPersonal>(
                documentos.Select(x => new RRHHDocumentoItemPersonal
                {
                    DocumentoId = x.DocumentoId,
                    Empleado = x.Empleado,
                    TipoDocumento = x.TipoDocumento,
                    NombreDocumento = x.NombreDocumento,
                    FechaEmision = x.FechaEmision,
                    FechaVencimiento = x.FechaVencimiento,
                    Estado = x.Estado,
                    Observacion = x.Observacion
                }));
            _historial = new System.Collections.ObjectModel.ObservableCollection<RRHHHistorialLaboralItemPersonal>(
                historial.Select(x => new RRHHHistorialLaboralItemPersonal
                {
                    HistorialId = x.HistorialId,
                    Empleado = x.Empleado,
                    TipoMovimiento = x.TipoMovimiento,
                    Fecha = x.Fecha,
                    Origen = x.Origen,
                    Destino = x.Destino,
                    Observacion = x.Observacion
                }));
            // Rebinding happens only on success; on failure the grids keep their old sources.
            RefrescarTodo();
        }
        catch (Exception ex)
        {
            // App.UserSafeError produces the text shown to the user for the exception, so the raw
            // exception is not placed in the dialog directly.
            MessageBox.Show(
                "No se pudieron cargar los datos de RRHH desde PRIBEREN_DB.\n\n" + App.UserSafeError(ex, "Operation"),
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The combos hold plain name strings, not entities, so the save handlers map a selected name
    /// back to an id by searching the collections; with duplicate names, the first match in the
    /// collection wins.
    /// </summary>
    private void CargarCombos()
    {
        var departamentos = _departamentos.Select(x => x.Nombre).ToArray();
        var cargos = _cargos.Select(x => x.Nombre).ToArray();
        var empleados = _empleados.Select(x => x.Nombre).ToArray();

        // Both department combos share one array instance built from the current list.
        CmbEmpDepartamento.ItemsSource = departamentos;
        CmbCargoDepartamento.ItemsSource = departamentos;
        CmbEmpCargo.ItemsSource = cargos;
        CmbConEmpleado.ItemsSource = empleados;
    }

    /// <summary>
    /// Sets the default values of every form. The code box is read-only, so the employee code
    /// always comes from the service and never from typed input.
    /// </summary>
    private void PrepararFormularios()
    {
        // This placeholder stays until PrepararNuevoEmpleadoAsync replaces it with the next code
        // after loading.
        TxtEmpCodigo.Text = "Automático";
        TxtEmpCodigo.IsReadOnly = true;
        CmbEmpDepartamento.SelectedIndex = 0;
        CmbEmpCargo.SelectedIndex = 0;
        CmbEmpEstado.SelectedIndex = 0;
        CmbDepEstado.SelectedIndex = 0;
        CmbCargoDepartamento.SelectedIndex = 0;
        CmbCargoEstado.SelectedIndex = 0;
        CmbConEmpleado.SelectedIndex = 0;
        CmbConTipo.SelectedIndex = 0;
        CmbConEstado.SelectedIndex = 0;
        // The contract defaults to a one-year term starting today, for example from 10 March to 10
        // March of the next year.
        DpConInicio.SelectedDate = DateTime.Today;
        DpConFin.SelectedDate = DateTime.Today.AddYears(1);
        TxtConSalarioForm.Text = "0.00";
    }

    /// <summary>
    /// Shows the code the service proposes for the next employee; on failure the box keeps its
    /// previous text and a warning is shown.
    /// </summary>
    private async Task PrepararNuevoEmpleadoAsync()
    {
        try
        {
            TxtEmpCodigo.Text = await _empleadoService.ObtenerSiguienteCodigoAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(App.UserSafeError(ex, "Operation"), "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Both wrappers delegate to FormHelper, so combo-text reading and search matching follow its
    /// rules in every form and filter here.
    /// </summary>
    private static string ComboTexto(ComboBox combo) => FormHelper.GetComboText(combo);

    private static bool Contiene(string? origen, string filtro) => FormHelper.ContainsText(origen, filtro);

    /// <summary>
    /// Returns an empty string when no department has the id, so grid cells show blank rather than
    /// null.
    /// </summary>
    private string ObtenerNombreDepartamento(int? departamentoId) =>
        _departamentos.FirstOrDefault(d => d.DepartamentoId == departamentoId)?.Nombre ?? string.Empty;

    private string ObtenerNombreCargo(int? cargoId) =>
        _cargos.FirstOrDefault(c => c.CargoId == cargoId)?.Nombre ?? string.Empty;

    /// <summary>
    /// Whitespace-only text counts as empty; on failure the user is warned and focus moves to the
    /// box, so the caller only has to return.
    /// </summary>
    private static bool ValidarTexto(TextBox textBox, string mensaje)
    {
        if (!string.IsNullOrWhiteSpace(textBox.Text))
        {
            return true;
        }

        MessageBox.Show(mensaje, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        textBox.Focus();
        return false;
    }

    /// <summary>
    /// Commas are removed and the text parsed with the invariant culture, so "1,250.50" becomes
    /// "1250.50" and yields 1250.50. NumberStyles.Number also accepts a sign and surrounding
    /// spaces; empty or non-numeric text warns, focuses the box and returns false with valor set to
    /// 0.
    /// </summary>
    private static bool ValidarDecimal(TextBox textBox, string mensaje, out decimal valor)
    {
        if (decimal.TryParse(textBox.Text.Trim().Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out valor))
        {
            return true;
        }

        MessageBox.Show(mensaje, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        textBox.Focus();
        return false;
    }

    /// <summary>
    /// Each grid source is cleared and then set again, which makes the grid rebind even when the
    /// reference has not changed. Any filtered list a search handler had assigned is replaced by
    /// the full collection.
    /// </summary>
    private void RefrescarTodo()
    {
        DgEmpleadosPersonal.ItemsSource = null;
        DgEmpleadosPersonal.ItemsSource = _empleados;
        DgDepartamentosPersonal.ItemsSource = null;
        DgDepartamentosPersonal.ItemsSource = _departamentos;
        DgCargosPersonal.ItemsSource = null;
        DgCargosPersonal.ItemsSource = _cargos;
        DgContratosPersonal.ItemsSource = null;
        DgContratosPersonal.ItemsSource = _contratos;
        DgExpedientesPersonal.ItemsSource = null;
        DgExpedientesPersonal.ItemsSource = _expedientes;
        DgDocumentosPersonal.ItemsSource = null;
        DgDocumentosPersonal.ItemsSource = _documentos;
        DgHistorialPersonal.ItemsSource = null;
        DgHistorialPersonal.ItemsSource = _historial;
        // Combos and counters are rebuilt from the same collections just bound, so they match the
        // grids.
        CargarCombos();
        ActualizarMetricas();
    }

    /// <summary>
    /// Counters compare exact state and movement strings, so a state spelled differently in the
    /// data is counted only in the totals. Counts use the current culture, while money uses
    /// Dominican Republic currency formatting.
    /// </summary>
    private void ActualizarMetricas()
    {
        TxtEmpTotal.Text = _empleados.Count.ToString(CultureInfo.CurrentCulture);
        TxtEmpActivos.Text = _empleados.Count(x => x.Estado == "Activo").ToString(CultureInfo.CurrentCulture);
        TxtEmpVacaciones.Text = _empleados.Count(x => x.Estado == "Vacaciones").ToString(CultureInfo.CurrentCulture);
        TxtEmpInactivos.Text = _empleados.Count(x => x.Estado == "Inactivo").ToString(CultureInfo.CurrentCulture);
        // Payroll sums base salaries of every employee not marked "Inactivo", so states such as
        // "Vacaciones" are included; for example salaries 30000 and 45000 with one of them
        // inactive give 30000.
        TxtEmpNomina.Text = _empleados.Where(x => x.Estado != "Inactivo").Sum(x => x.SalarioBase).ToString("C2", CultureInfo.GetCultureInfo("es-DO"));
        TxtEmpFuente.Text = "PRIBEREN_DB";

        TxtDepTotal.Text = _departamentos.Count.ToString(CultureInfo.CurrentCulture);
        TxtDepActivos.Text = _departamentos.Count(x => x.Estado == "Activo").ToString(CultureInfo.CurrentCulture);
        TxtDepInactivos.Text = _departamentos.Count(x => x.Estado == "Inactivo").ToString(CultureInfo.CurrentCulture);
        // This shows the same number as the department total.
        TxtDepAreas.Text = _departamentos.Count.ToString(CultureInfo.CurrentCulture);

        TxtCargoTotal.Text = _cargos.Count.ToString(CultureInfo.CurrentCulture);
        TxtCargoActivos.Text = _cargos.Count(x => x.Estado == "Activo").ToString(CultureInfo.CurrentCulture);
        TxtCargoInactivos.Text = _cargos.Count(x => x.Estado == "Inactivo").ToString(CultureInfo.CurrentCulture);
        // Average throws on an empty sequence, so an empty position list shows a fixed zero text
        // instead.
        TxtCargoPromedio.Text = _cargos.Count == 0 ? "$0.00" : _cargos.Average(x => x.SalarioBase).ToString("C2", CultureInfo.GetCultureInfo("es-DO"));

        TxtConTotal.Text = _contratos.Count.ToString(CultureInfo.CurrentCulture);
        TxtConActivos.Text = _contratos.Count(x => x.Estado == "Activo").ToString(CultureInfo.CurrentCulture);
        TxtConVencidos.Text = _contratos.Count(x => x.Estado == "Vencido").ToString(CultureInfo.CurrentCulture);
        // The contract salary total includes contracts in every state, vencidos included.
        TxtConSalario.Text = _contratos.Sum(x => x.Salario).ToString("C2", CultureInfo.GetCultureInfo("es-DO"));

        TxtExpTotal.Text = _expedientes.Count.ToString(CultureInfo.CurrentCulture);
        TxtExpVigentes.Text = _expedientes.Count(x => x.Estado == "Vigente").ToString(CultureInfo.CurrentCulture);
        TxtExpPendientes.Text = _expedientes.Count(x => x.Estado == "Pendiente").ToString(CultureInfo.CurrentCulture);
        TxtExpVencidos.Text = _expedientes.Count(x => x.Estado == "Vencido").ToString(CultureInfo.CurrentCulture);

        TxtDocTotal.Text = _documentos.Count.ToString(CultureInfo.CurrentCulture);
        TxtDocPendientes.Text = _documentos.Count(x => x.Estado == "Pendiente").ToString(CultureInfo.CurrentCulture);
        TxtDocAprobados.Text = _documentos.Count(x => x.Estado == "Aprobado").ToString(CultureInfo.CurrentCulture);
        TxtDocVencidos.Text = _documentos.Count(x => x.Estado == "Vencido").ToString(CultureInfo.CurrentCulture);

        TxtHisTotal.Text = _historial.Count.ToString(CultureInfo.CurrentCulture);
        TxtHisAscensos.Text = _historial.Count(x => x.TipoMovimiento == "Ascenso").ToString(CultureInfo.CurrentCulture);
        TxtHisCambios.Text = _historial.Count(x => x.TipoMovimiento == "Cambio de Cargo").ToString(CultureInfo.CurrentCulture);
        TxtHisTraslados.Text = _historial.Count(x => x.TipoMovimiento == "Traslado").ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Validates names and salary before resolving combo names to ids, so no service call is made
    /// with incomplete data.
    /// </summary>
    private async void BtnEmpGuardar_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarTexto(TxtEmpNombres, "Debe ingresar los nombres.")) return;
        if (!ValidarTexto(TxtEmpApellidos, "Debe ingresar los apellidos.")) return;
        if (!ValidarDecimal(TxtEmpSalario, "Debe ingresar un salario base válido.", out var salarioBase)) return;

        // The selected items are the name strings from CargarCombos, so the id is found by name.
        var departamento = CmbEmpDepartamento.SelectedItem?.ToString() ?? string.Empty;
        var cargo = CmbEmpCargo.SelectedItem?.ToString() ?? string.Empty;
        var departamentoId = _departamentos.FirstOrDefault(d => d.Nombre == departamento)?.DepartamentoId;
        // The position is first sought by name within the chosen department and then by name
        // alone. For example, with "Analista" under departments 1 and 2 and department 2 selected,
        // department 2's position is used; if department 2 has none, the first "Analista" in the
        // list is taken.
        var cargoId = (_cargos.FirstOrDefault(c => c.Nombre == cargo && c.DepartamentoId == departamentoId)
            ?? _cargos.FirstOrDefault(c => c.Nombre == cargo))?.CargoId;

        // An unknown name or an empty combo leaves an id null, and the save stops before calling
        // the service.
        if (departamentoId is null || cargoId is null)
        {
            MessageBox.Show("Debe seleccionar un departamento y un cargo válidos.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The code is requested again at save time instead of read from the box, and is
            // written into both code fields of the new employee.
            var codigo = await _empleadoService.ObtenerSiguienteCodigoAsync();
            await _empleadoService.CrearAsync(new Empleado
            {
                Codigo = codigo,
                CodigoEmpleado = codigo,
                Nombres = TxtEmpNombres.Text.Trim(),
                Apellidos = TxtEmpApellidos.Text.Trim(),
                Cedula = TxtEmpCedula.Text.Trim(),
                DepartamentoId = departamentoId,
                CargoId = cargoId,
                Telefono = TxtEmpTelefono.Text.Trim(),
                Correo = TxtEmpCorreo.Text.Trim(),
                SalarioBase = salarioBase,
                Estado = ComboTexto(CmbEmpEstado),
                Activo = ComboTexto(CmbEmpEstado) != "Inactivo",
                FechaIngreso = DateTime.Today
            });

            // Clears the form first, then reloads all lists, then shows the next code for the
            // following entry.
            BtnEmpLimpiar_Click(sender, e);
            await CargarDatosDesdeBaseAsync();
            await PrepararNuevoEmpleadoAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(App.UserSafeError(ex, "Operation"), "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The field resets follow an await, so they run only after the code request completes.
    /// </summary>
    private async void BtnEmpLimpiar_Click(object sender, RoutedEventArgs e)
    {
        await PrepararNuevoEmpleadoAsync();
        TxtEmpNombres.Clear();
        TxtEmpApellidos.Clear();
        TxtEmpCedula.Clear();
        TxtEmpTelefono.Clear();
        TxtEmpCorreo.Clear();
        TxtEmpSalario.Text = "0.00";
        CmbEmpDepartamento.SelectedIndex = 0;
        CmbEmpCargo.SelectedIndex = 0;
        CmbEmpEstado.SelectedIndex = 0;
    }

    /// <summary>
    /// A blank filter restores the full collection; otherwise the grid gets a fixed list of matches
    /// that is not updated by later reloads until the text changes or RefrescarTodo runs.
    /// </summary>
    private void TxtEmpBuscar_TextChanged(object sender, TextChangedEventArgs e)
    {
        var filtro = TxtEmpBuscar.Text.Trim();
        DgEmpleadosPersonal.ItemsSource = string.IsNullOrWhiteSpace(filtro)
            ? (IEnumerable<EmpleadoRRHH>)_empleados
            : _empleados.Where(x => Contiene(x.Codigo, filtro) || Contiene(x.Nombre, filtro) || Contiene(x.Cedula, filtro) || Contiene(x.Departamento, filtro) || Contiene(x.Cargo, filtro) || Contiene(x.Telefono, filtro) || Contiene(x.Correo, filtro) || Contiene(x.Estado, filtro)).ToList();
    }

    /// <summary>
    /// Saves either a new department or changes to the selected one, depending on
    /// _departamentoSeleccionado, then clears the form and reloads.
    /// </summary>
    private async void BtnDepGuardar_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarTexto(TxtDepNombre, "Debe ingresar el nombre del departamento.")) return;

        try
        {
            // Activo is true only when the state text is exactly "Activo"; any other state saves
            // as inactive.
            var entity = new Departamento
            {
                DepartamentoId = _departamentoSeleccionado?.DepartamentoId ?? 0,
                Nombre = TxtDepNombre.Text.Trim(),
                Descripcion = TxtDepDescripcion.Text.Trim(),
                Activo = ComboTexto(CmbDepEstado) == "Activo"
            };

            // An id of 0 or less means create; a positive id comes only from a selected
            // department.
            if (entity.DepartamentoId <= 0)
            {
                await _departamentoService.CrearAsync(entity);
            }
            else
            {
                await _departamentoService.ActualizarAsync(entity);
            }

            BtnDepLimpiar_Click(sender, e);
            await CargarDatosDesdeBaseAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(App.UserSafeError(ex, "Operation"), "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Clearing the selection puts the form back in create mode, and the button caption returns to
    /// "Guardar".
    /// </summary>
    private void BtnDepLimpiar_Click(object sender, RoutedEventArgs e)
    {
        _departamentoSeleccionado = null;
        TxtDepNombre.Clear();
        TxtDepDescripcion.Clear();
        CmbDepEstado.SelectedIndex = 0;
        BtnDepGuardar.Content = "Guardar";
    }

    /// <summary>
    /// Ids are matched as ordinal substrings of their invariant text, so filter "1" matches ids 1,
    /// 10 and 21; the other fields go through Contiene.
    /// </summary>
    private void TxtDepBuscar_TextChanged(object sender, TextChangedEventArgs e)
    {
        var filtro = TxtDepBuscar.Text.Trim();
        DgDepartamentosPersonal.ItemsSource = string.IsNullOrWhiteSpace(filtro)
            ? (IEnumerable<RRHHDepartamentoItemPersonal>)_departamentos
            : _departamentos.Where(x => x.DepartamentoId.ToString(CultureInfo.InvariantCulture).Contains(filtro, System.StringComparison.Ordinal) || Contiene(x.Nombre, filtro) || Contiene(x.Descripcion, filtro) || Contiene(x.Estado, filtro)).ToList();
    }

    /// <summary>
    /// Saves a position in create or update mode, like the department form, after checking name,
    /// salary and department.
    /// </summary>
    private async void BtnCargoGuardar_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarTexto(TxtCargoNombre, "Debe ingresar el nombre del cargo.")) return;
        if (!ValidarDecimal(TxtCargoSalario, "Debe ingresar un salario válido.", out var salario)) return;

        // The department is resolved from its combo name; a name not in the list stops the save
        // with a warning.
        var departamento = CmbCargoDepartamento.SelectedItem?.ToString() ?? string.Empty;
        var departamentoId = _departamentos.FirstOrDefault(d => d.Nombre == departamento)?.DepartamentoId;

        if (departamentoId is null)
        {
            MessageBox.Show("Debe seleccionar un departamento válido.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The position id comes from _cargoSeleccionado, so with no selection 0 is used and
            // the service is asked to create.
            var entity = new Cargo
            {
                CargoId = _cargoSeleccionado?.CargoId ?? 0,
                DepartamentoId = departamentoId,
                Nombre = TxtCargoNombre.Text.Trim(),
                Descripcion = TxtCargoDescripcion.Text.Trim(),
                SalarioBase = salario,
                Activo = ComboTexto(CmbCargoEstado) == "Activo"
            };

            if (entity.CargoId <= 0)
            {
                await _cargoService.CrearAsync(entity);
            }
            else
            {
                await _cargoService.ActualizarAsync(entity);
            }

            // Clears the form before reloading, so the next save starts in create mode.
            BtnCargoLimpiar_Click(sender, e);
            await CargarDatosDesdeBaseAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(App.UserSafeError(ex, "Operation"), "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Leaves the salary box empty, so saving without typing a salary fails validation.
    /// </summary>
    private void BtnCargoLimpiar_Click(object sender, RoutedEventArgs e)
    {
        _cargoSeleccionado = null;
        TxtCargoNombre.Clear();
        TxtCargoDescripcion.Clear();
        TxtCargoSalario.Clear();
        CmbCargoDepartamento.SelectedIndex = 0;
        CmbCargoEstado.SelectedIndex = 0;
        BtnCargoGuardar.Content = "Guardar";
    }

    /// <summary>
    /// Uses the same id and text matching as the department search.
    /// </summary>
    private void TxtCargoBuscar_TextChanged(object sender, TextChangedEventArgs e)
    {
        var filtro = TxtCargoBuscar.Text.Trim();
        DgCargosPersonal.ItemsSource = string.IsNullOrWhiteSpace(filtro)
            ? (IEnumerable<RRHHCargoItemPersonal>)_cargos
            : _cargos.Where(x => x.CargoId.ToString(CultureInfo.InvariantCulture).Contains(filtro, System.StringComparison.Ordinal) || Contiene(x.Nombre, filtro) || Contiene(x.Departamento, filtro) || Contiene(x.Descripcion, filtro) || Contiene(x.Estado, filtro)).ToList();
    }

    /// <summary>
    /// Creates a contract for the employee chosen in the combo; this form has no update mode.
    /// </summary>
    private async void BtnConGuardar_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarDecimal(TxtConSalarioForm, "Debe ingresar un salario válido.", out var salario)) return;

        var empleadoNombre = CmbConEmpleado.SelectedItem?.ToString() ?? string.Empty;
        // The combo items come from _empleados in the same order, so the selected index first
        // points at the matching entry. With no selection the index is -1 and ElementAtOrDefault
        // returns null.
        var seleccionado = _empleados.ElementAtOrDefault(CmbConEmpleado.SelectedIndex);
        // The indexed entry is used only if its name equals the selected text; otherwise the first
        // employee with that name is taken. With nothing selected the name is empty, so no match
        // is found and the id becomes 0.
        var empleadoId = (seleccionado?.Nombre == empleadoNombre ? seleccionado : _empleados.FirstOrDefault(x => x.Nombre == empleadoNombre))?.EmpleadoId ?? 0;

        // Id 0 means no employee was resolved, and the contract is not created.
        if (empleadoId <= 0)
        {
            MessageBox.Show("Debe seleccionar un empleado válido.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // A missing start date falls back to today, while a missing end date is passed as
            // null.
            await _contratoService.CrearAsync(new Contrato
            {
                EmpleadoId = empleadoId,
                TipoContrato = ComboTexto(CmbConTipo),
                FechaInicio = DpConInicio.SelectedDate ?? DateTime.Today,
                FechaFin = DpConFin.SelectedDate,
                Salario = salario,
                Estado = ComboTexto(CmbConEstado)
            });

            // Resets the form to today and a one-year term before reloading the lists.
            BtnConLimpiar_Click(sender, e);
            await CargarDatosDesdeBaseAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(App.UserSafeError(ex, "Operation"), "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Restores the same contract defaults PrepararFormularios sets.
    /// </summary>
    private void BtnConLimpiar_Click(object sender, RoutedEventArgs e)
    {
        CmbConEmpleado.SelectedIndex = 0;
        CmbConTipo.SelectedIndex = 0;
        DpConInicio.SelectedDate = DateTime.Today;
        DpConFin.SelectedDate = DateTime.Today.AddYears(1);
        TxtConSalarioForm.Text = "0.00";
        CmbConEstado.SelectedIndex = 0;
    }

    /// <summary>
    /// Matches contract id as an ordinal substring and employee name, type and state through
    /// Contiene.
    /// </summary>
    private void TxtConBuscar_TextChanged(object sender, TextChangedEventArgs e)
    {
        var filtro = TxtConBuscar.Text.Trim();
        DgContratosPersonal.ItemsSource = string.IsNullOrWhiteSpace(filtro)
            ? (IEnumerable<RRHHContratoItemPersonal>)_contratos
            : _contratos.Where(x => x.ContratoId.ToString(CultureInfo.InvariantCulture).Contains(filtro, System.StringComparison.Ordinal) || Contiene(x.Empleado, filtro) || Contiene(x.TipoContrato, filtro) || Contiene(x.Estado, filtro)).ToList();
    }

    /// <summary>
    /// Each button opens the shared record dialog in its own mode.
    /// </summary>
    private async void BtnNuevoExpediente_Click(object sender, RoutedEventArgs e) =>
        await OpenPersonalRecordAsync(RRHHRecordKind.Expediente);

    private async void BtnNuevoDocumento_Click(object sender, RoutedEventArgs e) =>
        await OpenPersonalRecordAsync(RRHHRecordKind.Documento);

    private async void BtnNuevoHistorial_Click(object sender, RoutedEventArgs e) =>
        await OpenPersonalRecordAsync(RRHHRecordKind.Historial);

    /// <summary>
    /// Opens a modal dialog to capture a file, document or history entry, sends it to the records
    /// service and reloads. Cancelling or closing the dialog without a true result saves nothing.
    /// </summary>
    private async Task OpenPersonalRecordAsync(RRHHRecordKind kind)
    {
        // Only employees with a positive id whose state is not "Inactivo" are offered in the
        // dialog.
        var employees = _empleados
            .Where(x => x.EmpleadoId > 0 && x.Estado != "Inactivo")
            .Select(x => new RRHHEmpleadoComboDto { EmpleadoId = x.EmpleadoId, Nombre = x.Nombre })
            .ToList();
        // Owner is set so the dialog stays over this window while modal.
        var dialog = new RRHHRegistroWindow(kind, employees) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Each kind builds its own request; the dialog's generic fields are passed in the
            // order each request constructor takes them.
            switch (kind)
            {
                case RRHHRecordKind.Expediente:
                    await _recordsService.RegistrarExpedienteAsync(new RRHHExpedienteRequest(dialog.EmployeeId, dialog.Value1, dialog.Date1, dialog.Notes, dialog.State));
                    break;
                case RRHHRecordKind.Documento:
                    await _recordsService.RegistrarDocumentoAsync(new RRHHDocumentoRequest(dialog.EmployeeId, dialog.Value1, dialog.Value2, dialog.Date1, dialog.OptionalDate2, dialog.State, dialog.Notes));
                    break;
                case RRHHRecordKind.Historial:
                    await _recordsService.RegistrarHistorialAsync(new RRHHHistorialRequest(dialog.EmployeeId, dialog.Value1, dialog.Date1, dialog.Value2, dialog.Value3, dialog.Notes));
                    break;
                // Thrown inside the try, so an unsupported kind ends in the warning box rather
                // than escaping the handler.
                default:
                    throw new System.InvalidOperationException("Tipo de registro personal no compatible.");
            }

            // CargarDatosDesdeBaseAsync handles its own errors, so the success message still
            // appears after a failed reload, following that reload's warning.
            await CargarDatosDesdeBaseAsync();
            MessageBox.Show("Registro guardado correctamente.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(App.UserSafeError(ex, "Operation"), "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Search matches id as an ordinal substring and the text fields through Contiene.
    /// </summary>
    private void TxtExpBuscar_TextChanged(object sender, TextChangedEventArgs e)
    {
        var filtro = TxtExpBuscar.Text.Trim();
        DgExpedientesPersonal.ItemsSource = string.IsNullOrWhiteSpace(filtro)
            ? (IEnumerable<RRHHExpedienteItemPersonal>)_expedientes
            : _expedientes.Where(x => x.ExpedienteId.ToString(CultureInfo.InvariantCulture).Contains(filtro, System.StringComparison.Ordinal) || Contiene(x.Empleado, filtro) || Contiene(x.TipoDocumento, filtro) || Contiene(x.Descripcion, filtro) || Contiene(x.Estado, filtro)).ToList();
    }

    /// <summary>
    /// Also searches the observation text, so notes can be used to find documents.
    /// </summary>
    private void TxtDocBuscar_TextChanged(object sender, TextChangedEventArgs e)
    {
        var filtro = TxtDocBuscar.Text.Trim();
        DgDocumentosPersonal.ItemsSource = string.IsNullOrWhiteSpace(filtro)
            ? (IEnumerable<RRHHDocumentoItemPersonal>)_documentos
            : _documentos.Where(x => x.DocumentoId.ToString(CultureInfo.InvariantCulture).Contains(filtro, System.StringComparison.Ordinal) || Contiene(x.Empleado, filtro) || Contiene(x.TipoDocumento, filtro) || Contiene(x.NombreDocumento, filtro) || Contiene(x.Estado, filtro) || Contiene(x.Observacion, filtro)).ToList();
    }

    /// <summary>
    /// Searches origin and destination as well as movement type, employee and observation.
    /// </summary>
    private void TxtHisBuscar_TextChanged(object sender, TextChangedEventArgs e)
    {
        var filtro = TxtHisBuscar.Text.Trim();
        DgHistorialPersonal.ItemsSource = string.IsNullOrWhiteSpace(filtro)
            ? (IEnumerable<RRHHHistorialLaboralItemPersonal>)_historial
            : _historial.Where(x => x.HistorialId.ToString(CultureInfo.InvariantCulture).Contains(filtro, System.StringComparison.Ordinal) || Contiene(x.Empleado, filtro) || Contiene(x.TipoMovimiento, filtro) || Contiene(x.Origen, filtro) || Contiene(x.Destino, filtro) || Contiene(x.Observacion, filtro)).ToList();
    }

    /// <summary>
    /// Closes the window without saving any form in progress.
    /// </summary>
    private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();
}
