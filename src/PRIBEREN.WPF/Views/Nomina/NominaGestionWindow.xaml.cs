/*
 * Manages payroll in one window with four tabs: pay concepts, pay periods, payroll history and a
 * per-employee report. The constructor resolves NominaService, makes the grids read-only, fills
 * the forms with defaults and does a first refresh on empty data. When the window loads, it reads
 * every payroll with its details and fills two lists: one history row per payroll and one report
 * row per employee detail. Each filter method builds a new filtered list and binds it to its grid,
 * and the export and print actions read that bound list back. Concept and period edits act only on
 * the in-window collections, and the two "seleccionado" fields switch each form between adding and
 * updating.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

using Microsoft.Extensions.DependencyInjection;

using PRIBEREN.Data.Entities;
using PRIBEREN.Reporting;
using PRIBEREN.Services;

namespace PRIBEREN.WPF.Views.Nomina;

public partial class NominaGestionWindow : Window
{
    /// <summary>
    /// Concept rows created or edited in the form; the grid is bound to a filtered copy, not to
    /// this collection.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<ConceptoNominaGestionItem> _conceptos = new();
    /// <summary>
    /// Period rows created or edited in the form; the grid shows a filtered copy.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<PeriodoNominaGestionItem> _periodos = new();
    /// <summary>
    /// One row per payroll read from NominaService; cleared and rebuilt on every load.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<NominaHistoricoGestionItem> _historico = new();
    /// <summary>
    /// One row per employee detail line, across all loaded payrolls; rebuilt with _historico.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<NominaReporteGestionItem> _reportes = new();
    private readonly NominaService _nominaService;
    /// <summary>
    /// Fixed Dominican Spanish culture, so every currency amount formatted with "C2" uses that
    /// culture's symbol and two decimals, while plain counts use the current culture.
    /// </summary>
    private readonly CultureInfo _cultura = CultureInfo.GetCultureInfo("es-DO");

    /// <summary>
    /// When set, the concept form is in edit mode and saving overwrites this object in place
    /// instead of adding a new one.
    /// </summary>
    private ConceptoNominaGestionItem? _conceptoSeleccionado;
    /// <summary>
    /// Edit-mode target for the period form, used the same way as _conceptoSeleccionado.
    /// </summary>
    private PeriodoNominaGestionItem? _periodoSeleccionado;

    public NominaGestionWindow()
    {
        InitializeComponent();

        // GetRequiredService throws if NominaService is not registered, so construction fails
        // before any data is loaded.
        _nominaService = App.CurrentServices.GetRequiredService<NominaService>();

        // Grid setup and form defaults must come before RefrescarTodo, because the history and
        // report filters read the date pickers and state combos that PrepararFormularios sets.
        ConfigurarDataGrids();
        PrepararFormularios();
        if (_nominaService is null)
        {
            throw new InvalidOperationException("El servicio de nómina no está disponible.");
        }

        // First refresh runs on empty history and report lists, so grids, KPIs and totals show
        // zero until the database load finishes.
        RefrescarTodo();
        // Database loading waits for Loaded, so the window appears first; CargarNominaDesdeDbAsync
        // handles its own exceptions, so none escape this async lambda.
        Loaded += async (_, _) => await CargarNominaDesdeDbAsync();
    }

    private void ConfigurarDataGrids()
    {
        PRIBEREN.WPF.Helpers.DataGridHelper.ConfigurarSoloLectura(DgConceptosGestion);
        PRIBEREN.WPF.Helpers.DataGridHelper.ConfigurarSoloLectura(DgPeriodosGestion);
        PRIBEREN.WPF.Helpers.DataGridHelper.ConfigurarSoloLectura(DgHistoricoGestion);
        PRIBEREN.WPF.Helpers.DataGridHelper.ConfigurarSoloLectura(DgReporteGestion);
    }

    /// <summary>
    /// Resets both forms and sets filter defaults: the history range covers the last three months
    /// and the report range the last month, both ending today.
    /// </summary>
    private void PrepararFormularios()
    {
        LimpiarConcepto();
        LimpiarPeriodo();

        DpHistoricoDesde.SelectedDate = DateTime.Today.AddMonths(-3);
        DpHistoricoHasta.SelectedDate = DateTime.Today;
        CmbHistoricoEstado.SelectedIndex = 0;

        DpReporteDesde.SelectedDate = DateTime.Today.AddMonths(-1);
        DpReporteHasta.SelectedDate = DateTime.Today;
        CmbReporteEstado.SelectedIndex = 0;
    }

    /// <summary>
    /// Rebuilds _historico and _reportes from the service's payrolls and their details, then
    /// refreshes every view.
    /// </summary>
    private async System.Threading.Tasks.Task CargarNominaDesdeDbAsync()
    {
        if (_nominaService is null)
        {
            MessageBox.Show("No se pudo conectar Nómina Gestión con PRIBEREN_DB.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Clearing first stops a reload, such as the one after reopening a payroll, from
            // duplicating rows; if the service call then throws, both lists stay empty and a
            // warning is shown.
            _historico.Clear();
            _reportes.Clear();

            var nominas = await _nominaService.ObtenerTodasConDetallesAsync();

            foreach (var n in nominas)
            {
                _historico.Add(new NominaHistoricoGestionItem
                {
                    NominaId = n.NominaId,
                    NumeroNomina = n.NumeroNomina,
                    FechaGeneracion = n.FechaGeneracion,
                    PeriodoInicio = n.PeriodoInicio,
                    PeriodoFin = n.PeriodoFin,
                    TotalBruto = n.TotalBruto,
                    TotalDescuentos = n.TotalDescuentos,
                    TotalNeto = n.TotalNeto,
                    Procesada = n.Procesada,
                    Observaciones = n.Observaciones
                });

                // Flattens details into report rows that carry the parent payroll's number,
                // period, state and generation date, so a payroll with three employees gives one
                // history row and three report rows.
                foreach (var d in n.Detalles)
                {
                    // Falls back to the employee id when Empleado is not loaded; Trim drops the
                    // trailing space when a name part is empty, turning "Ana " into "Ana".
                    var empleadoNombre = d.Empleado is null ? $"Empleado #{d.EmpleadoId}" : $"{d.Empleado.Nombres} {d.Empleado.Apellidos}".Trim();

                    _reportes.Add(new NominaReporteGestionItem
                    {
                        NumeroNomina = n.NumeroNomina,
                        Periodo = $"{n.PeriodoInicio:dd/MM/yyyy} - {n.PeriodoFin:dd/MM/yyyy}",
                        Empleado = empleadoNombre,
                        SalarioBase = d.SalarioBase,
                        TotalIngresos = d.TotalDevengado,
                        TotalDeducciones = d.TotalDescuentos,
                        NetoPagar = d.NetoPagar,
                        Estado = n.Procesada ? "Procesada" : "Abierta",
                        FechaGeneracion = n.FechaGeneracion
                    });
                }
            }

            RefrescarTodo();
        }
        catch (Exception ex)
        {
            // The error goes through App.UserSafeError before it is shown, rather than displaying
            // the raw exception.
            MessageBox.Show($"No se pudo cargar Nómina Gestión desde PRIBEREN_DB.\n\n{App.UserSafeError(ex)}",
                "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Central refresh called after every change: it reapplies all four filters, then recomputes
    /// the KPIs.
    /// </summary>
    private void RefrescarTodo()
    {
        AplicarFiltroConceptos();
        AplicarFiltroPeriodos();
        AplicarFiltroHistorico();
        AplicarFiltroReporte();
        ActualizarKpis();
    }

    /// <summary>
    /// KPIs use the full collections, not the filtered grids, so search text and date ranges never
    /// change them; the state counts need an exact match with "Activo" or "Abierto".
    /// </summary>
    private void ActualizarKpis()
    {
        TxtKpiConceptos.Text = _conceptos.Count(x => x.Estado == "Activo").ToString(CultureInfo.CurrentCulture);
        TxtKpiPeriodos.Text = _periodos.Count(x => x.Estado == "Abierto").ToString(CultureInfo.CurrentCulture);
        // Gross total comes from the payroll headers, while net total on the next line is summed
        // from the employee detail rows.
        TxtKpiTotalBruto.Text = _historico.Sum(x => x.TotalBruto).ToString("C2", _cultura);
        TxtKpiTotalNeto.Text = _reportes.Sum(x => x.NetoPagar).ToString("C2", _cultura);
    }

    /// <summary>
    /// Returns the selected ComboBoxItem's Content as text, falling back to the combo's Text when
    /// the selection is not a ComboBoxItem; every state and type comparison in this class uses this
    /// text.
    /// </summary>
    private static string ObtenerCombo(System.Windows.Controls.ComboBox combo)
    {
        if (combo.SelectedItem is System.Windows.Controls.ComboBoxItem item)
            return item.Content?.ToString() ?? string.Empty;

        return combo.Text ?? string.Empty;
    }

    /// <summary>
    /// Selects the item whose Content text equals valor exactly, with case counting; if none
    /// matches, the first item is selected, so an unknown stored value shows as the first option
    /// and is saved that way on the next save.
    /// </summary>
    private static void SeleccionarCombo(System.Windows.Controls.ComboBox combo, string valor)
    {
        foreach (var item in combo.Items)
        {
            if (item is System.Windows.Controls.ComboBoxItem comboItem)
            {
                var contenido = comboItem.Content?.ToString() ?? string.Empty;

                if (contenido == valor)
                {
                    combo.SelectedItem = comboItem;
                    return;
                }
            }
        }

        // Guard for an empty combo, where setting SelectedIndex to 0 would not be valid.
        if (combo.Items.Count > 0)
            combo.SelectedIndex = 0;
    }

    private static bool Contiene(string origen, string filtro)
    {
        // Case-insensitive ordinal substring match, so the filter "act" matches "Activo" and
        // "Inactivo".
        return origen.Contains(filtro, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Parses with invariant culture and NumberStyles.Any, so "." is the decimal point and "," a
    /// group separator, and "1,500.50" gives 1500.50; text that cannot be parsed yields 0 through
    /// TryParse's out value.
    /// </summary>
    private static decimal ObtenerMonto(System.Windows.Controls.TextBox textBox)
    {
        decimal.TryParse(textBox.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var valor);
        return valor;
    }

    /// <summary>
    /// Shows the warning, then moves focus to the control that failed validation.
    /// </summary>
    private static void MostrarAdvertencia(string mensaje, System.Windows.Controls.Control control)
    {
        MessageBox.Show(mensaje, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        control.Focus();
    }

    // CONCEPTOS

    private void BtnConceptoGuardar_Click(object sender, RoutedEventArgs e)
    {
        // Only code and name are required; an empty or invalid amount is stored as 0 through
        // ObtenerMonto.
        if (string.IsNullOrWhiteSpace(TxtConceptoCodigo.Text))
        {
            MostrarAdvertencia("Debe ingresar el código del concepto.", TxtConceptoCodigo);
            return;
        }

        if (string.IsNullOrWhiteSpace(TxtConceptoNombre.Text))
        {
            MostrarAdvertencia("Debe ingresar el nombre del concepto.", TxtConceptoNombre);
            return;
        }

        // A null selection means add mode; otherwise the item chosen through Editar is updated in
        // place.
        if (_conceptoSeleccionado is null)
        {
            _conceptos.Add(new ConceptoNominaGestionItem
            {
                Codigo = TxtConceptoCodigo.Text.Trim(),
                Nombre = TxtConceptoNombre.Text.Trim(),
                Tipo = ObtenerCombo(CmbConceptoTipo),
                Monto = ObtenerMonto(TxtConceptoMonto),
                Estado = ObtenerCombo(CmbConceptoEstado),
                Descripcion = TxtConceptoDescripcion.Text.Trim()
            });
        }
        else
        {
            // Changes the same object held in _conceptos, so RefrescarTodo afterwards rebinds the
            // grid with a new filtered list to show the new values.
            _conceptoSeleccionado.Codigo = TxtConceptoCodigo.Text.Trim();
            _conceptoSeleccionado.Nombre = TxtConceptoNombre.Text.Trim();
            _conceptoSeleccionado.Tipo = ObtenerCombo(CmbConceptoTipo);
            _conceptoSeleccionado.Monto = ObtenerMonto(TxtConceptoMonto);
            _conceptoSeleccionado.Estado = ObtenerCombo(CmbConceptoEstado);
            _conceptoSeleccionado.Descripcion = TxtConceptoDescripcion.Text.Trim();
        }

        // Clearing after saving ends edit mode and generates the next code from the collection,
        // which now includes any newly added concept.
        LimpiarConcepto();
        RefrescarTodo();
    }

    private void BtnConceptoEditar_Click(object sender, RoutedEventArgs e)
    {
        if (DgConceptosGestion.SelectedItem is not ConceptoNominaGestionItem item)
        {
            MessageBox.Show("Seleccione un concepto para editar.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Enters edit mode; the item stays in the collection and is overwritten when the user
        // saves.
        _conceptoSeleccionado = item;
        TxtTituloConcepto.Text = "Editar Concepto";
        BtnConceptoGuardar.Content = "Actualizar";

        TxtConceptoCodigo.Text = item.Codigo;
        TxtConceptoNombre.Text = item.Nombre;
        // Written with invariant culture so ObtenerMonto parses it back to the same value.
        TxtConceptoMonto.Text = item.Monto.ToString(CultureInfo.InvariantCulture);
        TxtConceptoDescripcion.Text = item.Descripcion;

        SeleccionarCombo(CmbConceptoTipo, item.Tipo);
        SeleccionarCombo(CmbConceptoEstado, item.Estado);
    }

    private void BtnConceptoDesactivar_Click(object sender, RoutedEventArgs e)
    {
        if (DgConceptosGestion.SelectedItem is not ConceptoNominaGestionItem item)
        {
            MessageBox.Show("Seleccione un concepto.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Deactivation is a soft change of Estado only; the item stays in the grid, leaves the
        // active KPI count and can be reactivated by editing.
        if (!ConfirmarOperacionCritica("Desactivar concepto de nómina",
            $"Concepto: {item.Codigo} - {item.Nombre}\n\nEl concepto no se eliminará físicamente; quedará inactivo para mantener el historial."))
            return;

        item.Estado = "Inactivo";
        RefrescarTodo();
    }

    private void BtnConceptoLimpiar_Click(object sender, RoutedEventArgs e)
    {
        LimpiarConcepto();
    }

    /// <summary>
    /// Returns the concept form to add mode with a freshly generated code.
    /// </summary>
    private void LimpiarConcepto()
    {
        _conceptoSeleccionado = null;
        TxtTituloConcepto.Text = "Registro de Concepto";
        BtnConceptoGuardar.Content = "Guardar";

        // The code field stays read-only in both modes; in edit mode BtnConceptoEditar_Click fills
        // it with the existing code, so a concept's code is never typed by hand.
        TxtConceptoCodigo.Text = GenerarCodigoConcepto();
        TxtConceptoCodigo.IsReadOnly = true;
        TxtConceptoNombre.Clear();
        TxtConceptoMonto.Clear();
        TxtConceptoDescripcion.Clear();
        CmbConceptoTipo.SelectedIndex = 0;
        CmbConceptoEstado.SelectedIndex = 0;
        DgConceptosGestion.SelectedItem = null;
    }

    /// <summary>
    /// Derives the next "CNO-" code from the codes already in _conceptos through
    /// EntityCodeGenerator.
    /// </summary>
    private string GenerarCodigoConcepto() =>
        EntityCodeGenerator.NextSequentialCode("CNO-", _conceptos.Select(c => c.Codigo));

    private void TxtBuscarConceptos_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        AplicarFiltroConceptos();
    }

    private void AplicarFiltroConceptos()
    {
        // Null-conditional access lets the filter run even when the search box is not yet
        // available, in which case all concepts are shown.
        var filtro = TxtBuscarConceptos?.Text?.Trim() ?? string.Empty;

        var filtrados = _conceptos.Where(x =>
            string.IsNullOrWhiteSpace(filtro) ||
            Contiene(x.Codigo, filtro) ||
            Contiene(x.Nombre, filtro) ||
            Contiene(x.Tipo, filtro) ||
            Contiene(x.Estado, filtro) ||
            Contiene(x.Descripcion, filtro)).ToList();

        // Binds a new list on every call, so the grid is a snapshot that only changes when a
        // filter method runs again.
        DgConceptosGestion.ItemsSource = filtrados;
        TxtResumenConceptos.Text = $"Mostrando {filtrados.Count} de {_conceptos.Count} conceptos";
    }

    // PERÍODOS

    private void BtnPeriodoGuardar_Click(object sender, RoutedEventArgs e)
    {
        // The code is generated and read-only, so this check only fails if generation returned a
        // blank code.
        if (string.IsNullOrWhiteSpace(TxtPeriodoCodigo.Text))
        {
            MostrarAdvertencia("Debe ingresar el código del período.", TxtPeriodoCodigo);
            return;
        }

        if (DpPeriodoInicio.SelectedDate is null)
        {
            MessageBox.Show("Debe seleccionar la fecha de inicio.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (DpPeriodoFin.SelectedDate is null)
        {
            MessageBox.Show("Debe seleccionar la fecha final.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // An end date equal to the start date is allowed; only an end before the start is
        // rejected.
        if (DpPeriodoFin.SelectedDate < DpPeriodoInicio.SelectedDate)
        {
            MessageBox.Show("La fecha final no puede ser menor que la fecha inicial.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Same add-or-update branch as concepts, driven by _periodoSeleccionado.
        if (_periodoSeleccionado is null)
        {
            _periodos.Add(new PeriodoNominaGestionItem
            {
                Codigo = TxtPeriodoCodigo.Text.Trim(),
                FechaInicio = DpPeriodoInicio.SelectedDate ?? DateTime.Today,
                FechaFin = DpPeriodoFin.SelectedDate ?? DateTime.Today,
                Tipo = ObtenerCombo(CmbPeriodoTipo),
                Estado = ObtenerCombo(CmbPeriodoEstado),
                Observaciones = TxtPeriodoObservaciones.Text.Trim()
            });
        }
        else
        {
            _periodoSeleccionado.Codigo = TxtPeriodoCodigo.Text.Trim();
            _periodoSeleccionado.FechaInicio = DpPeriodoInicio.SelectedDate ?? DateTime.Today;
            _periodoSeleccionado.FechaFin = DpPeriodoFin.SelectedDate ?? DateTime.Today;
            _periodoSeleccionado.Tipo = ObtenerCombo(CmbPeriodoTipo);
            _periodoSeleccionado.Estado = ObtenerCombo(CmbPeriodoEstado);
            _periodoSeleccionado.Observaciones = TxtPeriodoObservaciones.Text.Trim();
        }

        LimpiarPeriodo();
        RefrescarTodo();
    }

    private void BtnPeriodoEditar_Click(object sender, RoutedEventArgs e)
    {
        if (DgPeriodosGestion.SelectedItem is not PeriodoNominaGestionItem item)
        {
            MessageBox.Show("Seleccione un período para editar.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Enters period edit mode and copies the item's values into the form and combos.
        _periodoSeleccionado = item;
        TxtTituloPeriodo.Text = "Editar Período";
        BtnPeriodoGuardar.Content = "Actualizar";

        TxtPeriodoCodigo.Text = item.Codigo;
        DpPeriodoInicio.SelectedDate = item.FechaInicio;
        DpPeriodoFin.SelectedDate = item.FechaFin;
        TxtPeriodoObservaciones.Text = item.Observaciones;

        SeleccionarCombo(CmbPeriodoTipo, item.Tipo);
        SeleccionarCombo(CmbPeriodoEstado, item.Estado);
    }

    private void BtnPeriodoCerrar_Click(object sender, RoutedEventArgs e)
    {
        if (DgPeriodosGestion.SelectedItem is not PeriodoNominaGestionItem item)
        {
            MessageBox.Show("Seleccione un período.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Closing only sets Estado to "Cerrado" after confirmation; the period stays listed and
        // drops out of the open KPI count.
        if (!ConfirmarOperacionCritica("Cerrar período de nómina",
            $"Período: {item.Codigo}\nRango: {item.FechaInicio:dd/MM/yyyy} - {item.FechaFin:dd/MM/yyyy}\n\nEl período quedará cerrado para nuevas operaciones."))
            return;

        item.Estado = "Cerrado";
        RefrescarTodo();
    }

    private void BtnPeriodoLimpiar_Click(object sender, RoutedEventArgs e)
    {
        LimpiarPeriodo();
    }

    /// <summary>
    /// Resets the period form to add mode with a sixteen-day default range, for example the 1st to
    /// the 16th, and selects the second type option.
    /// </summary>
    private void LimpiarPeriodo()
    {
        _periodoSeleccionado = null;
        TxtTituloPeriodo.Text = "Registro de Período";
        BtnPeriodoGuardar.Content = "Guardar";

        TxtPeriodoCodigo.Text = GenerarCodigoPeriodo();
        TxtPeriodoCodigo.IsReadOnly = true;
        DpPeriodoInicio.SelectedDate = DateTime.Today;
        DpPeriodoFin.SelectedDate = DateTime.Today.AddDays(15);
        TxtPeriodoObservaciones.Clear();

        CmbPeriodoTipo.SelectedIndex = 1;
        CmbPeriodoEstado.SelectedIndex = 0;
        DgPeriodosGestion.SelectedItem = null;
    }

    /// <summary>
    /// Derives the next "PER-" code from the codes already in _periodos.
    /// </summary>
    private string GenerarCodigoPeriodo() =>
        EntityCodeGenerator.NextSequentialCode("PER-", _periodos.Select(p => p.Codigo));

    private void TxtBuscarPeriodos_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        AplicarFiltroPeriodos();
    }

    private void AplicarFiltroPeriodos()
    {
        // Filter over the period's code, type, state and observations; dates are not searched as
        // text.
        var filtro = TxtBuscarPeriodos?.Text?.Trim() ?? string.Empty;

        var filtrados = _periodos.Where(x =>
            string.IsNullOrWhiteSpace(filtro) ||
            Contiene(x.Codigo, filtro) ||
            Contiene(x.Tipo, filtro) ||
            Contiene(x.Estado, filtro) ||
            Contiene(x.Observaciones, filtro)).ToList();

        DgPeriodosGestion.ItemsSource = filtrados;
        TxtResumenPeriodos.Text = $"Mostrando {filtrados.Count} de {_periodos.Count} períodos";
    }

    // HISTÓRICO

    private void BtnHistoricoConsultar_Click(object sender, RoutedEventArgs e)
    {
        AplicarFiltroHistorico();
    }

    private void TxtBuscarHistorico_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        AplicarFiltroHistorico();
    }

    /// <summary>
    /// Combines the text search, a date-overlap test and a state test; all three must pass.
    /// </summary>
    private void AplicarFiltroHistorico()
    {
        var filtro = TxtBuscarHistorico?.Text?.Trim() ?? string.Empty;
        var estado = ObtenerCombo(CmbHistoricoEstado);

        var filtrados = _historico.Where(x =>
            (string.IsNullOrWhiteSpace(filtro) ||
                Contiene(x.NumeroNomina, filtro) ||
                Contiene(x.PeriodoTexto, filtro) ||
                Contiene(x.EstadoTexto, filtro) ||
                Contiene(x.Observaciones, filtro)) &&
            (!DpHistoricoDesde.SelectedDate.HasValue || x.PeriodoFin.Date >= DpHistoricoDesde.SelectedDate.Value.Date) &&
            (!DpHistoricoHasta.SelectedDate.HasValue || x.PeriodoInicio.Date <= DpHistoricoHasta.SelectedDate.Value.Date) &&
            (estado == "Todos" ||
                (estado == "Abierta" && !x.Procesada) ||
                (estado == "Procesada" && x.Procesada))
        ).ToList();

        DgHistoricoGestion.ItemsSource = filtrados;
        ActualizarTotalesHistorico(filtrados);
    }

    /// <summary>
    /// Totals cover only the filtered rows, unlike the KPIs, which cover all payrolls.
    /// </summary>
    private void ActualizarTotalesHistorico(List<NominaHistoricoGestionItem> lista)
    {
        TxtHistoricoRegistros.Text = lista.Count.ToString(CultureInfo.CurrentCulture);
        TxtHistoricoTotalBruto.Text = lista.Sum(x => x.TotalBruto).ToString("C2", _cultura);
        TxtHistoricoTotalDescuentos.Text = lista.Sum(x => x.TotalDescuentos).ToString("C2", _cultura);
        TxtHistoricoTotalNeto.Text = lista.Sum(x => x.TotalNeto).ToString("C2", _cultura);
    }

    /// <summary>
    /// Async void event handler; exceptions from the service call are caught here, since none can
    /// be awaited by the caller.
    /// </summary>
    private async void BtnHistoricoDetalles_Click(object sender, RoutedEventArgs e)
    {
        if (_nominaService is null || DgHistoricoGestion.SelectedItem is not NominaHistoricoGestionItem item)
        {
            MessageBox.Show("Seleccione una nómina para ver detalles.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Details are read fresh from the service by payroll id instead of from _reportes.
            var detalles = await _nominaService.ObtenerDetallesAsync(item.NominaId);

            MessageBox.Show($"Detalle conectado a PRIBEREN_DB.\n\nEmpleados: {detalles.Count}\nNeto total: {detalles.Sum(x => x.NetoPagar).ToString("C2", _cultura)}",
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"No se pudieron obtener los detalles de la nómina.\n\n{App.UserSafeError(ex)}",
                "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Reopens the selected payroll through the service after confirmation, then reloads all data.
    /// </summary>
    private async void BtnHistoricoReabrir_Click(object sender, RoutedEventArgs e)
    {
        if (_nominaService is null || DgHistoricoGestion.SelectedItem is not NominaHistoricoGestionItem item)
        {
            MessageBox.Show("Seleccione una nómina.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!ConfirmarOperacionCritica("Reabrir nómina",
            $"Nómina: {item.NumeroNomina}\nPeríodo: {item.PeriodoTexto}\nNeto: {item.TotalNeto.ToString("C2", _cultura)}\n\nLa nómina volverá a estado abierto y la operación quedará auditada."))
            return;

        try
        {
            // The catch below covers this call; the reload that follows shows its own warning on
            // failure.
            await _nominaService.ReabrirNominaAsync(item.NominaId);
            // A full reload refreshes both the history and report rows, so their states and KPIs
            // reflect the reopened payroll.
            await CargarNominaDesdeDbAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"No se pudo reabrir la nómina.\n\n{App.UserSafeError(ex)}",
                "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // REPORTE

    private void BtnReporteConsultar_Click(object sender, RoutedEventArgs e)
    {
        AplicarFiltroReporte();
    }

    private void TxtBuscarReporte_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        AplicarFiltroReporte();
    }

    /// <summary>
    /// The report filter differs from the history filter: it tests the generation date, not the
    /// period, and matches the state by exact row text.
    /// </summary>
    private void AplicarFiltroReporte()
    {
        var filtro = TxtBuscarReporte?.Text?.Trim() ?? string.Empty;
        string estado = ObtenerCombo(CmbReporteEstado);

        var filtrados = _reportes.Where(x =>
            (string.IsNullOrWhiteSpace(filtro) ||
                Contiene(x.NumeroNomina, filtro) ||
                Contiene(x.Periodo, filtro) ||
                Contiene(x.Empleado, filtro) ||
                Contiene(x.Estado, filtro)) &&
            (!DpReporteDesde.SelectedDate.HasValue || x.FechaGeneracion.Date >= DpReporteDesde.SelectedDate.Value.Date) &&
            (!DpReporteHasta.SelectedDate.HasValue || x.FechaGeneracion.Date <= DpReporteHasta.SelectedDate.Value.Date) &&
            (estado == "Todos" || x.Estado == estado)
        ).ToList();

        DgReporteGestion.ItemsSource = filtrados;
        ActualizarTotalesReporte(filtrados);
    }

    /// <summary>
    /// Totals of the filtered report rows shown under the report grid.
    /// </summary>
    private void ActualizarTotalesReporte(List<NominaReporteGestionItem> lista)
    {
        TxtReporteRegistros.Text = lista.Count.ToString(CultureInfo.CurrentCulture);
        TxtReporteTotalIngresos.Text = lista.Sum(x => x.TotalIngresos).ToString("C2", _cultura);
        TxtReporteTotalDescuentos.Text = lista.Sum(x => x.TotalDeducciones).ToString("C2", _cultura);
        TxtReporteTotalNeto.Text = lista.Sum(x => x.NetoPagar).ToString("C2", _cultura);
    }

    /// <summary>
    /// Exports the rows currently shown in the report grid to a PDF file chosen by the user.
    /// </summary>
    private void BtnReportePdf_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Exportar reporte de nómina",
                Filter = "PDF (*.pdf)|*.pdf",
                FileName = $"PRIBEREN_Nomina_{DateTime.Now:yyyyMMdd_HHmm}.pdf"
            };

            // Cancelling the dialog leaves without generating anything.
            if (dialog.ShowDialog() != true)
                return;

            // Maps the rows to report DTOs; the payroll number is not carried into the PDF.
            var datos = ObtenerReportesFiltrados().Select(x => new NominaReporteDto
            {
                Periodo = x.Periodo,
                Empleado = x.Empleado,
                SalarioBase = x.SalarioBase,
                TotalIngresos = x.TotalIngresos,
                TotalDeducciones = x.TotalDeducciones,
                NetoPagar = x.NetoPagar,
                Estado = x.Estado,
                FechaGeneracion = x.FechaGeneracion
            }).ToList();

            // The report's period label is taken from the first row only, or "Sin registros" when
            // nothing is shown.
            var periodo = datos.FirstOrDefault()?.Periodo ?? "Sin registros";
            var pdfBytes = NominaReport.Generar(datos, periodo);
            // The generated bytes are written to the path chosen in the dialog.
            ReportFileWriter.WriteAllBytesAtomic(dialog.FileName, pdfBytes);

            MessageBox.Show($"PDF exportado correctamente:\n\n{dialog.FileName}",
                "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"No se pudo exportar el reporte de nómina.\n\n{App.UserSafeError(ex)}",
                "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Prints a plain FlowDocument sized to the printer's printable area with a title, a summary
    /// and one line per row.
    /// </summary>
    private void BtnReporteImprimir_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new System.Windows.Controls.PrintDialog();

            if (dialog.ShowDialog() != true)
                return;

            var lista = ObtenerReportesFiltrados();

            var document = new System.Windows.Documents.FlowDocument
            {
                PageHeight = dialog.PrintableAreaHeight,
                PageWidth = dialog.PrintableAreaWidth,
                PagePadding = new Thickness(40)
            };

            document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("PRIBEREN Enterprise - Reporte de Nómina"))
            {
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center
            });

            // Count and net total cover every filtered row, even though at most 60 rows are listed
            // below.
            document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(
                $"Registros: {lista.Count} | Neto: {lista.Sum(x => x.NetoPagar).ToString("C2", _cultura)}")));

            if (lista.Count == 0)
            {
                document.Blocks.Add(new System.Windows.Documents.Paragraph(
                    new System.Windows.Documents.Run("No hay registros disponibles para imprimir.")));
            }

            // Only the first 60 filtered rows are printed as lines.
            foreach (var item in lista.Take(60))
            {
                document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(
                    $"{item.NumeroNomina} | {item.Empleado} | {item.Periodo} | {item.NetoPagarTexto} | {item.Estado}")));
            }

            // FlowDocument exposes DocumentPaginator only through IDocumentPaginatorSource, so the
            // cast is needed to pass it to PrintDocument.
            dialog.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)document).DocumentPaginator,
                "Reporte de Nómina PRIBEREN");
        }
        catch (Exception ex)
        {
            MessageBox.Show($"No se pudo imprimir el reporte de nómina.\n\n{App.UserSafeError(ex)}",
                "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Reads back the list bound by AplicarFiltroReporte so export and print match what is on
    /// screen, and falls back to all report rows when nothing is bound.
    /// </summary>
    private List<NominaReporteGestionItem> ObtenerReportesFiltrados()
    {
        return DgReporteGestion.ItemsSource is System.Collections.IEnumerable items
            ? items.OfType<NominaReporteGestionItem>().ToList()
            : _reportes.ToList();
    }

    // CERRAR

    private void BtnCerrar_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Returns true only when the user answers Yes; closing the box or answering No cancels the
    /// operation.
    /// </summary>
    private static bool ConfirmarOperacionCritica(string titulo, string detalle)
    {
        var resultado = MessageBox.Show(
            $"{detalle}\n\n¿Desea continuar?",
            titulo,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        return resultado == MessageBoxResult.Yes;
    }
}
