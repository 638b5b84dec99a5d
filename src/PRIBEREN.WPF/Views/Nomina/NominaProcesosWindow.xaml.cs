/*
 * Runs the payroll process window: it loads active employees, existing payrolls and the lines of
 * one selected payroll. It shows them in three read-only grids, each with a text filter and
 * running totals. From there the user can generate a payroll for a period, process or reopen a
 * payment, and print or export a receipt. Each load replaces the window's collections wholesale,
 * and the filter methods rebuild each grid's ItemsSource from them, so every reload must be
 * followed by the matching filter call to become visible. The payroll load must run before the
 * detail load, because the detail load reads the combo selection that the payroll load sets.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;

using PRIBEREN.Data.Context;
using PRIBEREN.Data.Entities;
using PRIBEREN.Services;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using PRIBEREN.WPF.Services;
using PRIBEREN.WPF.Helpers;
using PRIBEREN.Reporting;
using System.Text;

namespace PRIBEREN.WPF.Views.Nomina;

public partial class NominaProcesosWindow : Window
{
    /// <summary>
    /// Every currency amount in the window is formatted with "C2" against this Dominican Spanish
    /// culture, while counts and the receipt timestamp use the current culture.
    /// </summary>
    private readonly CultureInfo _cultura = CultureInfo.GetCultureInfo("es-DO");

    private readonly NominaService _nominaService;
    private readonly PriberenDbContext _context;

    /// <summary>
    /// These three collections are the unfiltered sources; the grids are bound to filtered List
    /// copies of them, so changing a collection alone does not update a grid.
    /// </summary>
    private ObservableCollection<NominaGeneracionProcesoItem> _empleados = new();
    private ObservableCollection<NominaDetalleProcesoItem> _detalles = new();
    private ObservableCollection<NominaPagoProcesoItem> _pagos = new();

    /// <summary>
    /// Backs the payroll combo and also feeds the pending-payrolls counter in AplicarFiltroPagos,
    /// which ignores the payments filter.
    /// </summary>
    private List<NominaPagoComboProcesoItem> _nominasDisponibles = new();

    /// <summary>
    /// Grid setup and default form values run before the window is shown, while database loading
    /// waits for Loaded so the named controls exist.
    /// </summary>
    public NominaProcesosWindow()
    {
        InitializeComponent();

        _nominaService = App.CurrentServices.GetRequiredService<NominaService>();
        _context = App.CurrentServices.GetRequiredService<PriberenDbContext>();

        ConfigurarDataGrids();
        PrepararFormulario();

        // Because this is an async lambda on an event, failures would otherwise go unobserved; any
        // load error is caught and shown as a warning, leaving the window open with whatever was
        // loaded so far.
        Loaded += async (_, _) =>
        {
            try
            {
                await CargarDesdeBaseAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "No se pudieron cargar los procesos de Nómina desde PRIBEREN_DB.\n\n" + App.UserSafeError(ex, "Operation"),
                    "PRIBEREN Enterprise",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        };
    }

    private void ConfigurarDataGrids()
    {
        DataGridHelper.ConfigurarSoloLectura(DgGeneracion);
        DataGridHelper.ConfigurarSoloLectura(DgDetalle);
        DataGridHelper.ConfigurarSoloLectura(DgPagosProcesos);
    }

    private void PrepararFormulario()
    {
        // The default generation period is the last fifteen days up to today.
        DpGeneracionInicio.SelectedDate = DateTime.Today.AddDays(-15);
        DpGeneracionFin.SelectedDate = DateTime.Today;
        CmbGeneracionTipo.SelectedIndex = 0;
        TxtGeneracionObservaciones.Text = "Nómina generada desde PRIBEREN Enterprise.";

        DpPagoFecha.SelectedDate = DateTime.Today;
        CmbPagoMetodo.SelectedIndex = 0;
        // The default reference is "REF-" plus the current time to the minute, giving 12 digits,
        // so two windows opened in the same minute start with the same reference.
        TxtPagoReferencia.Text = $"REF-{DateTime.Now:yyyyMMddHHmm}";
        TxtPagoObservacion.Text = "Pago registrado desde PRIBEREN Enterprise.";
    }

    /// <summary>
    /// Load order matters: employees first, then payrolls, which fill the combo and select its
    /// first entry, then the lines of that selected payroll, and only then the grids, KPIs and
    /// receipt.
    /// </summary>
    private async Task CargarDesdeBaseAsync()
    {
        if (_context == null || _nominaService == null)
        {
            MessageBox.Show("No se pudo conectar Nómina con PRIBEREN_DB.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        await CargarEmpleadosAsync();
        await CargarNominasAsync();
        await CargarDetalleInicialAsync();

        RefrescarTodo();
        CargarReciboDesdeDetalle();
    }

    private async Task CargarEmpleadosAsync()
    {
        // The query reads without change tracking and pulls department and position names in the
        // same query. It keeps only active employees, sorted by first name and then last name.
        var empleados = await _context.Empleados
            .AsNoTracking()
            .Include(e => e.Departamento)
            .Include(e => e.Cargo)
            .Where(e => e.Activo)
            .OrderBy(e => e.Nombres)
            .ThenBy(e => e.Apellidos)
            .ToListAsync();

        // The collection is replaced rather than refilled, so any grid bound to the old instance
        // keeps stale rows until a filter method rebinds it.
        _empleados = new ObservableCollection<NominaGeneracionProcesoItem>(
            empleados.Select(e =>
            {
                var item = new NominaGeneracionProcesoItem
                {
                    EmpleadoId = e.EmpleadoId,
                    Codigo = e.CodigoEmpleado,
                    NombreCompleto = $"{e.Nombres} {e.Apellidos}".Trim(),
                    Departamento = e.Departamento?.Nombre ?? string.Empty,
                    Cargo = e.Cargo?.Nombre ?? string.Empty,
                    SalarioBase = e.SalarioBase
                };

                // Calcular runs once per item here; nothing else in this window recalculates
                // employee items before their totals are summed.
                item.Calcular();
                return item;
            }));
    }

    private async Task CargarNominasAsync()
    {
        var nominas = await _nominaService!.ObtenerTodasAsync();

        _nominasDisponibles = nominas
            .Select(n => new NominaPagoComboProcesoItem
            {
                NominaId = n.NominaId,
                NumeroNomina = n.NumeroNomina,
                Periodo = $"{n.PeriodoInicio:dd/MM/yyyy} - {n.PeriodoFin:dd/MM/yyyy}",
                Monto = n.TotalNeto,
                Procesada = n.Procesada,
                Texto = $"{n.NumeroNomina} | {n.PeriodoInicio:dd/MM/yyyy} - {n.PeriodoFin:dd/MM/yyyy} | {n.TotalNeto.ToString("C2", _cultura)} | {(n.Procesada ? "Procesada" : "Abierta")}"
            })
            .ToList();

        CmbPagoNomina.ItemsSource = _nominasDisponibles;
        CmbPagoNomina.DisplayMemberPath = nameof(NominaPagoComboProcesoItem.Texto);
        CmbPagoNomina.SelectedValuePath = nameof(NominaPagoComboProcesoItem.NominaId);
        // Selecting index 0 on every reload means the combo jumps back to the first payroll after
        // any generation, payment or reopen unless a caller sets SelectedValue afterward.
        if (_nominasDisponibles.Count > 0)
        {
            CmbPagoNomina.SelectedIndex = 0;
        }

        // The payments grid is derived from processed payrolls only, so every row is labelled
        // "Pagado".
        _pagos = new ObservableCollection<NominaPagoProcesoItem>(
            nominas
                .Where(n => n.Procesada)
                .Select((n, index) => new NominaPagoProcesoItem
                {
                    PagoId = index + 1,
                    NominaId = n.NominaId,
                    NumeroNomina = n.NumeroNomina,
                    Periodo = $"{n.PeriodoInicio:dd/MM/yyyy} - {n.PeriodoFin:dd/MM/yyyy}",
                    FechaPago = n.FechaPago ?? n.FechaProcesamientoUtc?.ToLocalTime() ?? n.FechaGeneracion,
                    MetodoPago = n.MetodoPago ?? string.Empty,
                    Referencia = n.ReferenciaPago ?? string.Empty,
                    Monto = n.TotalNeto,
                    Estado = "Pagado",
                    Observacion = n.ObservacionPago ?? string.Empty
                }));
    }

    /// <summary>
    /// With nothing selected, the existing detail collection is emptied in place instead of being
    /// replaced.
    /// </summary>
    private async Task CargarDetalleInicialAsync()
    {
        if (CmbPagoNomina.SelectedItem is not NominaPagoComboProcesoItem nomina)
        {
            _detalles.Clear();
            return;
        }

        await CargarDetalleNominaAsync(nomina.NominaId);
    }

    private async Task CargarDetalleNominaAsync(int nominaId)
    {
        var detalles = await _nominaService!.ObtenerDetallesAsync(nominaId);

        // Only display values are copied; the employee name is blank when the line carries no
        // employee, and money fields come from the service unchanged.
        _detalles = new ObservableCollection<NominaDetalleProcesoItem>(
            detalles.Select(d => new NominaDetalleProcesoItem
            {
                Empleado = d.Empleado is null ? string.Empty : $"{d.Empleado.Nombres} {d.Empleado.Apellidos}".Trim(),
                SalarioBase = d.SalarioBase,
                HorasExtras = d.HorasExtras,
                Bonificacion = d.Bonificacion,
                Comision = d.Comision,
                AFP = d.AFP,
                SFS = d.SFS,
                ISR = d.ISR,
                OtrosDescuentos = d.OtrosDescuentos,
                TotalDevengado = d.TotalDevengado,
                TotalDescuentos = d.TotalDescuentos,
                NetoPagar = d.NetoPagar
            }));
    }

    /// <summary>
    /// Re-filters all three grids with their current search text and recomputes the KPI cards; it
    /// reads no data itself.
    /// </summary>
    private void RefrescarTodo()
    {
        AplicarFiltroGeneracion();
        AplicarFiltroDetalle();
        AplicarFiltroPagos();
        ActualizarKpis();
    }

    /// <summary>
    /// The employee KPI counts all loaded active employees, while the three money KPIs sum the
    /// lines of the currently loaded payroll, so the cards mix two sources.
    /// </summary>
    private void ActualizarKpis()
    {
        TxtKpiEmpleados.Text = _empleados.Count.ToString(CultureInfo.CurrentCulture);
        TxtKpiBruto.Text = _detalles.Sum(x => x.TotalDevengado).ToString("C2", _cultura);
        TxtKpiDescuentos.Text = _detalles.Sum(x => x.TotalDescuentos).ToString("C2", _cultura);
        TxtKpiNeto.Text = _detalles.Sum(x => x.NetoPagar).ToString("C2", _cultura);
    }
    /// <summary>
    /// Returns the selected ComboBoxItem's content as text; when the selection is not a
    /// ComboBoxItem, it falls back to the combo's Text, and to empty when that is null.
    /// </summary>
    private static string ObtenerCombo(ComboBox comboBox)
    {
        if (comboBox.SelectedItem is ComboBoxItem item)
            return item.Content?.ToString() ?? string.Empty;

        return comboBox.Text ?? string.Empty;
    }

    /// <summary>
    /// Case-insensitive ordinal substring test used by all three filters; origen must not be null.
    /// </summary>
    private static bool Contiene(string origen, string filtro)
    {
        return origen.Contains(filtro, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Missing dates are filled with the same defaults as PrepararFormulario instead of being
    /// rejected, so this method can change the pickers. It then rejects an end date before the
    /// start date, or an empty employee list.
    /// </summary>
    private bool ValidarPeriodo()
    {
        if (DpGeneracionInicio.SelectedDate == null)
            DpGeneracionInicio.SelectedDate = DateTime.Today.AddDays(-15);

        if (DpGeneracionFin.SelectedDate == null)
            DpGeneracionFin.SelectedDate = DateTime.Today;

        if (DpGeneracionFin.SelectedDate.Value.Date < DpGeneracionInicio.SelectedDate.Value.Date)
        {
            MessageBox.Show("La fecha final no puede ser menor que la fecha inicial.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        if (_empleados.Count == 0)
        {
            MessageBox.Show("No hay empleados activos para generar la nómina.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Refreshes only the employee preview from the database; payrolls and details are not
    /// reloaded.
    /// </summary>
    private async void BtnGeneracionVistaPrevia_Click(object sender, RoutedEventArgs e)
    {
        await CargarEmpleadosAsync();
        RefrescarTodo();
    }

    private async void BtnGeneracionGenerar_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarPeriodo() || _nominaService == null)
            return;

        // The null-forgiving reads rely on ValidarPeriodo having just filled any empty picker.
        var inicio = DpGeneracionInicio.SelectedDate!.Value.Date;
        var fin = DpGeneracionFin.SelectedDate!.Value.Date;

        var confirmado = ConfirmarOperacionCritica(
            "Generar nómina",
            $"Período: {inicio:dd/MM/yyyy} - {fin:dd/MM/yyyy}\nEmpleados incluidos: {_empleados.Count}\nNeto estimado: {_empleados.Sum(x => x.NetoEstimado).ToString("C2", _cultura)}\n\nLa nómina quedará registrada y auditada en PRIBEREN_DB.");

        if (!confirmado)
            return;

        try
        {
            var nomina = await _nominaService.GenerarNominaGeneralAsync(inicio, fin, TxtGeneracionObservaciones.Text.Trim());

            await CargarNominasAsync();
            // CargarNominasAsync has just selected the first entry, so the new payroll is selected
            // explicitly by its id, and its lines are loaded directly.
            CmbPagoNomina.SelectedValue = nomina.NominaId;
            await CargarDetalleNominaAsync(nomina.NominaId);
            RefrescarTodo();
            CargarReciboDesdeDetalle();

            MessageBox.Show("Nómina generada correctamente en PRIBEREN_DB.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo generar la nómina.\n\n" + App.UserSafeError(ex, "Operation"), "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void TxtBuscarGeneracion_TextChanged(object sender, TextChangedEventArgs e)
    {
        AplicarFiltroGeneracion();
    }

    /// <summary>
    /// Rebuilds the generation grid from _empleados and recomputes its four totals over the
    /// filtered rows only. For example, two matching employees with base salaries 30,000 and 20,000
    /// show a gross of 50,000 in es-DO currency. An empty or whitespace filter matches every
    /// employee.
    /// </summary>
    private void AplicarFiltroGeneracion()
    {
        var filtro = TxtBuscarGeneracion?.Text?.Trim() ?? string.Empty;

        var filtrados = _empleados
            .Where(x =>
                string.IsNullOrWhiteSpace(filtro) ||
                Contiene(x.Codigo, filtro) ||
                Contiene(x.NombreCompleto, filtro) ||
                Contiene(x.Departamento, filtro) ||
                Contiene(x.Cargo, filtro))
            .ToList();

        DgGeneracion.ItemsSource = filtrados;

        TxtGenTotalEmpleados.Text = filtrados.Count.ToString(CultureInfo.CurrentCulture);
        TxtGenTotalBruto.Text = filtrados.Sum(x => x.SalarioBase).ToString("C2", _cultura);
        TxtGenTotalDescuentos.Text = filtrados.Sum(x => x.TotalDescuentos).ToString("C2", _cultura);
        TxtGenTotalNeto.Text = filtrados.Sum(x => x.NetoEstimado).ToString("C2", _cultura);
    }

    private void TxtBuscarDetalle_TextChanged(object sender, TextChangedEventArgs e)
    {
        AplicarFiltroDetalle();
    }

    /// <summary>
    /// Filters payroll lines by employee name only and reports shown versus total. For example,
    /// with 10 lines and 3 matches the summary reads "Mostrando 3 de 10 detalles".
    /// </summary>
    private void AplicarFiltroDetalle()
    {
        var filtro = TxtBuscarDetalle?.Text?.Trim() ?? string.Empty;

        var filtrados = _detalles
            .Where(x =>
                string.IsNullOrWhiteSpace(filtro) ||
                Contiene(x.Empleado, filtro))
            .ToList();

        DgDetalle.ItemsSource = filtrados;
        TxtResumenDetalle.Text = $"Mostrando {filtrados.Count} de {_detalles.Count} detalles";
    }

    private async void BtnPagoRegistrar_Click(object sender, RoutedEventArgs e)
    {
        if (_nominaService == null || CmbPagoNomina.SelectedItem is not NominaPagoComboProcesoItem nomina)
        {
            MessageBox.Show("Debe seleccionar una nómina.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // An already processed payroll is refused before confirmation, so processing is requested
        // only for open payrolls.
        if (nomina.Procesada)
        {
            MessageBox.Show("La nómina seleccionada ya está procesada.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var confirmado = ConfirmarOperacionCritica(
            "Procesar pago de nómina",
            $"Nómina: {nomina.NumeroNomina}\nPeríodo: {nomina.Periodo}\nMonto neto: {nomina.Monto.ToString("C2", _cultura)}\n\nEsta operación cerrará la nómina como procesada.");

        if (!confirmado)
            return;

        try
        {
            // A missing payment date defaults to today, and the method is read from the combo
            // through ObtenerCombo.
            await _nominaService.ProcesarNominaAsync(nomina.NominaId, DpPagoFecha.SelectedDate ?? DateTime.Today, ObtenerCombo(CmbPagoMetodo), TxtPagoReferencia.Text.Trim(), TxtPagoObservacion.Text.Trim());

            // After processing, only the payroll list and the payments grid are refreshed; the
            // KPIs, detail grid and receipt keep their previous values, and the combo returns to
            // its first entry.
            await CargarNominasAsync();
            AplicarFiltroPagos();

            MessageBox.Show("Pago de nómina registrado y nómina procesada.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo registrar el pago.\n\n" + App.UserSafeError(ex, "Operation"), "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void BtnPagoAnular_Click(object sender, RoutedEventArgs e)
    {
        // Rows in this grid come only from processed payrolls, so any selected row refers to a
        // payroll that can be reopened.
        if (_nominaService == null || DgPagosProcesos.SelectedItem is not NominaPagoProcesoItem pago)
        {
            MessageBox.Show("Seleccione un pago para anular.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var confirmado = ConfirmarOperacionCritica(
            "Reabrir nómina procesada",
            $"Nómina: {pago.NumeroNomina}\nPeríodo: {pago.Periodo}\nMonto: {pago.Monto.ToString("C2", _cultura)}\n\nEl pago quedará revertido y la nómina volverá a estado abierto.");

        if (!confirmado)
            return;

        try
        {
            await _nominaService.ReabrirNominaAsync(pago.NominaId);
            await CargarNominasAsync();
            AplicarFiltroPagos();
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo reabrir la nómina.\n\n" + App.UserSafeError(ex, "Operation"), "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void TxtBuscarPagos_TextChanged(object sender, TextChangedEventArgs e)
    {
        AplicarFiltroPagos();
    }

    /// <summary>
    /// Searches six text columns of each payment. The paid total sums filtered rows whose state is
    /// "Pagado", which is every row here. The pending count comes from all open payrolls in the
    /// combo list, so it does not change with the search text.
    /// </summary>
    private void AplicarFiltroPagos()
    {
        var filtro = TxtBuscarPagos?.Text?.Trim() ?? string.Empty;

        var filtrados = _pagos
            .Where(x =>
                string.IsNullOrWhiteSpace(filtro) ||
                Contiene(x.NumeroNomina, filtro) ||
                Contiene(x.Periodo, filtro) ||
                Contiene(x.MetodoPago, filtro) ||
                Contiene(x.Referencia, filtro) ||
                Contiene(x.Estado, filtro) ||
                Contiene(x.Observacion, filtro))
            .ToList();

        DgPagosProcesos.ItemsSource = filtrados;

        TxtPagoTotalPagos.Text = filtrados.Count.ToString(CultureInfo.CurrentCulture);
        TxtPagoMontoPagado.Text = filtrados.Where(x => x.Estado == "Pagado").Sum(x => x.Monto).ToString("C2", _cultura);
        TxtPagoPendientes.Text = _nominasDisponibles.Count(x => !x.Procesada).ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// The receipt shows the first line of the loaded payroll, in the order the service returned
    /// the lines. When nothing is selected or the payroll has no lines, the method returns early
    /// and the previous receipt values stay on screen.
    /// </summary>
    private void CargarReciboDesdeDetalle()
    {
        if (CmbPagoNomina.SelectedItem is not NominaPagoComboProcesoItem nomina)
            return;

        var primerDetalle = _detalles.FirstOrDefault();
        if (primerDetalle == null)
            return;

        TxtReciboNumeroNomina.Text = nomina.NumeroNomina;
        TxtReciboEmpleado.Text = primerDetalle.Empleado;
        // The position is left blank because the detail items carry no position.
        TxtReciboCargo.Text = string.Empty;
        TxtReciboPeriodo.Text = nomina.Periodo;
        // The receipt date is the moment it is filled, not the payroll's payment date.
        TxtReciboFecha.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture);
        TxtReciboEstado.Text = nomina.Procesada ? "Procesada" : "Abierta";

        TxtReciboSalarioBase.Text = primerDetalle.SalarioBase.ToString("C2", _cultura);
        TxtReciboHorasExtras.Text = primerDetalle.HorasExtras.ToString("C2", _cultura);
        TxtReciboBonificacion.Text = primerDetalle.Bonificacion.ToString("C2", _cultura);
        TxtReciboComision.Text = primerDetalle.Comision.ToString("C2", _cultura);

        TxtReciboAFP.Text = primerDetalle.AFP.ToString("C2", _cultura);
        TxtReciboSFS.Text = primerDetalle.SFS.ToString("C2", _cultura);
        TxtReciboISR.Text = primerDetalle.ISR.ToString("C2", _cultura);
        TxtReciboOtros.Text = primerDetalle.OtrosDescuentos.ToString("C2", _cultura);

        TxtReciboTotalDevengado.Text = primerDetalle.TotalDevengado.ToString("C2", _cultura);
        TxtReciboTotalDescuentos.Text = primerDetalle.TotalDescuentos.ToString("C2", _cultura);
        TxtReciboNeto.Text = primerDetalle.NetoPagar.ToString("C2", _cultura);
    }

    /// <summary>
    /// Prints whatever the receipt text boxes currently show; nothing is printed when the dialog is
    /// cancelled, and failures are reported instead of thrown.
    /// </summary>
    private void BtnReciboImprimir_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new PrintDialog();

            if (dialog.ShowDialog() == true)
            {
                var doc = CrearDocumentoImpresion();

                // The document is sized to the printer's printable area. Setting ColumnWidth to
                // the full width keeps the FlowDocument from splitting the page into several
                // columns.
                doc.PageHeight = dialog.PrintableAreaHeight;
                doc.PageWidth = dialog.PrintableAreaWidth;
                doc.PagePadding = new Thickness(40);
                doc.ColumnGap = 0;
                doc.ColumnWidth = dialog.PrintableAreaWidth;

                // PrintDocument needs a paginator, which FlowDocument exposes only through its
                // explicit IDocumentPaginatorSource implementation.
                dialog.PrintDocument(
                    ((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator,
                    "Recibo de Nómina PRIBEREN");
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error al imprimir recibo: " + App.UserSafeError(ex, "Operation"), "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Builds a short printable receipt with two centred titles, the payroll number, employee and
    /// period, and the net amount in large bold type. The other receipt fields are left out.
    /// </summary>
    private FlowDocument CrearDocumentoImpresion()
    {
        var doc = new FlowDocument();

        doc.Blocks.Add(new Paragraph(new Run("PRIBEREN ENTERPRISE"))
        {
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center
        });

        doc.Blocks.Add(new Paragraph(new Run("RECIBO DE PAGO DE NÓMINA"))
        {
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center
        });

        doc.Blocks.Add(new Paragraph(new Run("Número Nómina: " + TxtReciboNumeroNomina.Text)));
        doc.Blocks.Add(new Paragraph(new Run("Empleado: " + TxtReciboEmpleado.Text)));
        doc.Blocks.Add(new Paragraph(new Run("Período: " + TxtReciboPeriodo.Text)));

        doc.Blocks.Add(new Paragraph(new Run("NETO A PAGAR: " + TxtReciboNeto.Text))
        {
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center
        });

        return doc;
    }

    private void BtnReciboPdf_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The file name keeps only letters, digits and hyphens from the payroll number, so
            // "NOM/001 A" becomes "NOM001A". A blank number becomes "SIN-NOMINA", and a
            // minute-resolution timestamp is appended.
            var nombreBase = string.IsNullOrWhiteSpace(TxtReciboNumeroNomina.Text)
                ? "SIN-NOMINA"
                : string.Concat(TxtReciboNumeroNomina.Text.Where(c => char.IsLetterOrDigit(c) || c == '-'));

            var dialog = new SaveFileDialog
            {
                Title = "Exportar recibo de nómina",
                Filter = "PDF (*.pdf)|*.pdf",
                FileName = $"PRIBEREN_Recibo_{nombreBase}_{DateTime.Now:yyyyMMdd_HHmm}.pdf"
            };

            if (dialog.ShowDialog() != true)
                return;

            // The PDF body is plain text, one label and value per line, with blank lines
            // separating the header, earnings and deductions, and totals.
            var contenido = new System.Text.StringBuilder();
            contenido.Append("Número nómina: ").AppendLine(ValorRecibo(TxtReciboNumeroNomina.Text));
            contenido.Append("Empleado: ").AppendLine(ValorRecibo(TxtReciboEmpleado.Text));
            contenido.Append("Cargo: ").AppendLine(ValorRecibo(TxtReciboCargo.Text));
            contenido.Append("Período: ").AppendLine(ValorRecibo(TxtReciboPeriodo.Text));
            contenido.Append("Fecha: ").AppendLine(ValorRecibo(TxtReciboFecha.Text));
            contenido.Append("Estado: ").AppendLine(ValorRecibo(TxtReciboEstado.Text));
            contenido.AppendLine();
            contenido.Append("Salario base: ").AppendLine(ValorRecibo(TxtReciboSalarioBase.Text));
            contenido.Append("Horas extras: ").AppendLine(ValorRecibo(TxtReciboHorasExtras.Text));
            contenido.Append("Bonificación: ").AppendLine(ValorRecibo(TxtReciboBonificacion.Text));
            contenido.Append("Comisión: ").AppendLine(ValorRecibo(TxtReciboComision.Text));
            contenido.Append("AFP: ").AppendLine(ValorRecibo(TxtReciboAFP.Text));
            contenido.Append("SFS: ").AppendLine(ValorRecibo(TxtReciboSFS.Text));
            contenido.Append("ISR: ").AppendLine(ValorRecibo(TxtReciboISR.Text));
            contenido.Append("Otros descuentos: ").AppendLine(ValorRecibo(TxtReciboOtros.Text));
            contenido.AppendLine();
            contenido.Append("Total devengado: ").AppendLine(ValorRecibo(TxtReciboTotalDevengado.Text));
            contenido.Append("Total descuentos: ").AppendLine(ValorRecibo(TxtReciboTotalDescuentos.Text));
            contenido.Append("NETO A PAGAR: ").AppendLine(ValorRecibo(TxtReciboNeto.Text));

            // The report is generated in memory as bytes, and those bytes are written to the
            // chosen path in a single call.
            var pdf = PdfGenerator.GenerateSimpleReport(
                "Recibo de Nómina PRIBEREN",
                contenido.ToString());

            ReportFileWriter.WriteAllBytesAtomic(dialog.FileName, pdf);

            MessageBox.Show(
                "PDF exportado correctamente:\n\n" + dialog.FileName,
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "No se pudo exportar el recibo de nómina.\n\n" + App.UserSafeError(ex, "Operation"),
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Blank or whitespace receipt fields print as "No disponible"; any other value is trimmed.
    /// </summary>
    private static string ValorRecibo(string valor)
    {
        return string.IsNullOrWhiteSpace(valor) ? "No disponible" : valor.Trim();
    }

    /// <summary>
    /// Shows the detail text with a yes/no warning box and returns true only when the user answers
    /// Yes. Generation, processing and reopening all stop on any other answer.
    /// </summary>
    private static bool ConfirmarOperacionCritica(string titulo, string detalle)
    {
        return MessageBox.Show(
            $"{detalle}\n\n¿Desea continuar?",
            titulo,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
