/*
 * Finance window with eight read-only grids: invoices, payments, receivables, income, expenses,
 * cash, payables and payment concepts. Each grid has an entry form. Every write button validates
 * its form fields, then runs one service call through EjecutarAsync, which reloads every grid from
 * the service afterwards. Selecting a row in the invoice, income, expense or payable grid copies
 * it into the form, and the save handlers pass that row's id, or 0 with no selection. The service
 * comes from dependency injection and is the only path to the data.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using PRIBEREN.Services.Finanzas;
using PRIBEREN.WPF.Helpers;
using Microsoft.Extensions.DependencyInjection;

namespace PRIBEREN.WPF.Views.Finanzas;

public partial class FinanzasWindow : Window
{
    /// <summary>
    /// Set once in the constructor and used by every load and write.
    /// </summary>
    private readonly FinanzasService _finanzasService;

    /// <summary>
    /// Parameterless path, for example for XAML instantiation. It resolves the service from the
    /// application container, and GetRequiredService throws if the service is not registered.
    /// </summary>
    public FinanzasWindow() : this(App.CurrentServices.GetRequiredService<FinanzasService>()) { }

    public FinanzasWindow(FinanzasService finanzasService)
    {
        // Fails before any UI is built, so a window never exists without a service.
        ArgumentNullException.ThrowIfNull(finanzasService);
        // Must run before any named control is touched, since the grids and boxes are only created
        // here.
        InitializeComponent();
        _finanzasService = finanzasService;

        // Applies the same read-only setup to all eight grids.
        foreach (var grid in new[] { DgFacturas, DgPagos, DgCxC, DgIngresos, DgEgresos, DgCaja, DgCxP, DgConceptos })
            DataGridHelper.ConfigurarSoloLectura(grid);

        // Puts default dates and zero amounts into every form before the selection handlers are
        // attached.
        LimpiarFactura();
        LimpiarPago();
        LimpiarCxC();
        LimpiarIngreso();
        LimpiarEgreso();
        LimpiarCaja();
        LimpiarCxP();

        // Only these four grids fill their form on selection; selecting a payment, cash or concept
        // row changes no input.
        DgFacturas.SelectionChanged += DgFacturas_SelectionChanged;
        DgIngresos.SelectionChanged += DgIngresos_SelectionChanged;
        DgEgresos.SelectionChanged += DgEgresos_SelectionChanged;
        DgCxP.SelectionChanged += DgCxP_SelectionChanged;

        // Loading waits for Loaded so the window is shown first. The async lambda is
        // fire-and-forget, which works because CargarDatosDesdeBaseAsync catches its own
        // exceptions.
        Loaded += async (_, _) => await CargarDatosDesdeBaseAsync();
    }

    /// <summary>
    /// Loads the grids one after another. If a call throws, the grids already assigned keep their
    /// new data, later ones keep their previous data, and a single warning is shown.
    /// </summary>
    private async Task CargarDatosDesdeBaseAsync()
    {
        try
        {
            var facturas = (await _finanzasService.ObtenerFacturasAsync()).Select(x => new FacturaFinanzaItem
            {
                FacturaId = x.FacturaId,
                EstudianteId = x.EstudianteId,
                CodigoEstudiante = x.CodigoEstudiante,
                NumeroFactura = x.NumeroFactura,
                Estudiante = x.Estudiante,
                Fecha = x.Fecha,
                Concepto = x.Concepto,
                FechaVencimiento = x.FechaVencimiento,
                Subtotal = x.Subtotal,
                Descuento = x.Descuento,
                Mora = x.Mora,
                Total = x.Total,
                Pagado = x.Pagado,
                Pendiente = x.Total - x.Pagado,
                Estado = x.Estado
            }).ToList();
            // The list is materialized once, so the same rows feed both the invoice grid and the
            // receivables projection below.
            DgFacturas.ItemsSource = facturas;
            // Receivables are derived from invoices, not loaded separately. Only an exact,
            // case-sensitive Estado of Pendiente or Vencida qualifies, and the amount shown is the
            // outstanding balance, not the total.
            DgCxC.ItemsSource = facturas.Where(x => x.Estado is "Pendiente" or "Vencida").Select(x => new CxCFinanzaItem
            {
                FacturaId = x.FacturaId,
                Codigo = x.NumeroFactura,
                Cliente = x.Estudiante,
                Concepto = x.Concepto,
                Vencimiento = x.FechaVencimiento,
                Monto = x.Pendiente,
                Estado = x.Estado
            }).ToList();
            // These grids hold the service DTOs directly, which is why their selection handlers
            // and cancel buttons cast to the DTO types.
            DgPagos.ItemsSource = await _finanzasService.ObtenerPagosAsync();
            DgIngresos.ItemsSource = await _finanzasService.ObtenerIngresosAsync();
            DgEgresos.ItemsSource = await _finanzasService.ObtenerEgresosAsync();
            DgCaja.ItemsSource = await _finanzasService.ObtenerCajaAsync();
            // Payables keep both amounts. MontoTotal is the original amount and Monto the
            // remaining balance; 5000 with 2000 paid shows Monto 3000 and MontoTotal 5000.
            DgCxP.ItemsSource = (await _finanzasService.ObtenerCuentasPorPagarAsync()).Select(x => new CxPFinanzaItem
            {
                CuentaPorPagarId = x.CuentaPorPagarId,
                Codigo = x.Codigo,
                Proveedor = x.Proveedor,
                Concepto = x.Concepto,
                Vencimiento = x.Vencimiento,
                MontoTotal = x.Monto,
                MontoPagado = x.MontoPagado,
                Monto = x.Monto - x.MontoPagado,
                Estado = x.Estado
            }).ToList();
            DgConceptos.ItemsSource = await _finanzasService.ObtenerConceptosPagoAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"No se pudieron cargar los datos de Finanzas desde PRIBEREN_DB.\n\n{App.UserSafeError(ex, "Operation")}",
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Runs the action and reloads only when it succeeds. Each caller clears its form inside the
    /// action after the service call, so a failure leaves the user's input in place for a retry,
    /// and the message names the operation.
    /// </summary>
    private async Task EjecutarAsync(string operacion, Func<Task> accion)
    {
        try
        {
            await accion();
            await CargarDatosDesdeBaseAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"No se pudo {operacion}.\n\n{App.UserSafeError(ex, "Operation")}",
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Whitespace-only text counts as empty. On failure the warning appears and focus moves to the
    /// box.
    /// </summary>
    private static bool ValidarTexto(TextBox textBox, string mensaje)
    {
        if (!string.IsNullOrWhiteSpace(textBox.Text)) return true;
        MessageBox.Show(mensaje, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        textBox.Focus();
        return false;
    }

    /// <summary>
    /// Parses trimmed text with the current culture and decimal.TryParse's default number style,
    /// which allows a sign and thousands separators. Negative amounts pass, and valor is 0 when
    /// parsing fails.
    /// </summary>
    private static bool ValidarDecimal(TextBox textBox, string mensaje, out decimal valor)
    {
        if (decimal.TryParse(textBox.Text.Trim(), out valor)) return true;
        MessageBox.Show(mensaje, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        textBox.Focus();
        return false;
    }

    /// <summary>
    /// Checks only for null; callers rely on this before casting SelectedItem.
    /// </summary>
    private static bool ValidarSeleccion(object? seleccion, string mensaje)
    {
        if (seleccion is not null) return true;
        MessageBox.Show(mensaje, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// Always two decimals with no thousands separator, using the culture's decimal mark. 1234.5
    /// becomes 1234.50 or 1234,50, and ValidarDecimal parses that back under the same culture.
    /// </summary>
    private static string Monto(decimal valor) => valor.ToString("0.00", CultureInfo.CurrentCulture);

    // Facturas
    private void DgFacturas_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns when the selection is cleared, so the null selection set by LimpiarFactura
        // leaves the freshly cleared form alone.
        if (DgFacturas.SelectedItem is not FacturaFinanzaItem item) return;
        TxtFacturaEstudiante.Text = item.CodigoEstudiante;
        TxtFacturaConcepto.Text = item.Concepto;
        DpFacturaFecha.SelectedDate = item.Fecha;
        DpFacturaVencimiento.SelectedDate = item.FechaVencimiento;
        TxtFacturaSubtotal.Text = Monto(item.Subtotal);
        TxtFacturaDescuento.Text = Monto(item.Descuento);
        TxtFacturaMora.Text = Monto(item.Mora);
        TxtFacturaPagado.Text = Monto(item.Pagado);
        // Also fills the payment form's invoice number, so a payment can be registered against the
        // selected invoice without retyping it.
        TxtPagoFactura.Text = item.NumeroFactura;
    }

    private async void BtnGuardarFactura_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarTexto(TxtFacturaEstudiante, "Debe ingresar el código o nombre del estudiante.")) return;
        if (!ValidarTexto(TxtFacturaConcepto, "Debe ingresar el concepto de la factura.")) return;
        if (!ValidarDecimal(TxtFacturaSubtotal, "Debe ingresar un subtotal válido.", out var subtotal)) return;
        if (!ValidarDecimal(TxtFacturaDescuento, "Debe ingresar un descuento válido.", out var descuento)) return;
        if (!ValidarDecimal(TxtFacturaMora, "Debe ingresar una mora válida.", out var mora)) return;
        if (!ValidarDecimal(TxtFacturaPagado, "Debe ingresar un pago inicial válido.", out var pagado)) return;
        // Passes 0 when no invoice row is selected, and the selected row's id otherwise.
        var facturaId = DgFacturas.SelectedItem is FacturaFinanzaItem factura ? factura.FacturaId : 0;
        await EjecutarAsync("guardar la factura", async () =>
        {
            // The student lookup runs inside the action, so a failed lookup shows the save-invoice
            // warning and skips the reload.
            var estudianteId = await _finanzasService.ObtenerEstudianteIdAsync(TxtFacturaEstudiante.Text.Trim());
            await _finanzasService.GuardarFacturaAsync(
                estudianteId,
                TxtFacturaConcepto.Text.Trim(),
                DpFacturaFecha.SelectedDate ?? DateTime.Today,
                DpFacturaVencimiento.SelectedDate ?? DateTime.Today.AddDays(30),
                subtotal,
                descuento,
                mora,
                pagado,
                facturaId);
            LimpiarFactura();
        });
    }

    private async void BtnAnularFactura_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarSeleccion(DgFacturas.SelectedItem, "Seleccione una factura para anular.")) return;
        if (!ValidarTexto(TxtFacturaMotivo, "Debe indicar el motivo de anulación.")) return;
        // The cast depends on DgFacturas being bound only to FacturaFinanzaItem rows. The row is
        // captured before the await, so the later reload does not change which invoice is
        // cancelled.
        var factura = (FacturaFinanzaItem)DgFacturas.SelectedItem;
        await EjecutarAsync("anular la factura", async () =>
        {
            await _finanzasService.AnularFacturaAsync(factura.FacturaId, TxtFacturaMotivo.Text.Trim());
            LimpiarFactura();
        });
    }

    /// <summary>
    /// Read-only query, run outside EjecutarAsync with its own catch, so no grid reload follows.
    /// Both totals use the es-DO currency format.
    /// </summary>
    private async void BtnEstadoCuenta_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarTexto(TxtFacturaEstudiante, "Debe ingresar el código o nombre del estudiante.")) return;
        try
        {
            var estudiante = await _finanzasService.ObtenerEstudianteFinanzasAsync(TxtFacturaEstudiante.Text.Trim());
            var cultura = CultureInfo.GetCultureInfo("es-DO");
            MessageBox.Show(
                $"{estudiante.Codigo} - {estudiante.NombreCompleto}\nCurso: {estudiante.Curso}\nPendiente: {estudiante.TotalPendiente.ToString("C2", cultura)}\nPagado: {estudiante.TotalPagado.ToString("C2", cultura)}",
                "Estado de cuenta",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"No se pudo consultar el estado de cuenta.\n\n{App.UserSafeError(ex, "Operation")}",
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void BtnLimpiarFactura_Click(object sender, RoutedEventArgs e) => LimpiarFactura();

    /// <summary>
    /// Clearing the selection first raises SelectionChanged with null, which the handler ignores.
    /// Subtotal is left blank while discount, late fee and paid start at 0.00, so they pass
    /// validation untouched.
    /// </summary>
    private void LimpiarFactura()
    {
        DgFacturas.SelectedItem = null;
        TxtFacturaEstudiante.Clear();
        TxtFacturaConcepto.Clear();
        DpFacturaFecha.SelectedDate = DateTime.Today;
        DpFacturaVencimiento.SelectedDate = DateTime.Today.AddDays(30);
        TxtFacturaSubtotal.Clear();
        TxtFacturaDescuento.Text = Monto(0m);
        TxtFacturaMora.Text = Monto(0m);
        TxtFacturaPagado.Text = Monto(0m);
        TxtFacturaMotivo.Clear();
    }

    // Pagos
    private async void BtnRegistrarPago_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarTexto(TxtPagoFactura, "Debe ingresar el número de factura.")) return;
        if (!ValidarDecimal(TxtPagoMonto, "Debe ingresar un monto válido.", out var monto)) return;
        await EjecutarAsync("registrar el pago", async () =>
        {
            // The payment method is the text of the chosen combo entry, and the invoice is
            // identified by its number text rather than an id.
            await _finanzasService.RegistrarPagoAsync(
                TxtPagoFactura.Text.Trim(),
                FormHelper.GetComboText(CmbPagoMetodo),
                monto,
                DpPagoFecha.SelectedDate ?? DateTime.Today,
                TxtPagoReferencia.Text.Trim());
            LimpiarPago();
        });
    }

    private async void BtnAnularPago_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarSeleccion(DgPagos.SelectedItem, "Seleccione un pago para anular.")) return;
        if (!ValidarTexto(TxtPagoMotivo, "Debe indicar el motivo de anulación.")) return;
        // Relies on DgPagos holding PagoFinanzaDto rows as loaded.
        var pago = (PagoFinanzaDto)DgPagos.SelectedItem;
        await EjecutarAsync("anular el pago", async () =>
        {
            await _finanzasService.AnularPagoAsync(pago.PagoId, TxtPagoMotivo.Text.Trim());
            LimpiarPago();
        });
    }

    private void LimpiarPago()
    {
        DgPagos.SelectedItem = null;
        TxtPagoFactura.Clear();
        // Resets the payment method to its first entry.
        CmbPagoMetodo.SelectedIndex = 0;
        TxtPagoMonto.Clear();
        DpPagoFecha.SelectedDate = DateTime.Today;
        TxtPagoReferencia.Clear();
        TxtPagoMotivo.Clear();
    }

    // Cuentas por cobrar
    private async void BtnGuardarCxC_Click(object sender, RoutedEventArgs e)
    {
        // There is no id and no selection handler, so every save registers a new receivable from
        // typed student text.
        if (!ValidarTexto(TxtCxCEstudiante, "Debe ingresar el código o nombre del estudiante.")) return;
        if (!ValidarTexto(TxtCxCConcepto, "Debe ingresar el concepto.")) return;
        if (!ValidarDecimal(TxtCxCMonto, "Debe ingresar un monto válido.", out var monto)) return;
        await EjecutarAsync("registrar la cuenta por cobrar", async () =>
        {
            await _finanzasService.GuardarCuentaPorCobrarAsync(
                TxtCxCEstudiante.Text.Trim(),
                TxtCxCConcepto.Text.Trim(),
                DpCxCVencimiento.SelectedDate ?? DateTime.Today.AddDays(30),
                monto);
            LimpiarCxC();
        });
    }

    /// <summary>
    /// Leaves the grid selection as it is, since the receivables grid has no form binding to clear.
    /// </summary>
    private void LimpiarCxC()
    {
        TxtCxCEstudiante.Clear();
        TxtCxCConcepto.Clear();
        DpCxCVencimiento.SelectedDate = DateTime.Today.AddDays(30);
        TxtCxCMonto.Clear();
    }

    // Ingresos
    private void DgIngresos_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DgIngresos.SelectedItem is not IngresoFinanzaDto item) return;
        TxtIngresoConcepto.Text = item.Concepto;
        TxtIngresoCategoria.Text = item.Categoria;
        DpIngresoFecha.SelectedDate = item.Fecha;
        TxtIngresoMonto.Text = Monto(item.Monto);
    }

    private async void BtnGuardarIngreso_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarTexto(TxtIngresoConcepto, "Debe ingresar el concepto del ingreso.")) return;
        if (!ValidarTexto(TxtIngresoCategoria, "Debe ingresar la categoría del ingreso.")) return;
        if (!ValidarDecimal(TxtIngresoMonto, "Debe ingresar un monto válido.", out var monto)) return;
        // Passes 0 when no income row is selected, and the row's id otherwise.
        var ingresoId = DgIngresos.SelectedItem is IngresoFinanzaDto ingreso ? ingreso.IngresoId : 0;
        await EjecutarAsync("guardar el ingreso", async () =>
        {
            await _finanzasService.GuardarIngresoAsync(ingresoId, TxtIngresoConcepto.Text.Trim(), TxtIngresoCategoria.Text.Trim(), DpIngresoFecha.SelectedDate ?? DateTime.Today, monto);
            LimpiarIngreso();
        });
    }

    private async void BtnAnularIngreso_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarSeleccion(DgIngresos.SelectedItem, "Seleccione un ingreso para anular.")) return;
        if (!ValidarTexto(TxtIngresoMotivo, "Debe indicar el motivo de anulación.")) return;
        var ingreso = (IngresoFinanzaDto)DgIngresos.SelectedItem;
        await EjecutarAsync("anular el ingreso", async () =>
        {
            await _finanzasService.AnularIngresoAsync(ingreso.IngresoId, TxtIngresoMotivo.Text.Trim());
            LimpiarIngreso();
        });
    }

    private void BtnLimpiarIngreso_Click(object sender, RoutedEventArgs e) => LimpiarIngreso();

    private void LimpiarIngreso()
    {
        DgIngresos.SelectedItem = null;
        TxtIngresoConcepto.Clear();
        TxtIngresoCategoria.Clear();
        DpIngresoFecha.SelectedDate = DateTime.Today;
        TxtIngresoMonto.Clear();
        TxtIngresoMotivo.Clear();
    }

    // Egresos
    private void DgEgresos_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DgEgresos.SelectedItem is not EgresoFinanzaDto item) return;
        TxtEgresoConcepto.Text = item.Concepto;
        TxtEgresoCategoria.Text = item.Categoria;
        DpEgresoFecha.SelectedDate = item.Fecha;
        TxtEgresoMonto.Text = Monto(item.Monto);
    }

    private async void BtnGuardarEgreso_Click(object sender, RoutedEventArgs e)
    {
        // Only the concept and the amount are required; an empty category is sent as an empty
        // string.
        if (!ValidarTexto(TxtEgresoConcepto, "Debe ingresar el concepto del egreso.")) return;
        if (!ValidarDecimal(TxtEgresoMonto, "Debe ingresar un monto válido.", out var monto)) return;
        // Passes 0 when no expense row is selected.
        var egresoId = DgEgresos.SelectedItem is EgresoFinanzaDto egreso ? egreso.EgresoId : 0;
        await EjecutarAsync("guardar el egreso", async () =>
        {
            await _finanzasService.GuardarEgresoAsync(egresoId, TxtEgresoConcepto.Text.Trim(), TxtEgresoCategoria.Text.Trim(), DpEgresoFecha.SelectedDate ?? DateTime.Today, monto);
            LimpiarEgreso();
        });
    }

    private async void BtnAnularEgreso_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarSeleccion(DgEgresos.SelectedItem, "Seleccione un egreso para anular.")) return;
        if (!ValidarTexto(TxtEgresoMotivo, "Debe indicar el motivo de anulación.")) return;
        var egreso = (EgresoFinanzaDto)DgEgresos.SelectedItem;
        await EjecutarAsync("anular el egreso", async () =>
        {
            await _finanzasService.AnularEgresoAsync(egreso.EgresoId, TxtEgresoMotivo.Text.Trim());
            LimpiarEgreso();
        });
    }

    private void BtnLimpiarEgreso_Click(object sender, RoutedEventArgs e) => LimpiarEgreso();

    private void LimpiarEgreso()
    {
        DgEgresos.SelectedItem = null;
        TxtEgresoConcepto.Clear();
        TxtEgresoCategoria.Clear();
        DpEgresoFecha.SelectedDate = DateTime.Today;
        TxtEgresoMonto.Clear();
        TxtEgresoMotivo.Clear();
    }

    // Caja
    private async void BtnRegistrarCaja_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarTexto(TxtCajaConcepto, "Debe ingresar el concepto del movimiento.")) return;
        if (!ValidarDecimal(TxtCajaMonto, "Debe ingresar un monto válido.", out var monto)) return;
        await EjecutarAsync("registrar el ajuste de caja", async () =>
        {
            // The movement type is the chosen combo text. Cash rows are never edited from this
            // form, only added.
            await _finanzasService.RegistrarAjusteCajaAsync(FormHelper.GetComboText(CmbCajaTipo), TxtCajaConcepto.Text.Trim(), DpCajaFecha.SelectedDate ?? DateTime.Today, monto);
            LimpiarCaja();
        });
    }

    private void LimpiarCaja()
    {
        // Resets the cash movement type to its first entry.
        CmbCajaTipo.SelectedIndex = 0;
        TxtCajaConcepto.Clear();
        DpCajaFecha.SelectedDate = DateTime.Today;
        TxtCajaMonto.Clear();
    }

    // Cuentas por pagar
    private void DgCxP_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Fills the form with MontoTotal, not the remaining balance, so saving again does not
        // shrink the amount. The state combo is matched by its text.
        if (DgCxP.SelectedItem is not CxPFinanzaItem item) return;
        TxtCxPProveedor.Text = item.Proveedor;
        TxtCxPConcepto.Text = item.Concepto;
        DpCxPVencimiento.SelectedDate = item.Vencimiento;
        TxtCxPMonto.Text = Monto(item.MontoTotal);
        FormHelper.SelectComboText(CmbCxPEstado, item.Estado);
    }

    private async void BtnGuardarCxP_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarTexto(TxtCxPProveedor, "Debe ingresar el proveedor.")) return;
        if (!ValidarTexto(TxtCxPConcepto, "Debe ingresar el concepto.")) return;
        if (!ValidarDecimal(TxtCxPMonto, "Debe ingresar un monto válido.", out var monto)) return;
        // Passes 0 when no payable row is selected.
        var cuentaId = DgCxP.SelectedItem is CxPFinanzaItem cuenta ? cuenta.CuentaPorPagarId : 0;
        await EjecutarAsync("guardar la cuenta por pagar", async () =>
        {
            // An empty due-date picker falls back to today here, unlike the default of today plus
            // 30 days that the clear routine sets.
            await _finanzasService.GuardarCuentaPorPagarAsync(cuentaId, TxtCxPProveedor.Text.Trim(), TxtCxPConcepto.Text.Trim(), DpCxPVencimiento.SelectedDate ?? DateTime.Today, monto, FormHelper.GetComboText(CmbCxPEstado));
            LimpiarCxP();
        });
    }

    private async void BtnAnularCxP_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarSeleccion(DgCxP.SelectedItem, "Seleccione una cuenta por pagar para anular.")) return;
        if (!ValidarTexto(TxtCxPMotivo, "Debe indicar el motivo de anulación.")) return;
        var cuenta = (CxPFinanzaItem)DgCxP.SelectedItem;
        await EjecutarAsync("anular la cuenta por pagar", async () =>
        {
            await _finanzasService.AnularCuentaPorPagarAsync(cuenta.CuentaPorPagarId, TxtCxPMotivo.Text.Trim());
            LimpiarCxP();
        });
    }

    private void BtnLimpiarCxP_Click(object sender, RoutedEventArgs e) => LimpiarCxP();

    /// <summary>
    /// Restores the due date to today plus 30 days and the state to its first combo entry.
    /// </summary>
    private void LimpiarCxP()
    {
        DgCxP.SelectedItem = null;
        TxtCxPProveedor.Clear();
        TxtCxPConcepto.Clear();
        DpCxPVencimiento.SelectedDate = DateTime.Today.AddDays(30);
        TxtCxPMonto.Clear();
        CmbCxPEstado.SelectedIndex = 0;
        TxtCxPMotivo.Clear();
    }

    /// <summary>
    /// Closes the window without saving any form.
    /// </summary>
    private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();
}
