/*
 * Runs a nursing window with seven grids: care visits, medicines, medical history, allergies,
 * emergencies, medical inventory and reports. All seven are filled from one snapshot returned by
 * EnfermeriaService.ObtenerAsync. CargarDatosDesdeBaseAsync replaces every collection field from
 * that snapshot, refills the student combo boxes and calls RefrescarTodo, which rebinds the grids
 * and recomputes the summary counters. Selecting a row copies it into its form, and each save
 * handler validates the form, then sends a DTO whose id is the selected row's id or 0. Every write
 * goes through EjecutarEscrituraAsync, which reloads all data and resets the form. Search boxes
 * bind a filtered list without changing the backing collection.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using PRIBEREN.Services;
using PRIBEREN.WPF.Helpers;
using Microsoft.Extensions.DependencyInjection;

namespace PRIBEREN.WPF.Views.Enfermeria;

public partial class EnfermeriaWindow : Window
{
    /// <summary>
    /// Backing lists for the grids. CargarDatosDesdeBaseAsync assigns a new instance to each field
    /// instead of editing the old one, so the grids only show new data after RefrescarTodo rebinds
    /// them.
    /// </summary>
    private ObservableCollection<AtencionMedicaItem> _atenciones;
    private ObservableCollection<MedicamentoItem> _medicamentos;
    private ObservableCollection<ExpedienteMedicoView> _historial;
    private ObservableCollection<AlergiaItem> _alergias;
    private ObservableCollection<EmergenciaMedicaItem> _emergencias;
    private ObservableCollection<InventarioMedicoItem> _inventario;
    private ObservableCollection<ReporteEnfermeriaItem> _reportes;
    /// <summary>
    /// The one service used for both the snapshot read and every save or anul call in this window.
    /// </summary>
    private readonly EnfermeriaService _enfermeriaService;

    /// <summary>
    /// Lets the window be built with no arguments by resolving the service from
    /// App.CurrentServices. GetRequiredService throws if no EnfermeriaService is registered.
    /// </summary>
    public EnfermeriaWindow() : this(App.CurrentServices.GetRequiredService<EnfermeriaService>()) { }

    public EnfermeriaWindow(EnfermeriaService enfermeriaService)
    {
        // Checked before InitializeComponent, so a null service fails before any control is built.
        ArgumentNullException.ThrowIfNull(enfermeriaService);
        InitializeComponent();

        _enfermeriaService = enfermeriaService;

        // Empty collections let RefrescarTodo and the counters run before the database load, so
        // every counter shows 0 until data arrives.
        _atenciones = [];
        _medicamentos = [];
        _historial = [];
        _alergias = [];
        _emergencias = [];
        _inventario = [];
        _reportes = [];

        // Grids and form defaults are set up before the first refresh, and real data comes later
        // from the Loaded handler.
        ConfigurarDataGrids();
        PrepararFormulario();
        RefrescarTodo();

        // Only the four editable grids get a handler, and each copies its selected row into its
        // form. History and reports have none.
        DgAtenciones.SelectionChanged += DgAtenciones_SelectionChanged;
        DgMedicamentos.SelectionChanged += DgMedicamentos_SelectionChanged;
        DgAlergias.SelectionChanged += DgAlergias_SelectionChanged;
        DgEmergencias.SelectionChanged += DgEmergencias_SelectionChanged;
        DgInventarioMedico.SelectionChanged += DgInventarioMedico_SelectionChanged;

        // The first database load starts once the window is loaded. CargarDatosDesdeBaseAsync
        // reports its own failures, so this lambda has no try/catch of its own.
        Loaded += async (_, _) => await CargarDatosDesdeBaseAsync();
    }

    /// <summary>
    /// Reads the whole module in one call and maps each list into its view item type, replacing
    /// each field whole. It also runs after every successful write, so the grids show what the
    /// service returns rather than what was typed. If ObtenerAsync throws, no field has been
    /// replaced yet and the previous data stays visible.
    /// </summary>
    private async Task CargarDatosDesdeBaseAsync()
    {
        try
        {
            var modulo = await _enfermeriaService.ObtenerAsync();

            _atenciones = new ObservableCollection<AtencionMedicaItem>(
                modulo.Atenciones.Select(x => new AtencionMedicaItem
                {
                    ConsultaMedicaId = x.ConsultaMedicaId,
                    Codigo = x.Codigo,
                    Estudiante = x.Estudiante,
                    Motivo = x.Motivo,
                    Diagnostico = x.Diagnostico,
                    Fecha = x.Fecha,
                    Estado = x.Estado
                }));

            // The DTO's FechaVencimiento lands in the item's Vencimiento, which the medicine form
            // reads back on selection.
            _medicamentos = new ObservableCollection<MedicamentoItem>(
                modulo.Medicamentos.Select(x => new MedicamentoItem
                {
                    EnfermeriaMedicamentoId = x.EnfermeriaMedicamentoId,
                    Codigo = x.Codigo,
                    Nombre = x.Nombre,
                    Cantidad = x.Cantidad,
                    StockMinimo = x.StockMinimo,
                    Vencimiento = x.FechaVencimiento,
                    Estado = x.Estado
                }));

            // History rows carry no id; nothing in this window writes them back.
            _historial = new ObservableCollection<ExpedienteMedicoView>(
                modulo.Historial.Select(x => new ExpedienteMedicoView
                {
                    Codigo = x.Codigo,
                    Estudiante = x.Estudiante,
                    TipoSangre = x.TipoSangre,
                    Alergias = x.Alergias,
                    CondicionMedica = x.CondicionMedica,
                    Medicamentos = x.Medicamentos,
                    ContactoEmergencia = x.ContactoEmergencia,
                    Estado = x.Estado
                }));

            _alergias = new ObservableCollection<AlergiaItem>(
                modulo.Alergias.Select(x => new AlergiaItem
                {
                    EnfermeriaAlergiaId = x.EnfermeriaAlergiaId,
                    Codigo = x.Codigo,
                    Estudiante = x.Estudiante,
                    Nombre = x.Nombre,
                    Nivel = x.Nivel
                }));

            _emergencias = new ObservableCollection<EmergenciaMedicaItem>(
                modulo.Emergencias.Select(x => new EmergenciaMedicaItem
                {
                    EnfermeriaEmergenciaId = x.EnfermeriaEmergenciaId,
                    Codigo = x.Codigo,
                    Estudiante = x.Estudiante,
                    Motivo = x.Motivo,
                    Contacto = x.Contacto,
                    Estado = x.Estado,
                    FechaHora = x.FechaHora
                }));

            _inventario = new ObservableCollection<InventarioMedicoItem>(
                modulo.Inventario.Select(x => new InventarioMedicoItem
                {
                    EnfermeriaInventarioId = x.EnfermeriaInventarioId,
                    Codigo = x.Codigo,
                    Articulo = x.Articulo,
                    Cantidad = x.Cantidad,
                    StockMinimo = x.StockMinimo,
                    Estado = x.Estado
                }));

            _reportes = new ObservableCollection<ReporteEnfermeriaItem>(
                modulo.Reportes.Select(x => new ReporteEnfermeriaItem
                {
                    Codigo = x.Codigo,
                    Nombre = x.Nombre,
                    Tipo = x.Tipo,
                    Fecha = x.Fecha,
                    Estado = x.Estado
                }));

            // Student options are refreshed before RefrescarTodo, and the grids and counters
            // update only after every list has been mapped.
            CargarOpcionesEstudiantes(modulo.EstudiantesActivos);
            RefrescarTodo();
        }
        catch (Exception ex)
        {
            // The load error is shown as a warning instead of being rethrown, so the window stays
            // open with whatever data it had.
            MessageBox.Show(
                "No se pudieron cargar los datos de Enfermeria desde PRIBEREN_DB.\n\n" + App.UserSafeError(ex, "Operation"),
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Applies the shared DataGridHelper setup to all seven grids, including history and reports.
    /// </summary>
    private void ConfigurarDataGrids()
    {
        DataGridHelper.ConfigurarSoloLectura(DgAtenciones);
        DataGridHelper.ConfigurarSoloLectura(DgMedicamentos);
        DataGridHelper.ConfigurarSoloLectura(DgHistorial);
        DataGridHelper.ConfigurarSoloLectura(DgAlergias);
        DataGridHelper.ConfigurarSoloLectura(DgEmergencias);
        DataGridHelper.ConfigurarSoloLectura(DgInventarioMedico);
        DataGridHelper.ConfigurarSoloLectura(DgReportesEnfermeria);
    }

    /// <summary>
    /// Defaults are today for the visit date, six months ahead for expiry, and index 0 for every
    /// state or level combo. The Limpiar handlers restore the same values.
    /// </summary>
    private void PrepararFormulario()
    {
        DpAtencionFecha.SelectedDate = DateTime.Today;
        DpMedicamentoVencimiento.SelectedDate = DateTime.Today.AddMonths(6);
        CmbAtencionEstado.SelectedIndex = 0;
        CmbMedicamentoEstado.SelectedIndex = 0;
        CmbAlergiaNivel.SelectedIndex = 0;
        CmbEmergenciaEstado.SelectedIndex = 0;
        CmbInventarioEstado.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns the shown text of the selection. A ComboBoxItem gives its Content, any other item
    /// gives ToString, and no selection or null Content gives an empty string.
    /// </summary>
    private static string ComboTexto(ComboBox combo)
    {
        if (combo.SelectedItem is ComboBoxItem item)
        {
            return item.Content?.ToString() ?? string.Empty;
        }

        return combo.SelectedItem?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Compares only ComboBoxItem entries, case-insensitively, so a combo filled with plain strings
    /// never matches. Text not found in the list selects index 0 rather than keeping the previous
    /// choice.
    /// </summary>
    private static void SeleccionarComboPorTexto(ComboBox combo, string texto)
    {
        for (var i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is ComboBoxItem item &&
                string.Equals(item.Content?.ToString(), texto, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedIndex = i;
                return;
            }
        }

        combo.SelectedIndex = 0;
    }

    /// <summary>
    /// Whitespace-only text counts as empty. On failure it warns, focuses the box and returns false
    /// so the caller can stop at once.
    /// </summary>
    private static bool ValidarTexto(TextBox textBox, string message)
    {
        if (!string.IsNullOrWhiteSpace(textBox.Text))
        {
            return true;
        }

        MessageBox.Show(message, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        textBox.Focus();
        return false;
    }

    /// <summary>
    /// Checks the combo's Text, not SelectedItem, so a typed student name that is not in the list
    /// still passes.
    /// </summary>
    private static bool ValidarTexto(ComboBox comboBox, string message)
    {
        if (!string.IsNullOrWhiteSpace(comboBox.Text))
        {
            return true;
        }

        MessageBox.Show(message, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        comboBox.Focus();
        return false;
    }

    /// <summary>
    /// Refills the three student combos from one list. Their current text is read before
    /// ItemsSource is replaced and written back afterwards, so a reload does not wipe a half-filled
    /// form.
    /// </summary>
    private void CargarOpcionesEstudiantes(IEnumerable<string> estudiantes)
    {
        var seleccionAtencion = CmbAtencionEstudiante.Text;
        var seleccionAlergia = CmbAlergiaEstudiante.Text;
        var seleccionEmergencia = CmbEmergenciaEstudiante.Text;

        // Drops blank names and case-only duplicates, keeping the first spelling, then sorts with
        // the default string comparer. For example ['ana', 'Ana', ' ', 'Luis'] becomes ['ana',
        // 'Luis'].
        var opciones = estudiantes
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x)
            .ToList();

        // The same list instance backs all three combos. It is never modified after this point.
        CmbAtencionEstudiante.ItemsSource = opciones;
        CmbAlergiaEstudiante.ItemsSource = opciones;
        CmbEmergenciaEstudiante.ItemsSource = opciones;
        CmbAtencionEstudiante.Text = seleccionAtencion;
        CmbAlergiaEstudiante.Text = seleccionAlergia;
        CmbEmergenciaEstudiante.Text = seleccionEmergencia;
    }

    /// <summary>
    /// Trims, then parses with the current culture's integer rules. ' 12 ' gives 12 and '-3' gives
    /// -3. '12.5', an empty box and values beyond the int range fail and leave value at 0.
    /// </summary>
    private static bool ValidarEntero(TextBox textBox, string message, out int value)
    {
        if (int.TryParse(textBox.Text.Trim(), out value))
        {
            return true;
        }

        MessageBox.Show(message, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        textBox.Focus();
        return false;
    }

    /// <summary>
    /// Setting null first forces each grid to rebind even when its field still holds the same
    /// instance. Binding the field again also replaces any filtered list set by a search handler,
    /// so the grids show full collections afterwards.
    /// </summary>
    private void RefrescarTodo()
    {
        DgAtenciones.ItemsSource = null;
        DgAtenciones.ItemsSource = _atenciones;
        DgMedicamentos.ItemsSource = null;
        DgMedicamentos.ItemsSource = _medicamentos;
        DgHistorial.ItemsSource = null;
        DgHistorial.ItemsSource = _historial;
        DgAlergias.ItemsSource = null;
        DgAlergias.ItemsSource = _alergias;
        DgEmergencias.ItemsSource = null;
        DgEmergencias.ItemsSource = _emergencias;
        DgInventarioMedico.ItemsSource = null;
        DgInventarioMedico.ItemsSource = _inventario;
        DgReportesEnfermeria.ItemsSource = null;
        DgReportesEnfermeria.ItemsSource = _reportes;
        ActualizarMetricas();
    }

    /// <summary>
    /// Counters compare exact strings, so case and accents must match the listed states: 'Atencion'
    /// without the accent is not counted under 'Atención'. A value outside the listed states only
    /// adds to the total.
    /// </summary>
    private void ActualizarMetricas()
    {
        TxtAtencionesTotal.Text = _atenciones.Count.ToString(CultureInfo.CurrentCulture);
        TxtAtencionesNormal.Text = _atenciones.Count(x => x.Estado == "Normal").ToString(CultureInfo.CurrentCulture);
        TxtAtencionesAtencion.Text = _atenciones.Count(x => x.Estado == "Atención").ToString(CultureInfo.CurrentCulture);
        TxtAtencionesEmergencia.Text = _atenciones.Count(x => x.Estado == "Emergencia").ToString(CultureInfo.CurrentCulture);

        TxtMedicamentosTotal.Text = _medicamentos.Count.ToString(CultureInfo.CurrentCulture);
        TxtMedicamentosDisponibles.Text = _medicamentos.Count(x => x.Estado == "Disponible").ToString(CultureInfo.CurrentCulture);
        TxtMedicamentosBajoStock.Text = _medicamentos.Count(x => x.Estado == "Bajo Stock").ToString(CultureInfo.CurrentCulture);
        TxtMedicamentosVencidos.Text = _medicamentos.Count(x => x.Estado == "Vencido").ToString(CultureInfo.CurrentCulture);

        TxtHistorialTotal.Text = _historial.Count.ToString(CultureInfo.CurrentCulture);
        TxtHistorialNormal.Text = _historial.Count(x => x.Estado == "Normal").ToString(CultureInfo.CurrentCulture);
        TxtHistorialAtencion.Text = _historial.Count(x => x.Estado == "Atención").ToString(CultureInfo.CurrentCulture);
        TxtHistorialEmergencia.Text = _historial.Count(x => x.Estado == "Emergencia").ToString(CultureInfo.CurrentCulture);

        TxtAlergiasTotal.Text = _alergias.Count.ToString(CultureInfo.CurrentCulture);
        TxtAlergiasLeves.Text = _alergias.Count(x => x.Nivel == "Leve").ToString(CultureInfo.CurrentCulture);
        TxtAlergiasModeradas.Text = _alergias.Count(x => x.Nivel == "Moderada").ToString(CultureInfo.CurrentCulture);
        TxtAlergiasCriticas.Text = _alergias.Count(x => x.Nivel == "Crítica").ToString(CultureInfo.CurrentCulture);

        TxtEmergenciasTotal.Text = _emergencias.Count.ToString(CultureInfo.CurrentCulture);
        TxtEmergenciasActivas.Text = _emergencias.Count(x => x.Estado == "Activa").ToString(CultureInfo.CurrentCulture);
        TxtEmergenciasAtendidas.Text = _emergencias.Count(x => x.Estado == "Atendida").ToString(CultureInfo.CurrentCulture);
        // Counts distinct contact strings with default case-sensitive equality, so 'Ana' and 'ana'
        // count as two contacts.
        TxtEmergenciasContactos.Text = _emergencias.Select(x => x.Contacto).Distinct().Count().ToString(CultureInfo.CurrentCulture);

        TxtInventarioTotal.Text = _inventario.Count.ToString(CultureInfo.CurrentCulture);
        TxtInventarioDisponibles.Text = _inventario.Count(x => x.Estado == "Disponible").ToString(CultureInfo.CurrentCulture);
        TxtInventarioBajoStock.Text = _inventario.Count(x => x.Estado == "Bajo Stock").ToString(CultureInfo.CurrentCulture);
        // This counter uses quantity, not Estado: it counts items whose Cantidad is exactly 0.
        TxtInventarioVencidos.Text = _inventario.Count(x => x.Cantidad == 0).ToString(CultureInfo.CurrentCulture);

        TxtReportesTotal.Text = _reportes.Count.ToString(CultureInfo.CurrentCulture);
        TxtReportesMedicos.Text = _reportes.Count(x => x.Tipo == "Médico").ToString(CultureInfo.CurrentCulture);
        TxtReportesInventario.Text = _reportes.Count(x => x.Tipo == "Inventario").ToString(CultureInfo.CurrentCulture);
        TxtReportesEmergencias.Text = _reportes.Count(x => x.Tipo == "Emergencia").ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// All three checks run before any write, and the first failure stops the handler. Exceptions
    /// from the write itself are caught inside EjecutarEscrituraAsync, so none escape this async
    /// void handler.
    /// </summary>
    private async void BtnGuardarAtencion_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarTexto(CmbAtencionEstudiante, "Seleccione o escriba un estudiante activo.")) return;
        if (!ValidarTexto(TxtAtencionMotivo, "Debe ingresar el motivo.")) return;
        if (!ValidarTexto(TxtAtencionDiagnostico, "Debe ingresar el diagnóstico.")) return;

        await EjecutarEscrituraAsync(async () =>
        {
            // With a row selected, its ConsultaMedicaId is sent and that visit is updated; with
            // none, 0 is sent. An empty date picker falls back to today, and Estado is the state
            // combo's shown text.
            await _enfermeriaService.GuardarAtencionAsync(new EnfermeriaAtencionDto
            {
                ConsultaMedicaId = DgAtenciones.SelectedItem is AtencionMedicaItem seleccionada ? seleccionada.ConsultaMedicaId : 0,
                Estudiante = CmbAtencionEstudiante.Text.Trim(),
                Motivo = TxtAtencionMotivo.Text.Trim(),
                Diagnostico = TxtAtencionDiagnostico.Text.Trim(),
                Fecha = DpAtencionFecha.SelectedDate ?? DateTime.Today,
                Estado = ComboTexto(CmbAtencionEstado)
            });

            // Reloads first so the grid shows the saved row, then resets the form. The success
            // message follows only after both steps finish.
            await CargarDatosDesdeBaseAsync();
            BtnLimpiarAtencion_Click(sender, e);
        }, "La atención médica fue guardada correctamente.");
    }

    /// <summary>
    /// Fills the form so the next save edits this visit. A null selection, as after Limpiar, leaves
    /// the form untouched.
    /// </summary>
    private void DgAtenciones_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DgAtenciones.SelectedItem is not AtencionMedicaItem atencion)
        {
            return;
        }

        CmbAtencionEstudiante.Text = atencion.Estudiante;
        TxtAtencionMotivo.Text = atencion.Motivo;
        TxtAtencionDiagnostico.Text = atencion.Diagnostico;
        DpAtencionFecha.SelectedDate = atencion.Fecha;
        SeleccionarComboPorTexto(CmbAtencionEstado, atencion.Estado);
    }

    /// <summary>
    /// Asks for Yes/No before anulling. The selected row is captured here, so the id sent does not
    /// depend on the selection at the time the lambda runs.
    /// </summary>
    private async void BtnEliminarAtencion_Click(object sender, RoutedEventArgs e)
    {
        if (DgAtenciones.SelectedItem is not AtencionMedicaItem atencion)
        {
            MessageBox.Show("Seleccione una atención para anular.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var result = MessageBox.Show(
            "La atención no se eliminará físicamente; quedará anulada y auditada. ¿Desea continuar?",
            "PRIBEREN Enterprise",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        await EjecutarEscrituraAsync(async () =>
        {
            await _enfermeriaService.EliminarAtencionAsync(atencion.ConsultaMedicaId);
            await CargarDatosDesdeBaseAsync();
            BtnLimpiarAtencion_Click(sender, e);
        }, "La atención médica fue anulada correctamente.");
    }

    /// <summary>
    /// SelectedItem must be cleared first. The save handlers read the id from the selection, so a
    /// leftover row would make the next save update it instead of creating a new record.
    /// </summary>
    private void BtnLimpiarAtencion_Click(object sender, RoutedEventArgs e)
    {
        DgAtenciones.SelectedItem = null;
        CmbAtencionEstudiante.Text = string.Empty;
        TxtAtencionMotivo.Clear();
        TxtAtencionDiagnostico.Clear();
        DpAtencionFecha.SelectedDate = DateTime.Today;
        CmbAtencionEstado.SelectedIndex = 0;
    }

    /// <summary>
    /// An empty or whitespace filter rebinds the live collection. Otherwise a one-off list is
    /// bound, matching a case-insensitive substring in code, student, motive, diagnosis, state or
    /// formatted date, so 'gri' matches 'Gripe'.
    /// </summary>
    private void TxtBuscarAtencion_TextChanged(object sender, TextChangedEventArgs e)
    {
        var filtro = TxtBuscarAtencion.Text.Trim();

        DgAtenciones.ItemsSource = string.IsNullOrWhiteSpace(filtro)
            ? _atenciones
            : _atenciones.Where(x =>
                    x.Codigo.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.Estudiante.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.Motivo.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.Diagnostico.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.Estado.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.FechaTexto.Contains(filtro, StringComparison.OrdinalIgnoreCase))
                .ToList();
    }

    /// <summary>
    /// Needs a name and an integer quantity. StockMinimo keeps the selected row's value, or 5 for a
    /// new medicine, and an empty expiry picker falls back to six months from today.
    /// </summary>
    private async void BtnGuardarMedicamento_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarTexto(TxtMedicamentoNombre, "Debe ingresar el medicamento.")) return;
        if (!ValidarEntero(TxtMedicamentoCantidad, "Debe ingresar una cantidad válida.", out var cantidad)) return;

        await EjecutarEscrituraAsync(async () =>
        {
            var selected = DgMedicamentos.SelectedItem as MedicamentoItem;

            await _enfermeriaService.GuardarMedicamentoAsync(new EnfermeriaMedicamentoDto
            {
                EnfermeriaMedicamentoId = selected?.EnfermeriaMedicamentoId ?? 0,
                Nombre = TxtMedicamentoNombre.Text.Trim(),
                Cantidad = cantidad,
                StockMinimo = selected?.StockMinimo ?? 5,
                FechaVencimiento = DpMedicamentoVencimiento.SelectedDate ?? DateTime.Today.AddMonths(6)
            });

            await CargarDatosDesdeBaseAsync();
            BtnLimpiarMedicamento_Click(sender, e);
        }, "El medicamento fue guardado correctamente.");
    }

    /// <summary>
    /// Clears the selection so the next save creates a new medicine, then restores the defaults
    /// PrepararFormulario uses.
    /// </summary>
    private void BtnLimpiarMedicamento_Click(object sender, RoutedEventArgs e)
    {
        DgMedicamentos.SelectedItem = null;

        TxtMedicamentoNombre.Clear();
        TxtMedicamentoCantidad.Clear();
        DpMedicamentoVencimiento.SelectedDate = DateTime.Today.AddMonths(6);
        CmbMedicamentoEstado.SelectedIndex = 0;
    }

    /// <summary>
    /// Quantity is matched as current-culture text with an ordinal substring test, so '1' matches
    /// 10 and 21.
    /// </summary>
    private void TxtBuscarMedicamento_TextChanged(object sender, TextChangedEventArgs e)
    {
        var filtro = TxtBuscarMedicamento.Text.Trim();

        DgMedicamentos.ItemsSource = string.IsNullOrWhiteSpace(filtro)
            ? _medicamentos
            : _medicamentos.Where(x =>
                    x.Codigo.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.Nombre.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.Estado.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.VencimientoTexto.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.Cantidad.ToString(CultureInfo.CurrentCulture).Contains(filtro, StringComparison.Ordinal))
                .ToList();
    }

    /// <summary>
    /// Read-only history search over its eight text fields, using the same live-or-filtered binding
    /// as the other grids.
    /// </summary>
    private void TxtBuscarHistorial_TextChanged(object sender, TextChangedEventArgs e)
    {
        var filtro = TxtBuscarHistorial.Text.Trim();

        DgHistorial.ItemsSource = string.IsNullOrWhiteSpace(filtro)
            ? _historial
            : _historial.Where(x =>
                    x.Codigo.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.Estudiante.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.TipoSangre.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.Alergias.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.CondicionMedica.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.Medicamentos.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.ContactoEmergencia.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.Estado.Contains(filtro, StringComparison.OrdinalIgnoreCase))
                .ToList();
    }

    /// <summary>
    /// Needs a student and an allergy name. The level is the combo's shown text, and the id is the
    /// selected row's or 0 for a new allergy.
    /// </summary>
    private async void BtnGuardarAlergia_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarTexto(CmbAlergiaEstudiante, "Seleccione o escriba un estudiante activo.")) return;
        if (!ValidarTexto(TxtAlergiaNombre, "Debe ingresar la alergia.")) return;

        await EjecutarEscrituraAsync(async () =>
        {
            var selected = DgAlergias.SelectedItem as AlergiaItem;

            await _enfermeriaService.GuardarAlergiaAsync(new EnfermeriaAlergiaDto
            {
                EnfermeriaAlergiaId = selected?.EnfermeriaAlergiaId ?? 0,
                Estudiante = CmbAlergiaEstudiante.Text.Trim(),
                Nombre = TxtAlergiaNombre.Text.Trim(),
                Nivel = ComboTexto(CmbAlergiaNivel)
            });

            await CargarDatosDesdeBaseAsync();
            BtnLimpiarAlergia_Click(sender, e);
        }, "La alergia fue guardada correctamente.");
    }

    /// <summary>
    /// Clearing the selection first keeps the next save from updating the previously selected
    /// allergy.
    /// </summary>
    private void BtnLimpiarAlergia_Click(object sender, RoutedEventArgs e)
    {
        DgAlergias.SelectedItem = null;

        CmbAlergiaEstudiante.Text = string.Empty;
        TxtAlergiaNombre.Clear();
        CmbAlergiaNivel.SelectedIndex = 0;
    }

    /// <summary>
    /// Case-insensitive substring search over code, student, allergy name and level.
    /// </summary>
    private void TxtBuscarAlergia_TextChanged(object sender, TextChangedEventArgs e)
    {
        var filtro = TxtBuscarAlergia.Text.Trim();

        DgAlergias.ItemsSource = string.IsNullOrWhiteSpace(filtro)
            ? _alergias
            : _alergias.Where(x =>
                    x.Codigo.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.Estudiante.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.Nombre.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.Nivel.Contains(filtro, StringComparison.OrdinalIgnoreCase))
                .ToList();
    }

    /// <summary>
    /// Needs student, motive and contact. RegistrarEmergenciaAsync handles both new and edited
    /// emergencies, told apart only by the id, which is 0 when no row is selected.
    /// </summary>
    private async void BtnGuardarEmergencia_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarTexto(CmbEmergenciaEstudiante, "Seleccione o escriba un estudiante activo.")) return;
        if (!ValidarTexto(TxtEmergenciaMotivo, "Debe ingresar el motivo.")) return;
        if (!ValidarTexto(TxtEmergenciaContacto, "Debe ingresar el contacto de emergencia.")) return;

        await EjecutarEscrituraAsync(async () =>
        {
            var selected = DgEmergencias.SelectedItem as EmergenciaMedicaItem;

            await _enfermeriaService.RegistrarEmergenciaAsync(new EnfermeriaEmergenciaDto
            {
                EnfermeriaEmergenciaId = selected?.EnfermeriaEmergenciaId ?? 0,
                Estudiante = CmbEmergenciaEstudiante.Text.Trim(),
                Motivo = TxtEmergenciaMotivo.Text.Trim(),
                Contacto = TxtEmergenciaContacto.Text.Trim(),
                Estado = ComboTexto(CmbEmergenciaEstado)
            });

            await CargarDatosDesdeBaseAsync();
            BtnLimpiarEmergencia_Click(sender, e);
        }, "La emergencia fue guardada y vinculada al historial médico.");
    }

    /// <summary>
    /// Clears the selection first so the next save registers a new emergency, then resets fields
    /// and state.
    /// </summary>
    private void BtnLimpiarEmergencia_Click(object sender, RoutedEventArgs e)
    {
        DgEmergencias.SelectedItem = null;

        CmbEmergenciaEstudiante.Text = string.Empty;
        TxtEmergenciaMotivo.Clear();
        TxtEmergenciaContacto.Clear();
        CmbEmergenciaEstado.SelectedIndex = 0;
    }

    /// <summary>
    /// Searches the formatted date-time text too, so typing part of a date finds emergencies from
    /// that day.
    /// </summary>
    private void TxtBuscarEmergencia_TextChanged(object sender, TextChangedEventArgs e)
    {
        var filtro = TxtBuscarEmergencia.Text.Trim();

        DgEmergencias.ItemsSource = string.IsNullOrWhiteSpace(filtro)
            ? _emergencias
            : _emergencias.Where(x =>
                    x.Codigo.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.Estudiante.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.Motivo.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.Contacto.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.Estado.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.FechaHoraTexto.Contains(filtro, StringComparison.OrdinalIgnoreCase))
                .ToList();
    }

    /// <summary>
    /// Same flow as medicines without an expiry date. StockMinimo comes from the selected row, or
    /// is 5 for a new article.
    /// </summary>
    private async void BtnGuardarInventario_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarTexto(TxtInventarioArticulo, "Debe ingresar el artículo médico.")) return;
        if (!ValidarEntero(TxtInventarioCantidad, "Debe ingresar una cantidad válida.", out var cantidad)) return;

        await EjecutarEscrituraAsync(async () =>
        {
            var selected = DgInventarioMedico.SelectedItem as InventarioMedicoItem;

            await _enfermeriaService.GuardarInventarioAsync(new EnfermeriaInventarioDto
            {
                EnfermeriaInventarioId = selected?.EnfermeriaInventarioId ?? 0,
                Articulo = TxtInventarioArticulo.Text.Trim(),
                Cantidad = cantidad,
                StockMinimo = selected?.StockMinimo ?? 5
            });

            await CargarDatosDesdeBaseAsync();
            BtnLimpiarInventario_Click(sender, e);
        }, "El artículo de inventario fue guardado correctamente.");
    }

    /// <summary>
    /// Clears the selection first so the next save creates a new article rather than overwriting
    /// the selected one.
    /// </summary>
    private void BtnLimpiarInventario_Click(object sender, RoutedEventArgs e)
    {
        DgInventarioMedico.SelectedItem = null;

        TxtInventarioArticulo.Clear();
        TxtInventarioCantidad.Clear();
        CmbInventarioEstado.SelectedIndex = 0;
    }

    /// <summary>
    /// Quantity uses the same ordinal substring test as medicines, so '0' also matches 10 and 20.
    /// </summary>
    private void TxtBuscarInventario_TextChanged(object sender, TextChangedEventArgs e)
    {
        var filtro = TxtBuscarInventario.Text.Trim();

        DgInventarioMedico.ItemsSource = string.IsNullOrWhiteSpace(filtro)
            ? _inventario
            : _inventario.Where(x =>
                    x.Codigo.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.Articulo.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.Estado.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.Cantidad.ToString(CultureInfo.CurrentCulture).Contains(filtro, StringComparison.Ordinal))
                .ToList();
    }

    /// <summary>
    /// Quantity is written as current-culture text, the same culture ValidarEntero parses with on
    /// save.
    /// </summary>
    private void DgMedicamentos_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DgMedicamentos.SelectedItem is not MedicamentoItem medicamento)
        {
            return;
        }

        TxtMedicamentoNombre.Text = medicamento.Nombre;
        TxtMedicamentoCantidad.Text = medicamento.Cantidad.ToString(CultureInfo.CurrentCulture);
        DpMedicamentoVencimiento.SelectedDate = medicamento.Vencimiento;
        SeleccionarComboPorTexto(CmbMedicamentoEstado, medicamento.Estado);
    }

    /// <summary>
    /// Rows with an id of 0 or less are skipped, so they never reach the form to be edited.
    /// </summary>
    private void DgAlergias_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DgAlergias.SelectedItem is not AlergiaItem alergia || alergia.EnfermeriaAlergiaId <= 0)
        {
            return;
        }

        CmbAlergiaEstudiante.Text = alergia.Estudiante;
        TxtAlergiaNombre.Text = alergia.Nombre;
        SeleccionarComboPorTexto(CmbAlergiaNivel, alergia.Nivel);
    }

    /// <summary>
    /// Loads student, motive, contact and state. No date is copied, because the form has no date
    /// control.
    /// </summary>
    private void DgEmergencias_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DgEmergencias.SelectedItem is not EmergenciaMedicaItem emergencia)
        {
            return;
        }

        CmbEmergenciaEstudiante.Text = emergencia.Estudiante;
        TxtEmergenciaMotivo.Text = emergencia.Motivo;
        TxtEmergenciaContacto.Text = emergencia.Contacto;
        SeleccionarComboPorTexto(CmbEmergenciaEstado, emergencia.Estado);
    }

    /// <summary>
    /// Loads article, quantity and state. StockMinimo stays on the row and is reused from the
    /// selection on save.
    /// </summary>
    private void DgInventarioMedico_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DgInventarioMedico.SelectedItem is not InventarioMedicoItem inventario)
        {
            return;
        }

        TxtInventarioArticulo.Text = inventario.Articulo;
        TxtInventarioCantidad.Text = inventario.Cantidad.ToString(CultureInfo.CurrentCulture);
        SeleccionarComboPorTexto(CmbInventarioEstado, inventario.Estado);
    }

    /// <summary>
    /// Shared wrapper for every write. The success message shows only if the action completes; any
    /// exception it throws becomes a warning built by App.UserSafeError, and the steps after the
    /// failing one, such as the form reset, are skipped.
    /// </summary>
    private static async Task EjecutarEscrituraAsync(Func<Task> action, string successMessage)
    {
        try
        {
            await action();
            MessageBox.Show(successMessage, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(App.UserSafeError(ex, "Operation"), "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Searches reports by code, name, type, state and formatted date. The grid is read-only, so
    /// search is the only interaction.
    /// </summary>
    private void TxtBuscarReporte_TextChanged(object sender, TextChangedEventArgs e)
    {
        var filtro = TxtBuscarReporte.Text.Trim();

        DgReportesEnfermeria.ItemsSource = string.IsNullOrWhiteSpace(filtro)
            ? _reportes
            : _reportes.Where(x =>
                    x.Codigo.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.Nombre.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.Tipo.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.Estado.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                    x.FechaTexto.Contains(filtro, StringComparison.OrdinalIgnoreCase))
                .ToList();
    }

    /// <summary>
    /// Closes only this window.
    /// </summary>
    private void BtnCerrar_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
