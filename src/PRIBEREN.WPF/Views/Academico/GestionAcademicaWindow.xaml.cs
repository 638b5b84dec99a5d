using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using PRIBEREN.Services;
using PRIBEREN.WPF.Helpers;

namespace PRIBEREN.WPF.Views.Academico;

public partial class GestionAcademicaWindow : Window
{
    /// <summary>
    /// Resolved once per window; every tab reads and writes through this one service.
    /// </summary>
    private readonly GestionAcademicaService _gestionService;
    /// <summary>
    /// Starts empty so code generation and combo lists have something to read before the first load
    /// finishes. It is replaced only when a load succeeds.
    /// </summary>
    private GestionAcademicaDto _datos = new();

    /// <summary>
    /// Parameterless path for XAML and plain construction. GetRequiredService throws if
    /// App.CurrentServices has no GestionAcademicaService registered.
    /// </summary>
    public GestionAcademicaWindow() : this(App.CurrentServices.GetRequiredService<GestionAcademicaService>()) { }

    public GestionAcademicaWindow(GestionAcademicaService gestionService)
    {
        // Checked before InitializeComponent, so a missing service fails before any control is
        // built.
        ArgumentNullException.ThrowIfNull(gestionService);
        InitializeComponent();
        _gestionService = gestionService;

        // All eight grids are display-only. Edits always go through the form fields below each
        // grid.
        foreach (var grid in new[] { DgHorarios, DgAsignaciones, DgCargas, DgPlanes, DgCompetencias, DgIndicadores, DgEvaluaciones, DgEscalas })
            DataGridHelper.ConfigurarSoloLectura(grid);

        // Runs after InitializeComponent because the Limpiar methods select index 0 in combos
        // whose items come from XAML.
        LimpiarHorario();
        LimpiarAsignacion();
        LimpiarCarga();
        LimpiarPlan();
        LimpiarCompetencia();
        LimpiarIndicador();
        LimpiarEvaluacion();
        LimpiarEscala();

        // Subscribed after the initial clearing. Each handler returns early on a null or foreign
        // selection, so clearing a grid never refills the form.
        DgHorarios.SelectionChanged += DgHorarios_SelectionChanged;
        DgAsignaciones.SelectionChanged += DgAsignaciones_SelectionChanged;
        DgCargas.SelectionChanged += DgCargas_SelectionChanged;
        DgPlanes.SelectionChanged += DgPlanes_SelectionChanged;
        DgCompetencias.SelectionChanged += DgCompetencias_SelectionChanged;
        DgIndicadores.SelectionChanged += DgIndicadores_SelectionChanged;
        DgEvaluaciones.SelectionChanged += DgEvaluaciones_SelectionChanged;
        DgEscalas.SelectionChanged += DgEscalas_SelectionChanged;

        // Loading waits for Loaded so the window is on screen before the query runs.
        // CargarDatosDesdeBaseAsync catches its own errors, so nothing escapes this async lambda.
        Loaded += async (_, _) => await CargarDatosDesdeBaseAsync();
    }

    private async Task CargarDatosDesdeBaseAsync()
    {
        try
        {
            // If the query throws, _datos and every ItemsSource keep their previous values.
            _datos = await _gestionService.ObtenerAsync();

            DgHorarios.ItemsSource = _datos.Horarios;
            DgAsignaciones.ItemsSource = _datos.Asignaciones;
            DgCargas.ItemsSource = _datos.Cargas;
            DgPlanes.ItemsSource = _datos.Planes;
            DgCompetencias.ItemsSource = _datos.Competencias;
            DgIndicadores.ItemsSource = _datos.Indicadores;
            DgEvaluaciones.ItemsSource = _datos.Evaluaciones;
            DgEscalas.ItemsSource = _datos.Escalas;

            // Several combos share one list instance. These are editable combos, so the user can
            // also type a value that is not in the list.
            foreach (var combo in new[] { CmbHorarioGrado, CmbAsignacionGrado })
                combo.ItemsSource = _datos.CursosActivos;
            foreach (var combo in new[] { CmbHorarioMateria, CmbAsignacionMateria, CmbCargaMateria, CmbEvaluacionMateria, CmbCompetenciaArea })
                combo.ItemsSource = _datos.MateriasActivas;
            foreach (var combo in new[] { CmbHorarioDocente, CmbAsignacionDocente, CmbCargaDocente })
                combo.ItemsSource = _datos.DocentesActivos;
            foreach (var combo in new[] { CmbAsignacionAno, CmbCargaPeriodo })
                combo.ItemsSource = _datos.PeriodosEscolares;
            // Indicators refer to a competence by name, not by code. This combo therefore lists
            // the names of the competences loaded at this refresh.
            CmbIndicadorCompetencia.ItemsSource = _datos.Competencias.Select(c => c.Nombre).ToList();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"No se pudo cargar Gestión Académica desde PRIBEREN_DB.\n\n{App.UserSafeError(ex, "Operation")}",
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Runs a save or deactivation and then reloads everything, so the grids show what the database
    /// holds. Each caller clears its form inside accion, after the service call, so a failure
    /// leaves the user's input in place. operacion completes the message, e.g. "No se pudo guardar
    /// el horario."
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
    /// Text is passed separately so an editable combo is checked on what the user typed, not on its
    /// selection. Text that is only whitespace counts as empty.
    /// </summary>
    private static bool ValidarTexto(Control control, string texto, string mensaje)
    {
        if (!string.IsNullOrWhiteSpace(texto)) return true;
        MessageBox.Show(mensaje, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        control.Focus();
        return false;
    }

    /// <summary>
    /// Parses with the current culture, the same culture used to format these fields when a row is
    /// selected. For example, "12,50" shown in a comma-decimal culture parses back to 12.5.
    /// </summary>
    private static bool ValidarDecimal(TextBox textBox, string mensaje, out decimal valor)
    {
        if (decimal.TryParse(textBox.Text.Trim(), out valor)) return true;
        MessageBox.Show(mensaje, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        textBox.Focus();
        return false;
    }

    /// <summary>
    /// No focus change, since the missing input is a grid selection.
    /// </summary>
    private static bool ValidarSeleccion(object? seleccion, string mensaje)
    {
        if (seleccion is not null) return true;
        MessageBox.Show(mensaje, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private static bool Confirmar(string mensaje)
        => MessageBox.Show(mensaje, "PRIBEREN Enterprise", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>
    /// Trimmed so values saved from combos carry no surrounding spaces.
    /// </summary>
    private static string Texto(ComboBox combo) => FormHelper.GetComboText(combo).Trim();

    // Los registros que el servicio guarda como configuración necesitan un código propio para volver a encontrarlos.
    private static string CodigoOSiguiente(TextBox codigo, string prefijo, IEnumerable<string> existentes)
        => string.IsNullOrWhiteSpace(codigo.Text)
            ? EntityCodeGenerator.NextSequentialCode(prefijo, existentes, 3)
            : codigo.Text.Trim();

    // Horarios
    private void DgHorarios_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The fixed-choice combos (Dia, Estado) are set through SelectComboText. The data-backed
        // combos are set through Text, so a value absent from the current list still shows.
        if (DgHorarios.SelectedItem is not GestionHorarioDto item) return;
        TxtHorarioCodigo.Text = item.Codigo;
        CmbHorarioGrado.Text = item.Grado;
        CmbHorarioMateria.Text = item.Materia;
        CmbHorarioDocente.Text = item.Docente;
        FormHelper.SelectComboText(CmbHorarioDia, item.Dia);
        TxtHorarioHora.Text = item.Hora;
        TxtHorarioAula.Text = item.Aula;
        FormHelper.SelectComboText(CmbHorarioEstado, item.Estado);
    }

    private async void BtnGuardarHorario_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarTexto(CmbHorarioGrado, CmbHorarioGrado.Text, "Debe indicar el grado y la sección.")) return;
        if (!ValidarTexto(CmbHorarioMateria, CmbHorarioMateria.Text, "Debe indicar la materia.")) return;
        if (!ValidarTexto(TxtHorarioHora, TxtHorarioHora.Text, "Debe indicar la hora.")) return;
        // Codigo stays empty for a new record; this tab generates no code.
        var dto = new GestionHorarioDto
        {
            Codigo = TxtHorarioCodigo.Text.Trim(),
            Grado = Texto(CmbHorarioGrado),
            Materia = Texto(CmbHorarioMateria),
            Docente = Texto(CmbHorarioDocente),
            Dia = Texto(CmbHorarioDia),
            Hora = TxtHorarioHora.Text.Trim(),
            Aula = TxtHorarioAula.Text.Trim(),
            Estado = Texto(CmbHorarioEstado)
        };
        await EjecutarAsync("guardar el horario", async () =>
        {
            await _gestionService.GuardarHorarioAsync(dto);
            LimpiarHorario();
        });
    }

    private async void BtnDesactivarHorario_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarSeleccion(DgHorarios.SelectedItem, "Seleccione un horario para desactivar.")) return;
        var item = (GestionHorarioDto)DgHorarios.SelectedItem;
        if (!Confirmar($"¿Deseas desactivar el horario {item.Codigo}?")) return;
        await EjecutarAsync("desactivar el horario", async () =>
        {
            // Horarios, asignaciones and cargas all use this same call, identified only by the
            // row's code.
            await _gestionService.DesactivarCursoMateriaAsync(item.Codigo);
            LimpiarHorario();
        });
    }

    private void BtnLimpiarHorario_Click(object sender, RoutedEventArgs e) => LimpiarHorario();

    /// <summary>
    /// Also called from the constructor, so this defines the form's defaults: blank text and the
    /// first item of each fixed combo.
    /// </summary>
    private void LimpiarHorario()
    {
        DgHorarios.SelectedItem = null;
        TxtHorarioCodigo.Clear();
        CmbHorarioGrado.Text = string.Empty;
        CmbHorarioMateria.Text = string.Empty;
        CmbHorarioDocente.Text = string.Empty;
        CmbHorarioDia.SelectedIndex = 0;
        TxtHorarioHora.Clear();
        TxtHorarioAula.Clear();
        CmbHorarioEstado.SelectedIndex = 0;
    }

    // Asignación docente
    private void DgAsignaciones_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DgAsignaciones.SelectedItem is not GestionAsignacionDto item) return;
        TxtAsignacionCodigo.Text = item.Codigo;
        CmbAsignacionDocente.Text = item.Docente;
        CmbAsignacionMateria.Text = item.Materia;
        CmbAsignacionGrado.Text = item.Grado;
        CmbAsignacionAno.Text = item.AnoEscolar;
        FormHelper.SelectComboText(CmbAsignacionEstado, item.Estado);
    }

    private async void BtnGuardarAsignacion_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarTexto(CmbAsignacionDocente, CmbAsignacionDocente.Text, "Debe indicar el docente.")) return;
        if (!ValidarTexto(CmbAsignacionMateria, CmbAsignacionMateria.Text, "Debe indicar la materia.")) return;
        if (!ValidarTexto(CmbAsignacionGrado, CmbAsignacionGrado.Text, "Debe indicar el grado y la sección.")) return;
        var dto = new GestionAsignacionDto
        {
            Codigo = TxtAsignacionCodigo.Text.Trim(),
            Docente = Texto(CmbAsignacionDocente),
            Materia = Texto(CmbAsignacionMateria),
            Grado = Texto(CmbAsignacionGrado),
            AnoEscolar = Texto(CmbAsignacionAno),
            Estado = Texto(CmbAsignacionEstado)
        };
        await EjecutarAsync("guardar la asignación", async () =>
        {
            await _gestionService.GuardarAsignacionAsync(dto);
            LimpiarAsignacion();
        });
    }

    private async void BtnDesactivarAsignacion_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarSeleccion(DgAsignaciones.SelectedItem, "Seleccione una asignación para desactivar.")) return;
        var item = (GestionAsignacionDto)DgAsignaciones.SelectedItem;
        if (!Confirmar($"¿Deseas desactivar la asignación {item.Codigo}?")) return;
        await EjecutarAsync("desactivar la asignación", async () =>
        {
            await _gestionService.DesactivarCursoMateriaAsync(item.Codigo);
            LimpiarAsignacion();
        });
    }

    private void BtnLimpiarAsignacion_Click(object sender, RoutedEventArgs e) => LimpiarAsignacion();

    private void LimpiarAsignacion()
    {
        DgAsignaciones.SelectedItem = null;
        TxtAsignacionCodigo.Clear();
        CmbAsignacionDocente.Text = string.Empty;
        CmbAsignacionMateria.Text = string.Empty;
        CmbAsignacionGrado.Text = string.Empty;
        CmbAsignacionAno.Text = string.Empty;
        CmbAsignacionEstado.SelectedIndex = 0;
    }

    // Carga académica
    private void DgCargas_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DgCargas.SelectedItem is not GestionCargaDto item) return;
        TxtCargaCodigo.Text = item.Codigo;
        CmbCargaDocente.Text = item.Docente;
        CmbCargaMateria.Text = item.Materia;
        // Formatted with the current culture to match int.TryParse on save, which uses the same
        // culture.
        TxtCargaHoras.Text = item.HorasSemanales.ToString(CultureInfo.CurrentCulture);
        CmbCargaPeriodo.Text = item.Periodo;
        FormHelper.SelectComboText(CmbCargaEstado, item.Estado);
    }

    private async void BtnGuardarCarga_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarTexto(CmbCargaDocente, CmbCargaDocente.Text, "Debe indicar el docente.")) return;
        if (!ValidarTexto(CmbCargaMateria, CmbCargaMateria.Text, "Debe indicar la materia.")) return;
        // Only whole numbers pass. "2.5" or an empty box shows the message and keeps focus on the
        // hours box.
        if (!int.TryParse(TxtCargaHoras.Text.Trim(), out var horas))
        {
            MessageBox.Show("Debe ingresar las horas semanales válidas.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtCargaHoras.Focus();
            return;
        }
        var dto = new GestionCargaDto
        {
            Codigo = TxtCargaCodigo.Text.Trim(),
            Docente = Texto(CmbCargaDocente),
            Materia = Texto(CmbCargaMateria),
            HorasSemanales = horas,
            Periodo = Texto(CmbCargaPeriodo),
            Estado = Texto(CmbCargaEstado)
        };
        await EjecutarAsync("guardar la carga académica", async () =>
        {
            await _gestionService.GuardarCargaAsync(dto);
            LimpiarCarga();
        });
    }

    private async void BtnDesactivarCarga_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarSeleccion(DgCargas.SelectedItem, "Seleccione una carga académica para desactivar.")) return;
        var item = (GestionCargaDto)DgCargas.SelectedItem;
        if (!Confirmar($"¿Deseas desactivar la carga académica {item.Codigo}?")) return;
        await EjecutarAsync("desactivar la carga académica", async () =>
        {
            await _gestionService.DesactivarCursoMateriaAsync(item.Codigo);
            LimpiarCarga();
        });
    }

    private void BtnLimpiarCarga_Click(object sender, RoutedEventArgs e) => LimpiarCarga();

    private void LimpiarCarga()
    {
        DgCargas.SelectedItem = null;
        TxtCargaCodigo.Clear();
        CmbCargaDocente.Text = string.Empty;
        CmbCargaMateria.Text = string.Empty;
        TxtCargaHoras.Clear();
        CmbCargaPeriodo.Text = string.Empty;
        CmbCargaEstado.SelectedIndex = 0;
    }

    // Planificación
    private void DgPlanes_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DgPlanes.SelectedItem is not GestionPlanificacionDto item) return;
        TxtPlanCodigo.Text = item.Codigo;
        FormHelper.SelectComboText(CmbPlanEstado, item.Estado);
    }

    private async void BtnGuardarPlan_Click(object sender, RoutedEventArgs e)
    {
        // The plan tab has no required fields. A blank code is filled by CodigoOSiguiente from the
        // plan codes loaded at the last refresh.
        var dto = new GestionPlanificacionDto
        {
            Codigo = CodigoOSiguiente(TxtPlanCodigo, "PLA-", _datos.Planes.Select(p => p.Codigo)),
            Estado = Texto(CmbPlanEstado)
        };
        await EjecutarAsync("guardar la planificación", async () =>
        {
            await _gestionService.GuardarPlanAsync(dto);
            LimpiarPlan();
        });
    }

    private async void BtnDesactivarPlan_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarSeleccion(DgPlanes.SelectedItem, "Seleccione una planificación para desactivar.")) return;
        var item = (GestionPlanificacionDto)DgPlanes.SelectedItem;
        if (!Confirmar($"¿Deseas desactivar la planificación {item.Codigo}?")) return;
        await EjecutarAsync("desactivar la planificación", async () =>
        {
            await _gestionService.DesactivarPlanAsync(item.Codigo);
            LimpiarPlan();
        });
    }

    private void BtnLimpiarPlan_Click(object sender, RoutedEventArgs e) => LimpiarPlan();

    private void LimpiarPlan()
    {
        DgPlanes.SelectedItem = null;
        TxtPlanCodigo.Clear();
        CmbPlanEstado.SelectedIndex = 0;
    }

    // Competencias
    private void DgCompetencias_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DgCompetencias.SelectedItem is not GestionCompetenciaDto item) return;
        TxtCompetenciaCodigo.Text = item.Codigo;
        TxtCompetenciaNombre.Text = item.Nombre;
        FormHelper.SelectComboText(CmbCompetenciaTipo, item.Tipo);
        CmbCompetenciaArea.Text = item.Area;
        FormHelper.SelectComboText(CmbCompetenciaEstado, item.Estado);
    }

    private async void BtnGuardarCompetencia_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarTexto(TxtCompetenciaNombre, TxtCompetenciaNombre.Text, "Debe ingresar el nombre de la competencia.")) return;
        var dto = new GestionCompetenciaDto
        {
            Codigo = CodigoOSiguiente(TxtCompetenciaCodigo, "COM-", _datos.Competencias.Select(c => c.Codigo)),
            Nombre = TxtCompetenciaNombre.Text.Trim(),
            Tipo = Texto(CmbCompetenciaTipo),
            Area = Texto(CmbCompetenciaArea),
            Estado = Texto(CmbCompetenciaEstado)
        };
        await EjecutarAsync("guardar la competencia", async () =>
        {
            await _gestionService.GuardarCompetenciaAsync(dto);
            LimpiarCompetencia();
        });
    }

    private async void BtnDesactivarCompetencia_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarSeleccion(DgCompetencias.SelectedItem, "Seleccione una competencia para desactivar.")) return;
        var item = (GestionCompetenciaDto)DgCompetencias.SelectedItem;
        if (!Confirmar($"¿Deseas desactivar la competencia {item.Codigo}?")) return;
        await EjecutarAsync("desactivar la competencia", async () =>
        {
            await _gestionService.DesactivarCompetenciaAsync(item.Codigo);
            LimpiarCompetencia();
        });
    }

    private void BtnLimpiarCompetencia_Click(object sender, RoutedEventArgs e) => LimpiarCompetencia();

    private void LimpiarCompetencia()
    {
        DgCompetencias.SelectedItem = null;
        TxtCompetenciaCodigo.Clear();
        TxtCompetenciaNombre.Clear();
        CmbCompetenciaTipo.SelectedIndex = 0;
        CmbCompetenciaArea.Text = string.Empty;
        CmbCompetenciaEstado.SelectedIndex = 0;
    }

    // Indicadores de logro
    private void DgIndicadores_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DgIndicadores.SelectedItem is not GestionIndicadorDto item) return;
        TxtIndicadorCodigo.Text = item.Codigo;
        CmbIndicadorCompetencia.Text = item.Competencia;
        TxtIndicadorDescripcion.Text = item.Descripcion;
        FormHelper.SelectComboText(CmbIndicadorNivel, item.NivelLogro);
        FormHelper.SelectComboText(CmbIndicadorEstado, item.Estado);
    }

    private async void BtnGuardarIndicador_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarTexto(CmbIndicadorCompetencia, CmbIndicadorCompetencia.Text, "Debe indicar la competencia.")) return;
        if (!ValidarTexto(TxtIndicadorDescripcion, TxtIndicadorDescripcion.Text, "Debe ingresar la descripción del indicador.")) return;
        var dto = new GestionIndicadorDto
        {
            Codigo = CodigoOSiguiente(TxtIndicadorCodigo, "IND-", _datos.Indicadores.Select(i => i.Codigo)),
            Competencia = Texto(CmbIndicadorCompetencia),
            Descripcion = TxtIndicadorDescripcion.Text.Trim(),
            NivelLogro = Texto(CmbIndicadorNivel),
            Estado = Texto(CmbIndicadorEstado)
        };
        await EjecutarAsync("guardar el indicador", async () =>
        {
            await _gestionService.GuardarIndicadorAsync(dto);
            LimpiarIndicador();
        });
    }

    private async void BtnDesactivarIndicador_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarSeleccion(DgIndicadores.SelectedItem, "Seleccione un indicador para desactivar.")) return;
        var item = (GestionIndicadorDto)DgIndicadores.SelectedItem;
        if (!Confirmar($"¿Deseas desactivar el indicador {item.Codigo}?")) return;
        await EjecutarAsync("desactivar el indicador", async () =>
        {
            await _gestionService.DesactivarIndicadorAsync(item.Codigo);
            LimpiarIndicador();
        });
    }

    private void BtnLimpiarIndicador_Click(object sender, RoutedEventArgs e) => LimpiarIndicador();

    private void LimpiarIndicador()
    {
        DgIndicadores.SelectedItem = null;
        TxtIndicadorCodigo.Clear();
        CmbIndicadorCompetencia.Text = string.Empty;
        TxtIndicadorDescripcion.Clear();
        CmbIndicadorNivel.SelectedIndex = 0;
        CmbIndicadorEstado.SelectedIndex = 0;
    }

    // Evaluaciones
    private void DgEvaluaciones_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DgEvaluaciones.SelectedItem is not GestionEvaluacionDto item) return;
        TxtEvaluacionCodigo.Text = item.Codigo;
        TxtEvaluacionTitulo.Text = item.Titulo;
        CmbEvaluacionMateria.Text = item.Materia;
        DpEvaluacionFecha.SelectedDate = item.Fecha;
        // "0.00" always shows two decimals, e.g. 20 becomes "20.00" in a dot-decimal culture.
        // ValidarDecimal reads it back with the same culture.
        TxtEvaluacionValor.Text = item.Valor.ToString("0.00", CultureInfo.CurrentCulture);
        FormHelper.SelectComboText(CmbEvaluacionEstado, item.Estado);
    }

    private async void BtnGuardarEvaluacion_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarTexto(TxtEvaluacionTitulo, TxtEvaluacionTitulo.Text, "Debe ingresar el título de la evaluación.")) return;
        if (!ValidarTexto(CmbEvaluacionMateria, CmbEvaluacionMateria.Text, "Debe indicar la materia.")) return;
        if (!ValidarDecimal(TxtEvaluacionValor, "Debe ingresar un valor válido.", out var valor)) return;
        var dto = new GestionEvaluacionDto
        {
            Codigo = TxtEvaluacionCodigo.Text.Trim(),
            Titulo = TxtEvaluacionTitulo.Text.Trim(),
            Materia = Texto(CmbEvaluacionMateria),
            Fecha = DpEvaluacionFecha.SelectedDate ?? DateTime.Today,
            Valor = valor,
            Estado = Texto(CmbEvaluacionEstado)
        };
        await EjecutarAsync("guardar la evaluación", async () =>
        {
            await _gestionService.GuardarEvaluacionAsync(dto);
            LimpiarEvaluacion();
        });
    }

    private async void BtnDesactivarEvaluacion_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarSeleccion(DgEvaluaciones.SelectedItem, "Seleccione una evaluación para desactivar.")) return;
        var item = (GestionEvaluacionDto)DgEvaluaciones.SelectedItem;
        if (!Confirmar($"¿Deseas desactivar la evaluación {item.Codigo}?")) return;
        await EjecutarAsync("desactivar la evaluación", async () =>
        {
            await _gestionService.DesactivarEvaluacionAsync(item.Codigo);
            LimpiarEvaluacion();
        });
    }

    private void BtnLimpiarEvaluacion_Click(object sender, RoutedEventArgs e) => LimpiarEvaluacion();

    private void LimpiarEvaluacion()
    {
        DgEvaluaciones.SelectedItem = null;
        TxtEvaluacionCodigo.Clear();
        TxtEvaluacionTitulo.Clear();
        CmbEvaluacionMateria.Text = string.Empty;
        // Reset to today rather than left blank, matching the fallback used on save.
        DpEvaluacionFecha.SelectedDate = DateTime.Today;
        TxtEvaluacionValor.Clear();
        CmbEvaluacionEstado.SelectedIndex = 0;
    }

    // Escalas
    private void DgEscalas_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DgEscalas.SelectedItem is not GestionEscalaDto item) return;
        TxtEscalaCodigo.Text = item.Codigo;
        TxtEscalaLiteral.Text = item.Literal;
        // Both bounds use the same two-decimal, current-culture format as evaluation values, so
        // ValidarDecimal parses them back unchanged.
        TxtEscalaDesde.Text = item.Desde.ToString("0.00", CultureInfo.CurrentCulture);
        TxtEscalaHasta.Text = item.Hasta.ToString("0.00", CultureInfo.CurrentCulture);
        FormHelper.SelectComboText(CmbEscalaResultado, item.Resultado);
        FormHelper.SelectComboText(CmbEscalaEstado, item.Estado);
    }

    private async void BtnGuardarEscala_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarTexto(TxtEscalaLiteral, TxtEscalaLiteral.Text, "Debe ingresar el literal de la escala.")) return;
        if (!ValidarDecimal(TxtEscalaDesde, "Debe ingresar un valor inicial válido.", out var desde)) return;
        if (!ValidarDecimal(TxtEscalaHasta, "Debe ingresar un valor final válido.", out var hasta)) return;
        var dto = new GestionEscalaDto
        {
            Codigo = TxtEscalaCodigo.Text.Trim(),
            Literal = TxtEscalaLiteral.Text.Trim(),
            Desde = desde,
            Hasta = hasta,
            Resultado = Texto(CmbEscalaResultado),
            Estado = Texto(CmbEscalaEstado)
        };
        await EjecutarAsync("guardar la escala", async () =>
        {
            await _gestionService.GuardarEscalaAsync(dto);
            LimpiarEscala();
        });
    }

    private async void BtnDesactivarEscala_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarSeleccion(DgEscalas.SelectedItem, "Seleccione una escala para desactivar.")) return;
        var item = (GestionEscalaDto)DgEscalas.SelectedItem;
        if (!Confirmar($"¿Deseas desactivar la escala {item.Codigo}?")) return;
        await EjecutarAsync("desactivar la escala", async () =>
        {
            await _gestionService.DesactivarEscalaAsync(item.Codigo);
            LimpiarEscala();
        });
    }

    private void BtnLimpiarEscala_Click(object sender, RoutedEventArgs e) => LimpiarEscala();

    private void LimpiarEscala()
    {
        DgEscalas.SelectedItem = null;
        TxtEscalaCodigo.Clear();
        TxtEscalaLiteral.Clear();
        TxtEscalaDesde.Clear();
        TxtEscalaHasta.Clear();
        CmbEscalaResultado.SelectedIndex = 0;
        CmbEscalaEstado.SelectedIndex = 0;
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();
}
