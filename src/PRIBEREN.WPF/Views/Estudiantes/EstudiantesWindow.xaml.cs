/*
 * Loads students and their tutors through EstudianteService, derives document, academic history
 * and status rows from the student list, adds two fixed report rows, and shows each set in its own
 * grid with count summaries. The six ObservableCollection fields are the shared state. Loading
 * replaces them with new instances, so RefrescarTodo must follow every replacement to rebind each
 * grid and recompute the counts. Saving and deleting go through the service and then reload
 * everything from it, and the form's code box is refilled from the service's next-code call after
 * each load or clear. Each search box filters one grid by a case-insensitive substring over joined
 * fields.
 */
using PRIBEREN.Services;
using PRIBEREN.WPF.Helpers;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PRIBEREN.WPF.Views.Estudiantes;

public partial class EstudiantesWindow : Window
{
    /// <summary>
    /// All six collections are reassigned wholesale on each load, so a grid still bound to an old
    /// instance would keep showing stale rows until RefrescarTodo rebinds it.
    /// </summary>
    private ObservableCollection<EstudianteEnterpriseView> _estudiantes;
    private ObservableCollection<TutorEstudianteItem> _tutores;
    private ObservableCollection<DocumentoEstudianteItem> _documentos;
    private ObservableCollection<HistorialAcademicoEstudianteItem> _historial;
    private ObservableCollection<EstadoEstudianteItem> _estados;
    private ObservableCollection<ReporteEstudianteItem> _reportes;

    private readonly EstudianteService _estudianteService;

    /// <summary>
    /// GetRequiredService throws when EstudianteService is not registered, so this constructor
    /// cannot produce a window without a service instance.
    /// </summary>
    public EstudiantesWindow()
        : this(App.CurrentServices.GetRequiredService<EstudianteService>())
    {
    }

    public EstudiantesWindow(EstudianteService estudianteService)
    {
        // Must run first because the named grids and form controls used by the setup calls below
        // are only created here.
        InitializeComponent();

        _estudianteService = estudianteService;

        _estudiantes = new ObservableCollection<EstudianteEnterpriseView>();
        _tutores = new ObservableCollection<TutorEstudianteItem>();
        _documentos = new ObservableCollection<DocumentoEstudianteItem>();
        _historial = new ObservableCollection<HistorialAcademicoEstudianteItem>();
        _estados = new ObservableCollection<EstadoEstudianteItem>();
        _reportes = new ObservableCollection<ReporteEstudianteItem>();

        ConfigurarDataGrids();
        PrepararFormulario();
        if (_estudianteService is null)
        {
            throw new InvalidOperationException("El servicio de estudiantes no está disponible.");
        }

        // Binds the still-empty collections, so grids and counters show zeros until the database
        // load in the Loaded handler finishes.
        RefrescarTodo();

        // Loading waits for the Loaded event; CargarDatosDesdeBaseAsync catches its own exceptions
        // and shows a warning, so nothing escapes this async lambda from that call.
        Loaded += async (_, _) =>
        {
            await CargarDatosDesdeBaseAsync();
        };
    }

    private void ConfigurarDataGrids()
    {
        DataGridHelper.ConfigurarSoloLectura(DgEstudiantesEnterprise);
        DataGridHelper.ConfigurarSoloLectura(DgDatosPersonales);
        DataGridHelper.ConfigurarSoloLectura(DgTutores);
        DataGridHelper.ConfigurarSoloLectura(DgDocumentos);
        DataGridHelper.ConfigurarSoloLectura(DgHistorial);
        DataGridHelper.ConfigurarSoloLectura(DgEstados);
        DataGridHelper.ConfigurarSoloLectura(DgReportes);
    }

    private void PrepararFormulario()
    {
        TxtCodigo.Text = "Automático";
        CmbSexo.SelectedIndex = 0;
        CmbEstado.SelectedIndex = 0;
    }

    private async Task CargarDatosDesdeBaseAsync()
    {
        if (_estudianteService is null)
        {
            return;
        }

        try
        {
            // Both queries run one after the other, and no field is reassigned until both have
            // returned, so a failure in either one leaves the previously shown data in place and
            // goes to the catch.
            var estudiantes = await _estudianteService.ObtenerTodosAsync();
            var tutores = await _estudianteService.ObtenerTutoresAsync();

            _estudiantes = new ObservableCollection<EstudianteEnterpriseView>(
                estudiantes.Select(e => new EstudianteEnterpriseView
                {
                    EstudianteId = e.EstudianteId,
                    Codigo = e.Codigo,
                    Nombres = e.Nombres,
                    Apellidos = e.Apellidos,
                    Sexo = e.Sexo,
                    Curso = e.Curso,
                    Tutor = e.Tutor,
                    Telefono = e.Telefono,
                    Direccion = e.Direccion,
                    Estado = e.Estado
                }));

            _tutores = new ObservableCollection<TutorEstudianteItem>(
                tutores.Select(t => new TutorEstudianteItem
                {
                    Codigo = t.Codigo,
                    Estudiante = t.Estudiante,
                    Tutor = t.Tutor,
                    Telefono = t.Telefono,
                    Estado = t.Estado
                }));

            // Document rows come from the students just loaded, not from a query: one per student,
            // numbered by position, so the third student gets DOC-0003, all dated today and marked
            // Recibido.
            _documentos = new ObservableCollection<DocumentoEstudianteItem>(
                _estudiantes.Select((e, index) => new DocumentoEstudianteItem
                {
                    Codigo = $"DOC-{index + 1:0000}",
                    Estudiante = e.Nombres + " " + e.Apellidos,
                    Documento = "Expediente académico",
                    Fecha = DateTime.Today.ToString("dd/MM/yyyy"),
                    Estado = "Recibido"
                }));

            // Periodo is an academic year that starts in July: in March 2025 the month is below 7,
            // giving 2024-2025, while in September 2025 it gives 2025-2026. Activo students become
            // Pendiente, any other status is copied as is, and Promedio starts at 0.
            _historial = new ObservableCollection<HistorialAcademicoEstudianteItem>(
                _estudiantes.Select((e, index) => new HistorialAcademicoEstudianteItem
                {
                    Codigo = $"HIS-{index + 1:0000}",
                    Estudiante = e.Nombres + " " + e.Apellidos,
                    Curso = e.Curso,
                    Periodo = $"{(DateTime.Today.Month >= 7 ? DateTime.Today.Year : DateTime.Today.Year - 1)}-{(DateTime.Today.Month >= 7 ? DateTime.Today.Year : DateTime.Today.Year - 1) + 1}",
                    Promedio = 0,
                    Estado = e.Estado == "Activo" ? "Pendiente" : e.Estado
                }));

            _estados = new ObservableCollection<EstadoEstudianteItem>(
                _estudiantes.Select(e => new EstadoEstudianteItem
                {
                    Codigo = e.Codigo,
                    NombreCompleto = e.Nombres + " " + e.Apellidos,
                    Curso = e.Curso,
                    Estado = e.Estado,
                    Observacion = "Registro cargado desde PRIBEREN_DB"
                }));

            // Two fixed report rows stamped with today's date; nothing is queried for them.
            _reportes = new ObservableCollection<ReporteEstudianteItem>
            {
                new ReporteEstudianteItem { Codigo = "REP-0001", Nombre = "Reporte general de estudiantes", Tipo = "General", Fecha = DateTime.Today.ToString("dd/MM/yyyy"), Estado = "PRIBEREN_DB" },
                new ReporteEstudianteItem { Codigo = "REP-0002", Nombre = "Reporte académico estudiantil", Tipo = "Académico", Fecha = DateTime.Today.ToString("dd/MM/yyyy"), Estado = "PRIBEREN_DB" }
            };

            // Grids are rebound before the next code is fetched, so if that fetch fails the new
            // data is already shown and the catch only reports the error.
            RefrescarTodo();
            await PrepararSiguienteCodigoAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("No se pudieron cargar los estudiantes desde PRIBEREN_DB.\n\n" + App.UserSafeError(ex, "Operation"), "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static string ComboTexto(ComboBox combo)
    {
        // Returns the Content text when the combo holds ComboBoxItem entries, otherwise the
        // selected object's ToString, and an empty string when nothing is selected or Content is
        // null.
        return combo.SelectedItem is ComboBoxItem item
            ? item.Content?.ToString() ?? string.Empty
            : combo.SelectedItem?.ToString() ?? string.Empty;
    }

    private static bool ValidarTexto(TextBox textBox, string mensaje)
    {
        // Whitespace-only text counts as empty; on failure the user is warned and the box gets
        // focus so it can be corrected.
        if (!string.IsNullOrWhiteSpace(textBox.Text))
        {
            return true;
        }

        MessageBox.Show(mensaje, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        textBox.Focus();
        return false;
    }

    private void RefrescarTodo()
    {
        // Setting ItemsSource to null first makes the grid drop its current binding, so it reloads
        // even when the same instance is assigned again.
        DgEstudiantesEnterprise.ItemsSource = null;
        DgEstudiantesEnterprise.ItemsSource = _estudiantes;

        DgDatosPersonales.ItemsSource = null;
        DgDatosPersonales.ItemsSource = _estudiantes;

        DgTutores.ItemsSource = null;
        DgTutores.ItemsSource = _tutores;

        DgDocumentos.ItemsSource = null;
        DgDocumentos.ItemsSource = _documentos;

        DgHistorial.ItemsSource = null;
        DgHistorial.ItemsSource = _historial;

        DgEstados.ItemsSource = null;
        DgEstados.ItemsSource = _estados;

        DgReportes.ItemsSource = null;
        DgReportes.ItemsSource = _reportes;

        ActualizarMetricas();
    }

    private void ActualizarMetricas()
    {
        // Counts use exact, case-sensitive comparisons against these status, sex and type strings,
        // so a value spelled any other way only shows up in the totals. In the Distinct counts an
        // empty or null course counts as one more course.
        TxtEstudiantesTotal.Text = _estudiantes.Count.ToString();
        TxtEstudiantesActivos.Text = _estudiantes.Count(x => x.Estado == "Activo").ToString();
        TxtEstudiantesSuspendidos.Text = _estudiantes.Count(x => x.Estado == "Suspendido").ToString();
        TxtEstudiantesRetirados.Text = _estudiantes.Count(x => x.Estado == "Retirado").ToString();

        TxtDatosTotal.Text = _estudiantes.Count.ToString();
        TxtDatosMasculino.Text = _estudiantes.Count(x => x.Sexo == "Masculino").ToString();
        TxtDatosFemenino.Text = _estudiantes.Count(x => x.Sexo == "Femenino").ToString();
        TxtDatosCursos.Text = _estudiantes.Select(x => x.Curso).Distinct().Count().ToString();

        TxtTutoresTotal.Text = _tutores.Count.ToString();
        TxtTutoresActivos.Text = _tutores.Count(x => x.Estado == "Activo").ToString();
        TxtTutoresTelefono.Text = _tutores.Count(x => !string.IsNullOrWhiteSpace(x.Telefono)).ToString();
        TxtTutoresEstudiantes.Text = _tutores.Select(x => x.Estudiante).Distinct().Count().ToString();

        TxtDocumentosTotal.Text = _documentos.Count.ToString();
        TxtDocumentosRecibidos.Text = _documentos.Count(x => x.Estado == "Recibido").ToString();
        TxtDocumentosPendientes.Text = _documentos.Count(x => x.Estado == "Pendiente").ToString();
        TxtDocumentosVencidos.Text = _documentos.Count(x => x.Estado == "Vencido").ToString();

        TxtHistorialTotal.Text = _historial.Count.ToString();
        TxtHistorialAprobados.Text = _historial.Count(x => x.Estado == "Aprobado").ToString();
        TxtHistorialPendientes.Text = _historial.Count(x => x.Estado == "Pendiente").ToString();
        TxtHistorialCursos.Text = _historial.Select(x => x.Curso).Distinct().Count().ToString();

        TxtEstadosTotal.Text = _estados.Count.ToString();
        TxtEstadosActivos.Text = _estados.Count(x => x.Estado == "Activo").ToString();
        TxtEstadosSuspendidos.Text = _estados.Count(x => x.Estado == "Suspendido").ToString();
        TxtEstadosRetirados.Text = _estados.Count(x => x.Estado == "Retirado").ToString();

        TxtReportesTotal.Text = _reportes.Count.ToString();
        TxtReportesGenerales.Text = _reportes.Count(x => x.Tipo == "General").ToString();
        TxtReportesAcademicos.Text = _reportes.Count(x => x.Tipo == "Académico").ToString();
        TxtReportesEstado.Text = _reportes.Count(x => x.Tipo == "Estado").ToString();
    }

    private async void BtnGuardarEstudiante_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarTexto(TxtNombres, "Debe ingresar los nombres.")) return;
        if (!ValidarTexto(TxtApellidos, "Debe ingresar los apellidos.")) return;

        // Codigo is whatever the code box holds: the service's next code after a load or clear, or
        // the Automático placeholder if that fetch has not replaced it yet.
        var nuevo = new EstudianteDto
        {
            Codigo = TxtCodigo.Text.Trim(),
            Nombres = TxtNombres.Text.Trim(),
            Apellidos = TxtApellidos.Text.Trim(),
            Sexo = ComboTexto(CmbSexo),
            Curso = TxtCurso.Text.Trim(),
            Tutor = TxtTutor.Text.Trim(),
            Telefono = TxtTelefono.Text.Trim(),
            Direccion = TxtDireccion.Text.Trim(),
            Estado = ComboTexto(CmbEstado)
        };

        if (_estudianteService is not null)
        {
            try
            {
                // Order matters: save, then clear the form (which fetches a fresh code), then
                // reload so grids and counts show the stored data. If saving fails the form keeps
                // its contents for a retry, and the return skips the in-memory add below either
                // way.
                await _estudianteService.GuardarAsync(nuevo);
                await LimpiarFormularioAsync();
                await CargarDatosDesdeBaseAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo guardar el estudiante en PRIBEREN_DB.\n\n" + App.UserSafeError(ex, "Operation"), "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return;
        }

        // On this path the row goes only into the in-memory list, without an EstudianteId, and the
        // next code comes from the codes already in that list.
        _estudiantes.Add(new EstudianteEnterpriseView
        {
            Codigo = nuevo.Codigo,
            Nombres = nuevo.Nombres,
            Apellidos = nuevo.Apellidos,
            Sexo = nuevo.Sexo,
            Curso = nuevo.Curso,
            Tutor = nuevo.Tutor,
            Telefono = nuevo.Telefono,
            Direccion = nuevo.Direccion,
            Estado = nuevo.Estado
        });

        await LimpiarFormularioAsync();
        RefrescarTodo();
    }

    private async void BtnEliminarEstudiante_Click(object sender, RoutedEventArgs e)
    {
        if (DgEstudiantesEnterprise.SelectedItem is not EstudianteEnterpriseView seleccionado)
        {
            MessageBox.Show("Seleccione un estudiante para eliminar.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var respuesta = MessageBox.Show(
            $"¿Deseas eliminar al estudiante {seleccionado.Nombres} {seleccionado.Apellidos}?",
            "PRIBEREN Enterprise",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (respuesta != MessageBoxResult.Yes)
        {
            return;
        }

        // Only rows with a positive EstudianteId are passed to DesactivarAsync; other rows, such
        // as those added in memory without an id, are just removed from the local list. After the
        // service call the whole view is reloaded, so which rows stay visible depends on what the
        // service returns.
        if (_estudianteService is not null && seleccionado.EstudianteId > 0)
        {
            try
            {
                await _estudianteService.DesactivarAsync(seleccionado.EstudianteId);
                await CargarDatosDesdeBaseAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo eliminar el estudiante en PRIBEREN_DB.\n\n" + App.UserSafeError(ex, "Operation"), "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return;
        }

        _estudiantes.Remove(seleccionado);
        RefrescarTodo();
    }

    private async void BtnLimpiarEstudiante_Click(object sender, RoutedEventArgs e)
    {
        await LimpiarFormularioAsync();
    }

    private async Task LimpiarFormularioAsync()
    {
        TxtCodigo.Text = "Automático";
        TxtNombres.Clear();
        TxtApellidos.Clear();
        TxtCurso.Clear();
        TxtTutor.Clear();
        TxtTelefono.Clear();
        TxtDireccion.Clear();
        CmbSexo.SelectedIndex = 0;
        CmbEstado.SelectedIndex = 0;
        // The placeholder set above stays visible while the next code is fetched; an exception
        // from that fetch is not caught here and passes to the caller.
        await PrepararSiguienteCodigoAsync();
    }

    private async Task PrepararSiguienteCodigoAsync()
    {
        if (_estudianteService is not null)
        {
            TxtCodigo.Text = await _estudianteService.ObtenerSiguienteCodigoAsync();
            return;
        }

        // The next code is built from the codes already in the list, using the EST- prefix and a
        // width of 4.
        TxtCodigo.Text = EntityCodeGenerator.NextSequentialCode("EST-", _estudiantes.Select(e => e.Codigo), 4);
    }

    private static void Filtrar<T>(TextBox buscador, DataGrid dataGrid, ObservableCollection<T> lista, Func<T, string> selector)
    {
        var filtro = buscador.Text.Trim();

        // An empty filter rebinds the live collection; otherwise the grid gets a List snapshot, so
        // rows added or removed later stay hidden until the text changes or RefrescarTodo rebinds.
        // Selectors join fields with spaces, so a filter such as "Lopez Activo" can match across
        // the surname and status fields.
        dataGrid.ItemsSource = string.IsNullOrWhiteSpace(filtro)
            ? lista
            : lista.Where(x => selector(x).Contains(filtro, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private void TxtBuscarEstudiante_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Each handler filters only its own grid over its own fields; the student and
        // personal-data grids share _estudiantes but search different field sets.
        Filtrar(TxtBuscarEstudiante, DgEstudiantesEnterprise, _estudiantes,
            x => $"{x.Codigo} {x.Nombres} {x.Apellidos} {x.Sexo} {x.Curso} {x.Tutor} {x.Telefono} {x.Direccion} {x.Estado}");
    }

    private void TxtBuscarDatos_TextChanged(object sender, TextChangedEventArgs e)
    {
        Filtrar(TxtBuscarDatos, DgDatosPersonales, _estudiantes,
            x => $"{x.Codigo} {x.Nombres} {x.Apellidos} {x.Sexo} {x.Telefono} {x.Direccion}");
    }

    private void TxtBuscarTutor_TextChanged(object sender, TextChangedEventArgs e)
    {
        Filtrar(TxtBuscarTutor, DgTutores, _tutores,
            x => $"{x.Codigo} {x.Estudiante} {x.Tutor} {x.Telefono} {x.Estado}");
    }

    private void TxtBuscarDocumento_TextChanged(object sender, TextChangedEventArgs e)
    {
        Filtrar(TxtBuscarDocumento, DgDocumentos, _documentos,
            x => $"{x.Codigo} {x.Estudiante} {x.Documento} {x.Fecha} {x.Estado}");
    }

    private void TxtBuscarHistorial_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Promedio is formatted with the current culture, so a filter on the average must match
        // that number format.
        Filtrar(TxtBuscarHistorial, DgHistorial, _historial,
            x => $"{x.Codigo} {x.Estudiante} {x.Curso} {x.Periodo} {x.Promedio} {x.Estado}");
    }

    private void TxtBuscarEstado_TextChanged(object sender, TextChangedEventArgs e)
    {
        Filtrar(TxtBuscarEstado, DgEstados, _estados,
            x => $"{x.Codigo} {x.NombreCompleto} {x.Curso} {x.Estado} {x.Observacion}");
    }

    private void TxtBuscarReporte_TextChanged(object sender, TextChangedEventArgs e)
    {
        Filtrar(TxtBuscarReporte, DgReportes, _reportes,
            x => $"{x.Codigo} {x.Nombre} {x.Tipo} {x.Fecha} {x.Estado}");
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
