/*
 * Loads one day's attendance data from AsistenciaService into six read-only grids (daily register,
 * per-course summary, late arrivals, absences, justifications and reports) and lets the user
 * record entries through forms beside them. On Loaded, CargarDatosDesdeBaseAsync fetches
 * everything for the date in DpRegistroFecha, rebuilds every collection and the student and course
 * pick lists, and then RefrescarTodo rebinds the grids and recomputes the summary counters.
 * Selecting a grid row copies it into its form. A save handler validates the form, builds a DTO
 * and runs the service call through EjecutarBdAsync, which reloads all data afterwards, and then
 * the form is cleared. Search boxes swap a grid's source for a filtered snapshot without touching
 * the collections.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using PRIBEREN.WPF.Helpers;
using PRIBEREN.Services;

namespace PRIBEREN.WPF.Views.Asistencia;

public partial class AsistenciaWindow : Window
{
    /// <summary>
    /// Backing collections for the six grids. CargarDatosDesdeBaseAsync replaces each one with a
    /// new instance instead of editing it, so a grid sees new data only after RefrescarTodo assigns
    /// the new instance again.
    /// </summary>
    private ObservableCollection<AsistenciaView> _registroDiario;
    private ObservableCollection<AsistenciaCursoItem> _asistenciaCurso;
    private ObservableCollection<TardanzaItem> _tardanzas;
    private ObservableCollection<AusenciaItem> _ausencias;
    private ObservableCollection<JustificacionItem> _justificaciones;
    private ObservableCollection<ReporteAsistenciaItem> _reportes;
    /// <summary>
    /// The constructor throws when this is null, so every handler that runs afterwards has a
    /// service to call.
    /// </summary>
    private readonly AsistenciaService? _asistenciaService;
    /// <summary>
    /// Sorted, case-insensitively distinct names shared as ItemsSource by the student combos; the
    /// course list below feeds the course combos the same way.
    /// </summary>
    private List<string> _estudiantesActivos = new();
    private List<string> _cursosActivos = new();

    /// <summary>
    /// Resolves the service from the application's container so the window can be created with
    /// new(). GetRequiredService throws if AsistenciaService is not registered.
    /// </summary>
    public AsistenciaWindow()
        : this(App.CurrentServices.GetRequiredService<AsistenciaService>())
    {
    }

    public AsistenciaWindow(AsistenciaService asistenciaService)
    {
        // Must run first because every later step reads or writes named controls defined in the
        // XAML.
        InitializeComponent();
        _asistenciaService = asistenciaService;
        _registroDiario = new ObservableCollection<AsistenciaView>();
        _asistenciaCurso = new ObservableCollection<AsistenciaCursoItem>();
        _tardanzas = new ObservableCollection<TardanzaItem>();
        _ausencias = new ObservableCollection<AusenciaItem>();
        _justificaciones = new ObservableCollection<JustificacionItem>();
        _reportes = new ObservableCollection<ReporteAsistenciaItem>();

        ConfigurarDataGrids();
        // Sets DpRegistroFecha to today before the first load reads it, so a new window shows
        // today's attendance.
        PrepararFormulario();
        if (_asistenciaService is null)
        {
            throw new InvalidOperationException("El servicio de asistencia no está disponible.");
        }

        // Binds the still-empty collections so the grids and counters show zeros until the
        // asynchronous load finishes.
        RefrescarTodo();
        // The load runs after the window is shown. CargarDatosDesdeBaseAsync catches its own
        // exceptions, so nothing escapes this async lambda.
        Loaded += async (_, _) => await CargarDatosDesdeBaseAsync();
    }

    private async Task CargarDatosDesdeBaseAsync()
    {
        if (_asistenciaService is null) return;
        try
        {
            // All tabs are loaded for the date in the register tab; a missing date falls back to
            // today.
            var data = await _asistenciaService.ObtenerAsync(DpRegistroFecha.SelectedDate ?? DateTime.Today);
            // Each service row is copied into a local item type so the grids and the save handlers
            // work with one set of types.
            _registroDiario = new ObservableCollection<AsistenciaView>(data.RegistroDiario.Select(x => new AsistenciaView
            {
                Codigo = x.Codigo,
                Nombres = x.Nombres,
                Apellidos = x.Apellidos,
                Sexo = x.Sexo,
                Curso = x.Curso,
                Telefono = x.Telefono,
                Estado = x.Estado,
                Correo = x.Correo,
                Observacion = x.Observacion
            }));
            _asistenciaCurso = new ObservableCollection<AsistenciaCursoItem>(data.Cursos.Select(x => new AsistenciaCursoItem { Curso = x.Curso, Total = x.Total, Presentes = x.Presentes, Ausentes = x.Ausentes, Tardanzas = x.Tardanzas, Estado = x.Estado }));
            _tardanzas = new ObservableCollection<TardanzaItem>(data.Tardanzas.Select(x => new TardanzaItem { Codigo = x.Codigo, Estudiante = x.Estudiante, Curso = x.Curso, HoraLlegada = x.HoraLlegada, Fecha = x.Fecha, Estado = x.Estado }));
            _ausencias = new ObservableCollection<AusenciaItem>(data.Ausencias.Select(x => new AusenciaItem { Codigo = x.Codigo, Estudiante = x.Estudiante, Curso = x.Curso, Fecha = x.Fecha, Estado = x.Estado, Motivo = x.Motivo }));
            _justificaciones = new ObservableCollection<JustificacionItem>(data.Justificaciones.Select(x => new JustificacionItem { Codigo = x.Codigo, Estudiante = x.Estudiante, Tipo = x.Tipo, Fecha = x.Fecha, Estado = x.Estado, Detalle = x.Detalle }));
            _reportes = new ObservableCollection<ReporteAsistenciaItem>(data.Reportes.Select(x => new ReporteAsistenciaItem { Codigo = x.Codigo, Nombre = x.Nombre, Tipo = x.Tipo, Fecha = x.Fecha, Estado = x.Estado }));
            // Blank names are dropped, duplicates that differ only in case collapse to the first
            // one seen, and the rest are sorted. For example, "Luis", "ana", "Ana" and "  " become
            // "ana", "Luis".
            _estudiantesActivos = data.EstudiantesActivos.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();
            _cursosActivos = data.CursosActivos.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();
            // The pick lists are refreshed before RefrescarTodo so the combos and the grids
            // reflect the same load.
            CargarOpcionesRelacionadas();
            RefrescarTodo();
        }
        catch (Exception ex)
        {
            // ObtenerAsync failures leave every collection untouched. If a mapping step throws,
            // the collections assigned before it keep their new contents, and no rebind or metric
            // update happens.
            MessageBox.Show("No se pudieron cargar los datos de Asistencia desde PRIBEREN_DB.\n\n" + App.UserSafeError(ex), "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Applies the same read-only grid setup from DataGridHelper to all six grids once, before any
    /// data is bound.
    /// </summary>
    private void ConfigurarDataGrids()
    {
        DataGridHelper.ConfigurarSoloLectura(DgRegistroDiario);
        DataGridHelper.ConfigurarSoloLectura(DgAsistenciaCurso);
        DataGridHelper.ConfigurarSoloLectura(DgTardanzas);
        DataGridHelper.ConfigurarSoloLectura(DgAusencias);
        DataGridHelper.ConfigurarSoloLectura(DgJustificaciones);
        DataGridHelper.ConfigurarSoloLectura(DgReportesAsistencia);
    }

    /// <summary>
    /// The default indexes refer to the item order of each combo in the XAML, and the Limpiar
    /// handlers reset to the same indexes, so both places must change together if the items are
    /// reordered.
    /// </summary>
    private void PrepararFormulario()
    {
        DpRegistroFecha.SelectedDate = DateTime.Today;
        DpTardanzaFecha.SelectedDate = DateTime.Today;
        DpAusenciaFecha.SelectedDate = DateTime.Today;
        DpJustificacionFecha.SelectedDate = DateTime.Today;
        CmbRegistroEstado.SelectedIndex = 0;
        CmbTardanzaEstado.SelectedIndex = 1;
        CmbAusenciaEstado.SelectedIndex = 1;
        CmbJustificacionTipo.SelectedIndex = 0;
        CmbJustificacionEstado.SelectedIndex = 0;
    }

    /// <summary>
    /// Combos defined with ComboBoxItem elements return their Content. Combos bound to strings
    /// return the item itself. With nothing selected the result is an empty string.
    /// </summary>
    private static string ComboTexto(ComboBox combo)
    {
        return combo.SelectedItem is ComboBoxItem item
            ? item.Content?.ToString() ?? string.Empty
            : combo.SelectedItem?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Shows the message, puts focus on the empty box and returns false, so a save handler stops at
    /// the first missing field.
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
    /// Checks Text rather than SelectedItem, so a name typed into an editable combo passes even if
    /// it is not in the pick list.
    /// </summary>
    private static bool ValidarTexto(ComboBox comboBox, string mensaje)
    {
        if (!string.IsNullOrWhiteSpace(comboBox.Text))
        {
            return true;
        }

        MessageBox.Show(mensaje, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        comboBox.Focus();
        return false;
    }

    /// <summary>
    /// Saves each combo's current text before swapping its items and writes it back afterwards, so
    /// text the user typed or a row had filled in survives a reload.
    /// </summary>
    private void CargarOpcionesRelacionadas()
    {
        var textoRegistroEstudiante = CmbRegistroEstudiante.Text;
        var textoRegistroCurso = CmbRegistroCurso.Text;
        var textoTardanzaEstudiante = CmbTardanzaEstudiante.Text;
        var textoTardanzaCurso = CmbTardanzaCurso.Text;
        var textoAusenciaEstudiante = CmbAusenciaEstudiante.Text;
        var textoAusenciaCurso = CmbAusenciaCurso.Text;
        var textoJustificacionEstudiante = CmbJustificacionEstudiante.Text;

        // One list instance serves four combos. Each load builds a new list, so the assignment
        // always hands the combos a new reference.
        CmbRegistroEstudiante.ItemsSource = _estudiantesActivos;
        CmbTardanzaEstudiante.ItemsSource = _estudiantesActivos;
        CmbAusenciaEstudiante.ItemsSource = _estudiantesActivos;
        CmbJustificacionEstudiante.ItemsSource = _estudiantesActivos;

        CmbRegistroCurso.ItemsSource = _cursosActivos;
        CmbTardanzaCurso.ItemsSource = _cursosActivos;
        CmbAusenciaCurso.ItemsSource = _cursosActivos;

        CmbRegistroEstudiante.Text = textoRegistroEstudiante;
        CmbRegistroCurso.Text = textoRegistroCurso;
        CmbTardanzaEstudiante.Text = textoTardanzaEstudiante;
        CmbTardanzaCurso.Text = textoTardanzaCurso;
        CmbAusenciaEstudiante.Text = textoAusenciaEstudiante;
        CmbAusenciaCurso.Text = textoAusenciaCurso;
        CmbJustificacionEstudiante.Text = textoJustificacionEstudiante;
    }

    /// <summary>
    /// Runs a service write and then reloads all tabs from the database. The reload runs only when
    /// the write completes without throwing. A write error is reported here, and a reload error is
    /// reported inside CargarDatosDesdeBaseAsync.
    /// </summary>
    private async Task EjecutarBdAsync(Func<Task> accion)
    {
        try
        {
            await accion();
            await CargarDatosDesdeBaseAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudo completar la operación en PRIBEREN_DB.\n\n" + App.UserSafeError(ex), "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Matches items by reading their Codigo property through reflection and replaces the first
    /// item whose code equals codigo (ordinal, case-sensitive). Otherwise it appends the item. A
    /// blank codigo always appends. A type without a Codigo property never matches, so its items
    /// are always appended.
    /// </summary>
    private static void ReemplazarOAgregar<T>(ObservableCollection<T> coleccion, T item, string codigo)
    {
        var prop = typeof(T).GetProperty("Codigo");
        for (int i = 0; i < coleccion.Count; i++)
        {
            var actual = prop?.GetValue(coleccion[i])?.ToString();
            if (!string.IsNullOrWhiteSpace(codigo) && actual == codigo)
            {
                coleccion[i] = item;
                return;
            }
        }
        coleccion.Add(item);
    }

    /// <summary>
    /// Selects the first item whose text equals texto, ignoring case. When nothing matches, the
    /// current selection stays as it was.
    /// </summary>
    private static void SeleccionarComboPorTexto(ComboBox combo, string texto)
    {
        for (int i = 0; i < combo.Items.Count; i++)
        {
            var item = combo.Items[i];
            var contenido = item is ComboBoxItem cbi ? cbi.Content?.ToString() ?? string.Empty : item?.ToString() ?? string.Empty;
            if (contenido.Equals(texto, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedIndex = i;
                return;
            }
        }
    }

    /// <summary>
    /// Clearing the grid selection also raises this event with no selected item, which returns
    /// early, so the Limpiar handlers do not refill the form.
    /// </summary>
    private void DgRegistroDiario_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DgRegistroDiario.SelectedItem is not AsistenciaView item)
        {
            return;
        }

        // Rebuilds the display name as Nombres plus Apellidos. Trim removes the trailing space
        // when Apellidos is empty, so "Ana" plus "" gives "Ana".
        CmbRegistroEstudiante.Text = (item.Nombres + " " + item.Apellidos).Trim();
        // The course is matched against the combo's items rather than typed in. If the row's
        // course is not in the active list, the combo keeps its previous selection.
        SeleccionarComboPorTexto(CmbRegistroCurso, item.Curso);
        SeleccionarComboPorTexto(CmbRegistroEstado, item.Estado);
        TxtRegistroObservacion.Text = item.Observacion;
    }

    private void DgTardanzas_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DgTardanzas.SelectedItem is not TardanzaItem item)
        {
            return;
        }

        // Unlike the register tab, student and course are written as free text, so a value that is
        // not in the active lists still appears in the form.
        CmbTardanzaEstudiante.Text = item.Estudiante;
        CmbTardanzaCurso.Text = item.Curso;
        TxtTardanzaHora.Text = item.HoraLlegada;
        DpTardanzaFecha.SelectedDate = item.Fecha;
        SeleccionarComboPorTexto(CmbTardanzaEstado, item.Estado);
    }

    private void DgAusencias_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DgAusencias.SelectedItem is not AusenciaItem item)
        {
            return;
        }

        CmbAusenciaEstudiante.Text = item.Estudiante;
        CmbAusenciaCurso.Text = item.Curso;
        DpAusenciaFecha.SelectedDate = item.Fecha;
        SeleccionarComboPorTexto(CmbAusenciaEstado, item.Estado);
        TxtAusenciaMotivo.Text = item.Motivo;
    }

    private void DgJustificaciones_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DgJustificaciones.SelectedItem is not JustificacionItem item)
        {
            return;
        }

        CmbJustificacionEstudiante.Text = item.Estudiante;
        SeleccionarComboPorTexto(CmbJustificacionTipo, item.Tipo);
        DpJustificacionFecha.SelectedDate = item.Fecha;
        SeleccionarComboPorTexto(CmbJustificacionEstado, item.Estado);
        TxtJustificacionDetalle.Text = item.Detalle;
    }

    /// <summary>
    /// Assigning null first forces each grid to rebind even when the field still holds the instance
    /// it already shows. Rebinding to the field also replaces any filtered list set by a search
    /// handler.
    /// </summary>
    private void RefrescarTodo()
    {
        DgRegistroDiario.ItemsSource = null;
        DgRegistroDiario.ItemsSource = _registroDiario;
        DgAsistenciaCurso.ItemsSource = null;
        DgAsistenciaCurso.ItemsSource = _asistenciaCurso;
        DgTardanzas.ItemsSource = null;
        DgTardanzas.ItemsSource = _tardanzas;
        DgAusencias.ItemsSource = null;
        DgAusencias.ItemsSource = _ausencias;
        DgJustificaciones.ItemsSource = null;
        DgJustificaciones.ItemsSource = _justificaciones;
        DgReportesAsistencia.ItemsSource = null;
        DgReportesAsistencia.ItemsSource = _reportes;
        ActualizarMetricas();
    }

    /// <summary>
    /// Status and type counts compare exact, case-sensitive literals, so they only count rows whose
    /// text matches these spellings character for character.
    /// </summary>
    private void ActualizarMetricas()
    {
        // Tab Registro Diario
        TxtRegistroTotal.Text = _registroDiario.Count.ToString(CultureInfo.CurrentCulture);
        TxtRegistroPresentes.Text = _registroDiario.Count(x => x.Estado == "Presente").ToString(CultureInfo.CurrentCulture);
        TxtRegistroAusentes.Text = _registroDiario.Count(x => x.Estado == "Ausente").ToString(CultureInfo.CurrentCulture);
        TxtRegistroTardanzas.Text = _registroDiario.Count(x => x.Estado == "Tardanza").ToString(CultureInfo.CurrentCulture);

        // Tab Asistencia por Curso
        TxtCursoTotal.Text = _asistenciaCurso.Count.ToString(CultureInfo.CurrentCulture);
        TxtCursoPresentes.Text = _asistenciaCurso.Sum(x => x.Presentes).ToString(CultureInfo.CurrentCulture);
        TxtCursoAusentes.Text = _asistenciaCurso.Sum(x => x.Ausentes).ToString(CultureInfo.CurrentCulture);
        var totalAsis = _asistenciaCurso.Sum(x => x.Total);
        var totalPres = _asistenciaCurso.Sum(x => x.Presentes);
        // Integer division truncates the attendance percentage. For example, 25 present out of 30
        // gives 2500 / 30 = 83, shown as "83%". A total of zero shows "0%" instead of dividing by
        // zero.
        TxtCursoPromedio.Text = totalAsis == 0 ? "0%" : $"{(totalPres * 100) / totalAsis}%";

        // Tab Tardanzas
        TxtTardanzasTotal.Text = _tardanzas.Count.ToString(CultureInfo.CurrentCulture);
        // "Hoy" means the item's date falls on the machine's current local day, whatever date was
        // loaded.
        TxtTardanzasHoy.Text = _tardanzas.Count(x => x.Fecha.Date == DateTime.Today).ToString(CultureInfo.CurrentCulture);
        TxtTardanzasJustificadas.Text = _tardanzas.Count(x => x.Estado == "Justificada").ToString(CultureInfo.CurrentCulture);
        TxtTardanzasSinJustificar.Text = _tardanzas.Count(x => x.Estado == "Sin Justificar").ToString(CultureInfo.CurrentCulture);

        // Tab Ausencias
        TxtAusenciasTotal.Text = _ausencias.Count.ToString(CultureInfo.CurrentCulture);
        TxtAusenciasHoy.Text = _ausencias.Count(x => x.Fecha.Date == DateTime.Today).ToString(CultureInfo.CurrentCulture);
        TxtAusenciasJustificadas.Text = _ausencias.Count(x => x.Estado == "Justificada").ToString(CultureInfo.CurrentCulture);
        TxtAusenciasSinJustificar.Text = _ausencias.Count(x => x.Estado == "Sin Justificar").ToString(CultureInfo.CurrentCulture);

        // Tab Justificaciones
        TxtJustificacionesTotal.Text = _justificaciones.Count.ToString(CultureInfo.CurrentCulture);
        TxtJustificacionesAprobadas.Text = _justificaciones.Count(x => x.Estado == "Aprobada").ToString(CultureInfo.CurrentCulture);
        TxtJustificacionesPendientes.Text = _justificaciones.Count(x => x.Estado == "Pendiente").ToString(CultureInfo.CurrentCulture);
        TxtJustificacionesRechazadas.Text = _justificaciones.Count(x => x.Estado == "Rechazada").ToString(CultureInfo.CurrentCulture);

        // Tab Reportes
        TxtReportesTotal.Text = _reportes.Count.ToString(CultureInfo.CurrentCulture);
        TxtReportesDiarios.Text = _reportes.Count(x => x.Tipo == "Diario").ToString(CultureInfo.CurrentCulture);
        TxtReportesCursos.Text = _reportes.Count(x => x.Tipo == "Curso").ToString(CultureInfo.CurrentCulture);
        TxtReportesIncidencias.Text = _reportes.Count(x => x.Tipo == "Incidencia").ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Saves the register form for the date in DpRegistroFecha. Student and course are required. A
    /// selected grid row turns the save into an edit of that row's code.
    /// </summary>
    private async void BtnGuardarRegistro_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarTexto(CmbRegistroEstudiante, "Seleccione o escriba un estudiante activo."))
        {
            return;
        }

        if (!ValidarTexto(CmbRegistroCurso, "Seleccione o escriba un curso activo."))
        {
            return;
        }

        // Splits on single spaces: the first word becomes Nombres and the rest are rejoined as
        // Apellidos. "Ana María Pérez" gives "Ana" and "María Pérez". Because empty entries are
        // kept, a double space leaves a leading space in Apellidos.
        var nombreParts = CmbRegistroEstudiante.Text.Trim().Split(' ', StringSplitOptions.None);
        var item = new AsistenciaView
        {
            Codigo = (DgRegistroDiario.SelectedItem as AsistenciaView)?.Codigo
                ?? (_asistenciaService is null ? EntityCodeGenerator.NextSequentialCode("ASI-", _registroDiario.Select(r => r.Codigo)) : string.Empty),
            Nombres = nombreParts.Length > 0 ? nombreParts[0] : CmbRegistroEstudiante.Text.Trim(),
            Apellidos = nombreParts.Length > 1 ? string.Join(" ", nombreParts.Skip(1)) : "",
            Sexo = "N/D",
            Curso = CmbRegistroCurso.Text.Trim(),
            Telefono = "N/D",
            Estado = ComboTexto(CmbRegistroEstado),
            Correo = "N/D",
            Observacion = TxtRegistroObservacion.Text.Trim()
        };

        if (_asistenciaService is not null)
        {
            // The item is built before the await, so the DTO reflects the form as it was when the
            // button was pressed.
            await EjecutarBdAsync(() => _asistenciaService.GuardarRegistroAsync(new AsistenciaRegistroDto
            {
                Codigo = item.Codigo,
                Nombres = item.Nombres,
                Apellidos = item.Apellidos,
                Sexo = item.Sexo,
                Curso = item.Curso,
                Telefono = item.Telefono,
                Estado = item.Estado,
                Correo = item.Correo,
                Observacion = item.Observacion
            }, DpRegistroFecha.SelectedDate ?? DateTime.Today));
            // The form is cleared after EjecutarBdAsync returns, and by then the grids already
            // show the reloaded data.
            BtnLimpiarRegistro_Click(sender, e);
            return;
        }

        ReemplazarOAgregar(_registroDiario, item, item.Codigo);
        BtnLimpiarRegistro_Click(sender, e);
        RefrescarTodo();
    }

    /// <summary>
    /// Marks every student present for the date in DpRegistroFecha through the service, and then
    /// reloads all tabs.
    /// </summary>
    private async void BtnMarcarTodosRegistro_Click(object sender, RoutedEventArgs e)
    {
        if (_asistenciaService is not null)
        {
            await EjecutarBdAsync(() => _asistenciaService.MarcarTodosPresentesAsync(DpRegistroFecha.SelectedDate ?? DateTime.Today));
            return;
        }

        foreach (var item in _registroDiario)
        {
            item.Estado = "Presente";
        }

        RefrescarTodo();
        MessageBox.Show("Todos los estudiantes fueron marcados como presentes.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Resets the register form to its starting state. The date returns to today, and the state
    /// goes back to the first item of CmbRegistroEstado.
    /// </summary>
    private void BtnLimpiarRegistro_Click(object sender, RoutedEventArgs e)
    {
        DgRegistroDiario.SelectedItem = null;
        CmbRegistroEstudiante.Text = string.Empty;
        TxtRegistroObservacion.Clear();
        DpRegistroFecha.SelectedDate = DateTime.Today;
        CmbRegistroCurso.Text = string.Empty;
        CmbRegistroEstado.SelectedIndex = 0;
    }

    /// <summary>
    /// An empty or whitespace filter restores the live collection. Any other filter shows a List
    /// snapshot of rows where any text field contains it, ignoring case. The snapshot does not
    /// follow later changes until the next rebind.
    /// </summary>
    private void TxtBuscarRegistro_TextChanged(object sender, TextChangedEventArgs e)
    {
        var filtro = TxtBuscarRegistro.Text.Trim();
        DgRegistroDiario.ItemsSource = string.IsNullOrWhiteSpace(filtro)
            ? _registroDiario
            : _registroDiario.Where(x =>
                x.Codigo.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.Nombres.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.Apellidos.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.Sexo.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.Curso.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.Telefono.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.Estado.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.Correo.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.Observacion.Contains(filtro, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// The course summary can only be searched by course name and status; its numeric columns are
    /// not searched.
    /// </summary>
    private void TxtBuscarCurso_TextChanged(object sender, TextChangedEventArgs e)
    {
        var filtro = TxtBuscarCurso.Text.Trim();
        DgAsistenciaCurso.ItemsSource = string.IsNullOrWhiteSpace(filtro)
            ? _asistenciaCurso
            : _asistenciaCurso.Where(x =>
                x.Curso.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.Estado.Contains(filtro, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Saves a late arrival. Student, course and arrival time are required. The time is kept as the
    /// text typed, without parsing.
    /// </summary>
    private async void BtnGuardarTardanza_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarTexto(CmbTardanzaEstudiante, "Seleccione o escriba un estudiante activo."))
        {
            return;
        }

        if (!ValidarTexto(CmbTardanzaCurso, "Seleccione o escriba un curso activo."))
        {
            return;
        }

        if (!ValidarTexto(TxtTardanzaHora, "Debe ingresar la hora de llegada."))
        {
            return;
        }

        // The code rule is the same as in the register save: reuse the selected row's code, or
        // send an empty code for a new record.
        var item = new TardanzaItem
        {
            Codigo = (DgTardanzas.SelectedItem as TardanzaItem)?.Codigo
                ?? (_asistenciaService is null ? EntityCodeGenerator.NextSequentialCode("TAR-", _tardanzas.Select(t => t.Codigo)) : string.Empty),
            Estudiante = CmbTardanzaEstudiante.Text.Trim(),
            Curso = CmbTardanzaCurso.Text.Trim(),
            HoraLlegada = TxtTardanzaHora.Text.Trim(),
            Fecha = DpTardanzaFecha.SelectedDate ?? DateTime.Today,
            Estado = ComboTexto(CmbTardanzaEstado)
        };

        if (_asistenciaService is not null)
        {
            await EjecutarBdAsync(() => _asistenciaService.GuardarTardanzaAsync(new AsistenciaTardanzaDto
            {
                Codigo = item.Codigo,
                Estudiante = item.Estudiante,
                Curso = item.Curso,
                HoraLlegada = item.HoraLlegada,
                Fecha = item.Fecha,
                Estado = item.Estado
            }));
            BtnLimpiarTardanza_Click(sender, e);
            return;
        }

        ReemplazarOAgregar(_tardanzas, item, item.Codigo);
        BtnLimpiarTardanza_Click(sender, e);
        RefrescarTodo();
    }

    /// <summary>
    /// The default state is the second item of CmbTardanzaEstado, the same index PrepararFormulario
    /// sets.
    /// </summary>
    private void BtnLimpiarTardanza_Click(object sender, RoutedEventArgs e)
    {
        DgTardanzas.SelectedItem = null;
        CmbTardanzaEstudiante.Text = string.Empty;
        CmbTardanzaCurso.Text = string.Empty;
        TxtTardanzaHora.Clear();
        DpTardanzaFecha.SelectedDate = DateTime.Today;
        CmbTardanzaEstado.SelectedIndex = 1;
    }

    /// <summary>
    /// Besides the text fields, rows can be found by FechaTexto, the date text each item exposes.
    /// </summary>
    private void TxtBuscarTardanza_TextChanged(object sender, TextChangedEventArgs e)
    {
        var filtro = TxtBuscarTardanza.Text.Trim();
        DgTardanzas.ItemsSource = string.IsNullOrWhiteSpace(filtro)
            ? _tardanzas
            : _tardanzas.Where(x =>
                x.Codigo.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.Estudiante.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.Curso.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.HoraLlegada.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.Estado.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.FechaTexto.Contains(filtro, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Saves an absence. Student and course are required, and the reason may be empty.
    /// </summary>
    private async void BtnGuardarAusencia_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarTexto(CmbAusenciaEstudiante, "Seleccione o escriba un estudiante activo."))
        {
            return;
        }

        if (!ValidarTexto(CmbAusenciaCurso, "Seleccione o escriba un curso activo."))
        {
            return;
        }

        // Fecha falls back to today when the date picker is cleared.
        var item = new AusenciaItem
        {
            Codigo = (DgAusencias.SelectedItem as AusenciaItem)?.Codigo
                ?? (_asistenciaService is null ? EntityCodeGenerator.NextSequentialCode("AUS-", _ausencias.Select(a => a.Codigo)) : string.Empty),
            Estudiante = CmbAusenciaEstudiante.Text.Trim(),
            Curso = CmbAusenciaCurso.Text.Trim(),
            Fecha = DpAusenciaFecha.SelectedDate ?? DateTime.Today,
            Estado = ComboTexto(CmbAusenciaEstado),
            Motivo = TxtAusenciaMotivo.Text.Trim()
        };

        if (_asistenciaService is not null)
        {
            await EjecutarBdAsync(() => _asistenciaService.GuardarAusenciaAsync(new AsistenciaAusenciaDto
            {
                Codigo = item.Codigo,
                Estudiante = item.Estudiante,
                Curso = item.Curso,
                Fecha = item.Fecha,
                Estado = item.Estado,
                Motivo = item.Motivo
            }));
            BtnLimpiarAusencia_Click(sender, e);
            return;
        }

        ReemplazarOAgregar(_ausencias, item, item.Codigo);
        BtnLimpiarAusencia_Click(sender, e);
        RefrescarTodo();
    }

    /// <summary>
    /// The default state is the second item of CmbAusenciaEstado, matching PrepararFormulario.
    /// </summary>
    private void BtnLimpiarAusencia_Click(object sender, RoutedEventArgs e)
    {
        DgAusencias.SelectedItem = null;
        CmbAusenciaEstudiante.Text = string.Empty;
        CmbAusenciaCurso.Text = string.Empty;
        TxtAusenciaMotivo.Clear();
        DpAusenciaFecha.SelectedDate = DateTime.Today;
        CmbAusenciaEstado.SelectedIndex = 1;
    }

    /// <summary>
    /// Filters absences the same way as the late-arrival search, with the reason included.
    /// </summary>
    private void TxtBuscarAusencia_TextChanged(object sender, TextChangedEventArgs e)
    {
        var filtro = TxtBuscarAusencia.Text.Trim();
        DgAusencias.ItemsSource = string.IsNullOrWhiteSpace(filtro)
            ? _ausencias
            : _ausencias.Where(x =>
                x.Codigo.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.Estudiante.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.Curso.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.Estado.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.Motivo.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.FechaTexto.Contains(filtro, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Saves a justification. Student and detail are required. This form has no course field, so no
    /// course is validated or sent.
    /// </summary>
    private async void BtnGuardarJustificacion_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarTexto(CmbJustificacionEstudiante, "Seleccione o escriba un estudiante activo."))
        {
            return;
        }

        if (!ValidarTexto(TxtJustificacionDetalle, "Debe ingresar el detalle."))
        {
            return;
        }

        // Type and state come from ComboTexto, so an empty selection is sent as an empty string.
        var item = new JustificacionItem
        {
            Codigo = (DgJustificaciones.SelectedItem as JustificacionItem)?.Codigo
                ?? (_asistenciaService is null ? EntityCodeGenerator.NextSequentialCode("JUS-", _justificaciones.Select(j => j.Codigo)) : string.Empty),
            Estudiante = CmbJustificacionEstudiante.Text.Trim(),
            Tipo = ComboTexto(CmbJustificacionTipo),
            Fecha = DpJustificacionFecha.SelectedDate ?? DateTime.Today,
            Estado = ComboTexto(CmbJustificacionEstado),
            Detalle = TxtJustificacionDetalle.Text.Trim()
        };

        if (_asistenciaService is not null)
        {
            await EjecutarBdAsync(() => _asistenciaService.GuardarJustificacionAsync(new AsistenciaJustificacionDto
            {
                Codigo = item.Codigo,
                Estudiante = item.Estudiante,
                Tipo = item.Tipo,
                Fecha = item.Fecha,
                Estado = item.Estado,
                Detalle = item.Detalle
            }));
            BtnLimpiarJustificacion_Click(sender, e);
            return;
        }

        ReemplazarOAgregar(_justificaciones, item, item.Codigo);
        BtnLimpiarJustificacion_Click(sender, e);
        RefrescarTodo();
    }

    /// <summary>
    /// Both type and state return to their first items, the same indexes PrepararFormulario sets.
    /// </summary>
    private void BtnLimpiarJustificacion_Click(object sender, RoutedEventArgs e)
    {
        DgJustificaciones.SelectedItem = null;
        CmbJustificacionEstudiante.Text = string.Empty;
        TxtJustificacionDetalle.Clear();
        DpJustificacionFecha.SelectedDate = DateTime.Today;
        CmbJustificacionTipo.SelectedIndex = 0;
        CmbJustificacionEstado.SelectedIndex = 0;
    }

    /// <summary>
    /// Filters justifications by code, student, type, state, detail and date text.
    /// </summary>
    private void TxtBuscarJustificacion_TextChanged(object sender, TextChangedEventArgs e)
    {
        var filtro = TxtBuscarJustificacion.Text.Trim();
        DgJustificaciones.ItemsSource = string.IsNullOrWhiteSpace(filtro)
            ? _justificaciones
            : _justificaciones.Where(x =>
                x.Codigo.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.Estudiante.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.Tipo.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.Estado.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.Detalle.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.FechaTexto.Contains(filtro, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Reports are only listed and searched here; no handler creates or edits them.
    /// </summary>
    private void TxtBuscarReporte_TextChanged(object sender, TextChangedEventArgs e)
    {
        var filtro = TxtBuscarReporte.Text.Trim();
        DgReportesAsistencia.ItemsSource = string.IsNullOrWhiteSpace(filtro)
            ? _reportes
            : _reportes.Where(x =>
                x.Codigo.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.Nombre.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.Tipo.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.Estado.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.FechaTexto.Contains(filtro, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Row type for the daily register grid. It holds the values copied from the service and the
    /// values a save sends back. The string properties start as empty strings, so the search
    /// handlers can call Contains on them without null checks.
    /// </summary>
    public class AsistenciaView
    {
        public string Codigo { get; set; } = string.Empty;
        public string Nombres { get; set; } = string.Empty;
        public string Apellidos { get; set; } = string.Empty;
        public string Sexo { get; set; } = string.Empty;
        public string Curso { get; set; } = string.Empty;
        public string Telefono { get; set; } = string.Empty;
        /// <summary>
        /// A new item counts as present until a state is assigned, which matches the "Presente"
        /// literal counted in ActualizarMetricas.
        /// </summary>
        public string Estado { get; set; } = "Presente";
        public string Correo { get; set; } = string.Empty;
        public string Observacion { get; set; } = string.Empty;
    }
}
