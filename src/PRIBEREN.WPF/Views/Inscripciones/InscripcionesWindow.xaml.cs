/*
 * Runs a window that lists enrollment requests, enrollments, documents, requirements, states,
 * history and reports in read-only grids. Each grid is backed by its own observable collection.
 * After the window loads, CargarDatosDesdeBaseAsync reads enrollments, requests and catalogs from
 * InscripcionService, rebuilds every collection, fills the related combo boxes and calls
 * RefrescarTodo, which rebinds the grids and recounts the summary figures. Selecting a row copies
 * it into the form, so the save buttons send that row's id. Without a selection they send id 0,
 * and after a successful save the whole window reloads. Search boxes swap a grid's source for a
 * filtered copy and leave the collections themselves untouched.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using PRIBEREN.Services;
using PRIBEREN.WPF.Helpers;

namespace PRIBEREN.WPF.Views.Inscripciones;

public partial class InscripcionesWindow : Window
{
    /// <summary>
    /// Option lists for the editable combo boxes. They start empty, and on each load they are
    /// replaced with NormalizarOpciones output.
    /// </summary>
    private List<string> _estudiantesActivos = new();
    private List<string> _periodosEscolares = new();
    private List<string> _gradosActivos = new();
    private List<string> _seccionesActivas = new();

    /// <summary>
    /// Every load assigns new instances to these collections. Grids still bound to the old
    /// instances see no change until RefrescarTodo rebinds them.
    /// </summary>
    private ObservableCollection<SolicitudInscripcionItem> _solicitudes;
    private ObservableCollection<InscripcionEnterpriseItem> _inscripciones;
    private ObservableCollection<DocumentoInscripcionItem> _documentos;
    private ObservableCollection<RequisitoInscripcionItem> _requisitos;
    private ObservableCollection<EstadoInscripcionItem> _estados;
    private ObservableCollection<ReporteInscripcionItem> _reportes;

    /// <summary>
    /// Where a handler finds this null, it edits only the in-memory collections instead of calling
    /// the service.
    /// </summary>
    private readonly InscripcionService? _inscripcionService;

    /// <summary>
    /// Resolves the service from the application's service provider. GetRequiredService throws if
    /// InscripcionService is not registered.
    /// </summary>
    public InscripcionesWindow()
        : this(App.CurrentServices.GetRequiredService<InscripcionService>())
    {
    }

    public InscripcionesWindow(InscripcionService inscripcionService)
    {
        // Must run first so the named grids, combos and text blocks exist before the steps below
        // touch them.
        InitializeComponent();

        _inscripcionService = inscripcionService;

        _solicitudes = new ObservableCollection<SolicitudInscripcionItem>();
        _inscripciones = new ObservableCollection<InscripcionEnterpriseItem>();
        _documentos = new ObservableCollection<DocumentoInscripcionItem>();
        _requisitos = new ObservableCollection<RequisitoInscripcionItem>();
        _estados = new ObservableCollection<EstadoInscripcionItem>();
        _reportes = new ObservableCollection<ReporteInscripcionItem>();

        // Grid setup and form defaults run before the service check, so they are applied even when
        // the constructor then throws.
        ConfigurarDataGrids();
        PrepararFormulario();

        if (_inscripcionService is null)
        {
            throw new InvalidOperationException("El servicio de inscripciones no está disponible.");
        }

        // Binds the still-empty collections at once, so every grid is empty and every counter
        // reads 0 until the load after Loaded finishes.
        RefrescarTodo();
        // Defers the database reads until the window has loaded. The async lambda is not awaited
        // by anyone, so CargarDatosDesdeBaseAsync catches its own errors.
        Loaded += async (_, _) => await CargarDatosDesdeBaseAsync();
    }

    private void ConfigurarDataGrids()
    {
        DataGridHelper.ConfigurarSoloLectura(DgSolicitudes);
        DataGridHelper.ConfigurarSoloLectura(DgInscripcionesEnterprise);
        DataGridHelper.ConfigurarSoloLectura(DgDocumentos);
        DataGridHelper.ConfigurarSoloLectura(DgRequisitos);
        DataGridHelper.ConfigurarSoloLectura(DgEstados);
        DataGridHelper.ConfigurarSoloLectura(DgHistorial);
        DataGridHelper.ConfigurarSoloLectura(DgReportes);
    }

    private void PrepararFormulario()
    {
        DpSolicitudFecha.SelectedDate = DateTime.Today;
        CmbSolicitudTipo.SelectedIndex = 0;
        CmbSolicitudEstado.SelectedIndex = 0;
        CmbInscripcionTipo.SelectedIndex = 0;
        CmbInscripcionEstado.SelectedIndex = 0;
        CmbSolicitudPeriodo.Text = PeriodoEscolarActual();
        CmbInscripcionPeriodo.Text = PeriodoEscolarActual();
    }

    /// <summary>
    /// The three service calls run one after another. If any of them throws, no collection is
    /// replaced, the previously bound data stays on screen and a warning is shown.
    /// </summary>
    private async Task CargarDatosDesdeBaseAsync()
    {
        if (_inscripcionService is null)
        {
            return;
        }

        try
        {
            var datos = await _inscripcionService.ObtenerTodasAsync();
            var solicitudes = await _inscripcionService.ObtenerSolicitudesAsync();
            var catalogos = await _inscripcionService.ObtenerCatalogosAsync();

            // The date is turned into yyyy-MM-dd text here. Because of that, the enrollment and
            // history searches match on that text form and not on a DateTime.
            _inscripciones = new ObservableCollection<InscripcionEnterpriseItem>(
                datos.Select(i => new InscripcionEnterpriseItem
                {
                    InscripcionId = i.InscripcionId,
                    Numero = i.Numero,
                    Estudiante = i.Estudiante,
                    TipoInscripcion = i.TipoInscripcion,
                    Periodo = i.Periodo,
                    Grado = i.Grado,
                    Seccion = i.Seccion,
                    Fecha = i.Fecha.ToString("yyyy-MM-dd", CultureInfo.CurrentCulture),
                    Estado = i.Estado
                }));

            _solicitudes = new ObservableCollection<SolicitudInscripcionItem>(
                solicitudes.Select(s => new SolicitudInscripcionItem
                {
                    SolicitudInscripcionId = s.SolicitudInscripcionId,
                    Codigo = s.Codigo,
                    Estudiante = s.Estudiante,
                    Tipo = s.Tipo,
                    Periodo = s.Periodo,
                    Fecha = s.Fecha,
                    Estado = s.Estado
                }));

            // Documents are derived, one per enrollment, rather than read from the service. The
            // code is DOC- plus the id padded to at least four digits: id 7 gives DOC-0007, and id
            // 12345 gives DOC-12345. Every derived row is marked Recibido, so the pending and
            // expired counters stay at 0.
            _documentos = new ObservableCollection<DocumentoInscripcionItem>(
                datos.Select(i => new DocumentoInscripcionItem
                {
                    Codigo = "DOC-" + i.InscripcionId.ToString("0000", CultureInfo.CurrentCulture),
                    Estudiante = i.Estudiante,
                    Documento = "Expediente de inscripción",
                    Fecha = i.Fecha,
                    Estado = "Recibido"
                }));

            // Requirements, states and reports are fixed lists built in code and rebuilt on each
            // successful load.
            _requisitos = new ObservableCollection<RequisitoInscripcionItem>
            {
                new() { Codigo = "REQ-0001", Nombre = "Acta de nacimiento", Tipo = "Obligatorio", Estado = "Activo" },
                new() { Codigo = "REQ-0002", Nombre = "Foto 2x2", Tipo = "Opcional", Estado = "Activo" }
            };

            _estados = new ObservableCollection<EstadoInscripcionItem>
            {
                new() { Codigo = "EST-0001", Nombre = "Activa", Tipo = "Proceso", Estado = "Activo" },
                new() { Codigo = "EST-0002", Nombre = "Anulada", Tipo = "Final", Estado = "Activo" }
            };

            _reportes = new ObservableCollection<ReporteInscripcionItem>
            {
                new() { Codigo = "REP-0001", Nombre = "Reporte de nuevo ingreso", Tipo = "Nuevo Ingreso", Fecha = DateTime.Today, Estado = "PRIBEREN_DB" },
                new() { Codigo = "REP-0002", Nombre = "Reporte de reinscripción", Tipo = "Reinscripción", Fecha = DateTime.Today, Estado = "PRIBEREN_DB" }
            };

            _estudiantesActivos = NormalizarOpciones(catalogos.EstudiantesActivos);
            _periodosEscolares = NormalizarOpciones(catalogos.PeriodosEscolares);

            // Guarantees the current school period is offered even when the catalog lacks it. It
            // is inserted at position 0, ahead of the sorted entries.
            if (!_periodosEscolares.Contains(PeriodoEscolarActual(), StringComparer.OrdinalIgnoreCase))
            {
                _periodosEscolares.Insert(0, PeriodoEscolarActual());
            }

            _gradosActivos = NormalizarOpciones(catalogos.GradosActivos);
            _seccionesActivas = NormalizarOpciones(catalogos.SeccionesActivas);
            // Must run after all four option lists are assigned, because it binds them to the
            // combo boxes.
            CargarOpcionesRelacionadas();

            RefrescarTodo();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"No se pudieron cargar las inscripciones desde PRIBEREN_DB.\n\n{App.UserSafeError(ex)}", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Reads the selection, not the typed Text. It returns the Content of a ComboBoxItem or the
    /// selected object's text, and an empty string when nothing is selected.
    /// </summary>
    private static string ComboTexto(ComboBox combo)
    {
        return combo.SelectedItem is ComboBoxItem item
            ? item.Content?.ToString() ?? string.Empty
            : combo.SelectedItem?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Blank or whitespace text shows the warning, moves focus to the box and returns false, so
    /// callers stop at the first failing field.
    /// </summary>
    private static bool ValidarTexto(TextBox textBox, string mensaje)
    {
        if (string.IsNullOrWhiteSpace(textBox.Text))
        {
            MessageBox.Show(mensaje, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            textBox.Focus();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Checks the editable Text of the combo box, so a value typed without picking a list item
    /// still passes.
    /// </summary>
    private static bool ValidarTexto(ComboBox comboBox, string mensaje)
    {
        if (string.IsNullOrWhiteSpace(comboBox.Text))
        {
            MessageBox.Show(mensaje, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            comboBox.Focus();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Drops null or blank entries, removes duplicates ignoring case (the first spelling is kept)
    /// and sorts with the default string comparer. For example, "b", "B", " ", "a" becomes "a",
    /// "b".
    /// </summary>
    private static List<string> NormalizarOpciones(IEnumerable<string> valores)
    {
        return valores
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x)
            .ToList();
    }

    /// <summary>
    /// The six typed values are saved before ItemsSource is reassigned and written back afterwards.
    /// This keeps what the user had entered across a reload.
    /// </summary>
    private void CargarOpcionesRelacionadas()
    {
        var estudianteSolicitud = CmbSolicitudEstudiante.Text;
        var periodoSolicitud = CmbSolicitudPeriodo.Text;
        var estudianteInscripcion = CmbInscripcionEstudiante.Text;
        var periodoInscripcion = CmbInscripcionPeriodo.Text;
        var gradoInscripcion = CmbInscripcionGrado.Text;
        var seccionInscripcion = CmbInscripcionSeccion.Text;

        CmbSolicitudEstudiante.ItemsSource = _estudiantesActivos;
        CmbInscripcionEstudiante.ItemsSource = _estudiantesActivos;
        CmbSolicitudPeriodo.ItemsSource = _periodosEscolares;
        CmbInscripcionPeriodo.ItemsSource = _periodosEscolares;
        CmbInscripcionGrado.ItemsSource = _gradosActivos;
        CmbInscripcionSeccion.ItemsSource = _seccionesActivas;

        CmbSolicitudEstudiante.Text = estudianteSolicitud;
        CmbSolicitudPeriodo.Text = periodoSolicitud;
        CmbInscripcionEstudiante.Text = estudianteInscripcion;
        CmbInscripcionPeriodo.Text = periodoInscripcion;
        CmbInscripcionGrado.Text = gradoInscripcion;
        CmbInscripcionSeccion.Text = seccionInscripcion;
    }

    private void RefrescarTodo()
    {
        // Assigning null first forces a rebind even when the same instance is set again. It also
        // replaces any filtered list that Filtrar bound earlier.
        DgSolicitudes.ItemsSource = null;
        DgSolicitudes.ItemsSource = _solicitudes;

        DgInscripcionesEnterprise.ItemsSource = null;
        DgInscripcionesEnterprise.ItemsSource = _inscripciones;

        DgDocumentos.ItemsSource = null;
        DgDocumentos.ItemsSource = _documentos;

        DgRequisitos.ItemsSource = null;
        DgRequisitos.ItemsSource = _requisitos;

        DgEstados.ItemsSource = null;
        DgEstados.ItemsSource = _estados;

        // The history grid shows the same enrollment collection as the enrollments grid, so a
        // change to one appears in both.
        DgHistorial.ItemsSource = null;
        DgHistorial.ItemsSource = _inscripciones;

        DgReportes.ItemsSource = null;
        DgReportes.ItemsSource = _reportes;

        ActualizarMetricas();
    }

    /// <summary>
    /// Counts run over the full collections, not the filtered views, and compare exact,
    /// case-sensitive strings. A value spelled any other way is counted only in the total.
    /// </summary>
    private void ActualizarMetricas()
    {
        TxtSolicitudesTotal.Text = _solicitudes.Count.ToString(CultureInfo.CurrentCulture);
        TxtSolicitudesPendientes.Text = _solicitudes.Count(x => x.Estado == "Pendiente").ToString(CultureInfo.CurrentCulture);
        TxtSolicitudesAprobadas.Text = _solicitudes.Count(x => x.Estado == "Aprobada").ToString(CultureInfo.CurrentCulture);
        TxtSolicitudesRechazadas.Text = _solicitudes.Count(x => x.Estado == "Rechazada").ToString(CultureInfo.CurrentCulture);

        TxtInscripcionesTotal.Text = _inscripciones.Count.ToString(CultureInfo.CurrentCulture);
        TxtInscripcionesActivas.Text = _inscripciones.Count(x => x.Estado == "Activa").ToString(CultureInfo.CurrentCulture);
        TxtInscripcionesAnuladas.Text = _inscripciones.Count(x => x.Estado == "Anulada").ToString(CultureInfo.CurrentCulture);
        TxtInscripcionesReinscripciones.Text = _inscripciones.Count(x => x.TipoInscripcion == "Reinscripción").ToString(CultureInfo.CurrentCulture);

        TxtDocumentosTotal.Text = _documentos.Count.ToString(CultureInfo.CurrentCulture);
        TxtDocumentosRecibidos.Text = _documentos.Count(x => x.Estado == "Recibido").ToString(CultureInfo.CurrentCulture);
        TxtDocumentosPendientes.Text = _documentos.Count(x => x.Estado == "Pendiente").ToString(CultureInfo.CurrentCulture);
        TxtDocumentosVencidos.Text = _documentos.Count(x => x.Estado == "Vencido").ToString(CultureInfo.CurrentCulture);

        TxtRequisitosTotal.Text = _requisitos.Count.ToString(CultureInfo.CurrentCulture);
        TxtRequisitosObligatorios.Text = _requisitos.Count(x => x.Tipo == "Obligatorio").ToString(CultureInfo.CurrentCulture);
        TxtRequisitosOpcionales.Text = _requisitos.Count(x => x.Tipo == "Opcional").ToString(CultureInfo.CurrentCulture);
        TxtRequisitosActivos.Text = _requisitos.Count(x => x.Estado == "Activo").ToString(CultureInfo.CurrentCulture);

        TxtEstadosTotal.Text = _estados.Count.ToString(CultureInfo.CurrentCulture);
        TxtEstadosActivos.Text = _estados.Count(x => x.Estado == "Activo").ToString(CultureInfo.CurrentCulture);
        TxtEstadosFinales.Text = _estados.Count(x => x.Tipo == "Final").ToString(CultureInfo.CurrentCulture);
        TxtEstadosProceso.Text = _estados.Count(x => x.Tipo == "Proceso").ToString(CultureInfo.CurrentCulture);

        TxtHistorialTotal.Text = _inscripciones.Count.ToString(CultureInfo.CurrentCulture);
        TxtHistorialActivas.Text = _inscripciones.Count(x => x.Estado == "Activa").ToString(CultureInfo.CurrentCulture);
        TxtHistorialAnuladas.Text = _inscripciones.Count(x => x.Estado == "Anulada").ToString(CultureInfo.CurrentCulture);
        // Counts distinct period strings. Enrollments in periods P1, P1 and P2 give 2.
        TxtHistorialPeriodos.Text = _inscripciones.Select(x => x.Periodo).Distinct().Count().ToString(CultureInfo.CurrentCulture);

        TxtReportesTotal.Text = _reportes.Count.ToString(CultureInfo.CurrentCulture);
        TxtReportesNuevoIngreso.Text = _reportes.Count(x => x.Tipo == "Nuevo Ingreso").ToString(CultureInfo.CurrentCulture);
        TxtReportesReinscripcion.Text = _reportes.Count(x => x.Tipo == "Reinscripción").ToString(CultureInfo.CurrentCulture);
        TxtReportesTraslados.Text = _reportes.Count(x => x.Tipo == "Traslado").ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Stops at the first empty field. The handler does nothing when the service is null. With a
    /// service, it sends the selected row's id, or 0 when no request row is selected.
    /// </summary>
    private async void BtnGuardarSolicitud_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarTexto(CmbSolicitudEstudiante, "Seleccione o escriba un estudiante activo."))
        {
            return;
        }

        if (!ValidarTexto(CmbSolicitudPeriodo, "Seleccione o escriba el periodo escolar."))
        {
            return;
        }

        if (_inscripcionService is not null)
        {
            try
            {
                // Falls back to today when the date picker is empty.
                await _inscripcionService.GuardarSolicitudAsync(new SolicitudInscripcionDto
                {
                    SolicitudInscripcionId = DgSolicitudes.SelectedItem is SolicitudInscripcionItem selected ? selected.SolicitudInscripcionId : 0,
                    Estudiante = CmbSolicitudEstudiante.Text.Trim(),
                    Tipo = ComboTexto(CmbSolicitudTipo),
                    Periodo = CmbSolicitudPeriodo.Text.Trim(),
                    Fecha = DpSolicitudFecha.SelectedDate ?? DateTime.Today,
                    Estado = ComboTexto(CmbSolicitudEstado)
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"No se pudo guardar la solicitud de inscripción en PRIBEREN_DB.\n\n{App.UserSafeError(ex)}", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // On failure the method returned early, so the user's input is still there to retry.
            // On success the form is cleared and everything is reloaded.
            BtnLimpiarSolicitud_Click(sender, e);
            await CargarDatosDesdeBaseAsync();
        }
    }

    private void BtnLimpiarSolicitud_Click(object sender, RoutedEventArgs e)
    {
        DgSolicitudes.SelectedItem = null;
        CmbSolicitudEstudiante.Text = string.Empty;
        CmbSolicitudPeriodo.Text = PeriodoEscolarActual();
        DpSolicitudFecha.SelectedDate = DateTime.Today;
        CmbSolicitudTipo.SelectedIndex = 0;
        CmbSolicitudEstado.SelectedIndex = 0;
    }

    /// <summary>
    /// Requires student, period, grade and section in that order. The first blank one gets focus.
    /// </summary>
    private async void BtnGuardarInscripcion_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarTexto(CmbInscripcionEstudiante, "Seleccione o escriba un estudiante activo."))
        {
            return;
        }

        if (!ValidarTexto(CmbInscripcionPeriodo, "Seleccione o escriba el periodo escolar."))
        {
            return;
        }

        if (!ValidarTexto(CmbInscripcionGrado, "Seleccione o escriba un grado activo."))
        {
            return;
        }

        if (!ValidarTexto(CmbInscripcionSeccion, "Seleccione o escriba una sección activa."))
        {
            return;
        }

        if (_inscripcionService is not null)
        {
            try
            {
                // The DTO carries no date field. Type and state come from the combos' selected
                // items, while the other fields come from the typed text, trimmed.
                await _inscripcionService.GuardarAsync(new InscripcionDto
                {
                    InscripcionId = DgInscripcionesEnterprise.SelectedItem is InscripcionEnterpriseItem selected ? selected.InscripcionId : 0,
                    Estudiante = CmbInscripcionEstudiante.Text.Trim(),
                    TipoInscripcion = ComboTexto(CmbInscripcionTipo),
                    Periodo = CmbInscripcionPeriodo.Text.Trim(),
                    Grado = CmbInscripcionGrado.Text.Trim(),
                    Seccion = CmbInscripcionSeccion.Text.Trim(),
                    Estado = ComboTexto(CmbInscripcionEstado)
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"No se pudo guardar la inscripción en PRIBEREN_DB.\n\n{App.UserSafeError(ex)}", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            BtnLimpiarInscripcion_Click(sender, e);
            await CargarDatosDesdeBaseAsync();
            // Prevents falling through to the in-memory add below once the service path has run.
            return;
        }

        // Without a service, the enrollment exists only in memory. Its number comes from
        // EntityCodeGenerator, given the INS- prefix, the existing numbers and width 4.
        // InscripcionId is left at its default.
        _inscripciones.Add(new InscripcionEnterpriseItem
        {
            Numero = EntityCodeGenerator.NextSequentialCode("INS-", _inscripciones.Select(i => i.Numero), 4),
            Estudiante = CmbInscripcionEstudiante.Text.Trim(),
            TipoInscripcion = ComboTexto(CmbInscripcionTipo),
            Periodo = CmbInscripcionPeriodo.Text.Trim(),
            Grado = CmbInscripcionGrado.Text.Trim(),
            Seccion = CmbInscripcionSeccion.Text.Trim(),
            Fecha = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.CurrentCulture),
            Estado = ComboTexto(CmbInscripcionEstado)
        });

        BtnLimpiarInscripcion_Click(sender, e);
        RefrescarTodo();
    }

    /// <summary>
    /// Needs a selected row and a Yes answer. Rows with a positive id go to the service and are
    /// reloaded. Any other row only has its Estado changed in memory.
    /// </summary>
    private async void BtnAnularInscripcion_Click(object sender, RoutedEventArgs e)
    {
        if (DgInscripcionesEnterprise.SelectedItem is not InscripcionEnterpriseItem seleccionado)
        {
            MessageBox.Show("Seleccione una inscripción para anular.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var respuesta = MessageBox.Show($"¿Deseas anular la inscripción {seleccionado.Numero}?", "PRIBEREN Enterprise", MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (respuesta == MessageBoxResult.Yes)
        {
            if (_inscripcionService is not null && seleccionado.InscripcionId > 0)
            {
                try
                {
                    await _inscripcionService.AnularAsync(seleccionado.InscripcionId);
                    await CargarDatosDesdeBaseAsync();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"No se pudo anular la inscripción en PRIBEREN_DB.\n\n{App.UserSafeError(ex)}", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                // Returns after both success and error, so a stored row is never changed locally
                // when the service call fails.
                return;
            }

            // RefrescarTodo then rebinds the grids and recounts, so the Anulada state shows in
            // both grids and in the counters.
            seleccionado.Estado = "Anulada";
            RefrescarTodo();
        }
    }

    private void BtnLimpiarInscripcion_Click(object sender, RoutedEventArgs e)
    {
        DgInscripcionesEnterprise.SelectedItem = null;
        CmbInscripcionEstudiante.Text = string.Empty;
        CmbInscripcionPeriodo.Text = PeriodoEscolarActual();
        CmbInscripcionGrado.Text = string.Empty;
        CmbInscripcionSeccion.Text = string.Empty;
        CmbInscripcionTipo.SelectedIndex = 0;
        CmbInscripcionEstado.SelectedIndex = 0;
    }

    /// <summary>
    /// A blank filter restores the full collection. Otherwise the grid gets a new list of the items
    /// whose selector text contains the filter, ignoring case. For example, "ana" matches a row
    /// whose text contains "Ana".
    /// </summary>
    private static void Filtrar<T>(TextBox buscador, DataGrid dataGrid, ObservableCollection<T> lista, Func<T, string> selector)
    {
        var filtro = buscador.Text.Trim();

        dataGrid.ItemsSource = string.IsNullOrWhiteSpace(filtro)
            ? lista
            : lista.Where(x => selector(x).Contains(filtro, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private void TxtBuscarSolicitud_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Fields are joined with spaces, so a filter that contains a space can match across two
        // adjacent fields.
        Filtrar(TxtBuscarSolicitud, DgSolicitudes, _solicitudes, x => $"{x.Codigo} {x.Estudiante} {x.Tipo} {x.Periodo} {x.FechaTexto} {x.Estado}");
    }

    private void TxtBuscarInscripcion_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Searches the formatted yyyy-MM-dd Fecha text set during loading.
        Filtrar(TxtBuscarInscripcion, DgInscripcionesEnterprise, _inscripciones, x => $"{x.Numero} {x.Estudiante} {x.TipoInscripcion} {x.Periodo} {x.Grado} {x.Seccion} {x.Fecha} {x.Estado}");
    }

    private void TxtBuscarDocumento_TextChanged(object sender, TextChangedEventArgs e)
    {
        Filtrar(TxtBuscarDocumento, DgDocumentos, _documentos, x => $"{x.Codigo} {x.Estudiante} {x.Documento} {x.FechaTexto} {x.Estado}");
    }

    private void TxtBuscarRequisito_TextChanged(object sender, TextChangedEventArgs e)
    {
        Filtrar(TxtBuscarRequisito, DgRequisitos, _requisitos, x => $"{x.Codigo} {x.Nombre} {x.Tipo} {x.Estado}");
    }

    private void TxtBuscarEstado_TextChanged(object sender, TextChangedEventArgs e)
    {
        Filtrar(TxtBuscarEstado, DgEstados, _estados, x => $"{x.Codigo} {x.Nombre} {x.Tipo} {x.Estado}");
    }

    private void TxtBuscarHistorial_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Filters the same enrollment collection, but binds the result only to the history grid.
        Filtrar(TxtBuscarHistorial, DgHistorial, _inscripciones, x => $"{x.Numero} {x.Estudiante} {x.TipoInscripcion} {x.Periodo} {x.Grado} {x.Seccion} {x.Fecha} {x.Estado}");
    }

    private void TxtBuscarReporte_TextChanged(object sender, TextChangedEventArgs e)
    {
        Filtrar(TxtBuscarReporte, DgReportes, _reportes, x => $"{x.Codigo} {x.Nombre} {x.Tipo} {x.FechaTexto} {x.Estado}");
    }

    /// <summary>
    /// Selects the first item whose text equals texto, ignoring case. If nothing matches, the combo
    /// keeps its previous selection.
    /// </summary>
    private static void SeleccionarComboPorTexto(ComboBox combo, string texto)
    {
        for (int i = 0; i < combo.Items.Count; i++)
        {
            var item = combo.Items[i];
            // Handles both items declared as ComboBoxItem and plain bound objects.
            var contenido = item is ComboBoxItem combo2 ? combo2.Content?.ToString() ?? string.Empty : item?.ToString() ?? string.Empty;

            if (contenido.Equals(texto, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedIndex = i;
                return;
            }
        }
    }

    /// <summary>
    /// Also runs when the selection is cleared. The pattern check returns early in that case, so
    /// the form is not wiped.
    /// </summary>
    private void DgSolicitudes_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DgSolicitudes.SelectedItem is not SolicitudInscripcionItem seleccionado)
        {
            return;
        }

        // Editable combos take the row's text directly. The type and state combos are matched
        // against their items.
        CmbSolicitudEstudiante.Text = seleccionado.Estudiante;
        SeleccionarComboPorTexto(CmbSolicitudTipo, seleccionado.Tipo);
        CmbSolicitudPeriodo.Text = seleccionado.Periodo;
        DpSolicitudFecha.SelectedDate = seleccionado.Fecha;
        SeleccionarComboPorTexto(CmbSolicitudEstado, seleccionado.Estado);
    }

    private void DgInscripcionesEnterprise_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DgInscripcionesEnterprise.SelectedItem is not InscripcionEnterpriseItem seleccionado)
        {
            return;
        }

        // Loading the row into the form is what makes the next save send this row's InscripcionId.
        CmbInscripcionEstudiante.Text = seleccionado.Estudiante;
        SeleccionarComboPorTexto(CmbInscripcionTipo, seleccionado.TipoInscripcion);
        CmbInscripcionPeriodo.Text = seleccionado.Periodo;
        CmbInscripcionGrado.Text = seleccionado.Grado;
        CmbInscripcionSeccion.Text = seleccionado.Seccion;
        SeleccionarComboPorTexto(CmbInscripcionEstado, seleccionado.Estado);
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// The school period starts in July. Months 7 to 12 of year Y give Y-(Y+1), and months 1 to 6
    /// give (Y-1)-Y. Month 9 of 2030 gives 2030-2031; month 3 gives 2029-2030.
    /// </summary>
    private static string PeriodoEscolarActual()
    {
        var inicio = DateTime.Today.Month >= 7 ? DateTime.Today.Year : DateTime.Today.Year - 1;
        return $"{inicio}-{inicio + 1}";
    }
}
