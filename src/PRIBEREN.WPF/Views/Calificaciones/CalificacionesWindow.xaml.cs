/*
 * Drives a WPF window for managing grades: grade records, evaluations, competencies with their
 * indicators, grading scales, and report cards and history derived from the records. On Loaded it
 * fetches everything from CalificacionService, maps the results into observable item collections,
 * fills the editable option combos and binds every grid through RefrescarTodo, which also
 * recomputes averages, rebuilds report cards and updates the metric counters. Each tab follows the
 * same cycle. Selecting a grid row copies it into the form, Guardar validates and sends a DTO
 * carrying the row's ID, and Eliminar asks for confirmation and then deletes by ID. After any
 * successful write the form is cleared and the whole data set is reloaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PRIBEREN.Services;
using PRIBEREN.WPF.Helpers;
using Microsoft.Extensions.DependencyInjection;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;

namespace PRIBEREN.WPF.Views.Calificaciones
{
	public partial class CalificacionesWindow : Window
	{
		/// <summary>
		/// Every load, save and delete goes through this service; it is set once in the constructor
		/// and never replaced.
		/// </summary>
		private readonly CalificacionService _calificacionService;

		/// <summary>
		/// Parameterless entry point that resolves the service from the application's service
		/// provider. GetRequiredService throws if the service was never registered, so the null
		/// check in the other constructor only matters when that constructor is called directly.
		/// </summary>
		public CalificacionesWindow()
			: this(App.CurrentServices.GetRequiredService<CalificacionService>())
		{
		}

		/// <summary>
		/// These collections are replaced with new instances on every load rather than edited in
		/// place. That is why RefrescarTodo reassigns each grid's ItemsSource afterwards, and why
		/// selections are matched by ID rather than by object reference.
		/// </summary>
		private ObservableCollection<CalificacionEnterpriseItem> _registros =
			new ObservableCollection<CalificacionEnterpriseItem>();
		private ObservableCollection<EvaluacionCalificacionItem> _evaluaciones =
			new ObservableCollection<EvaluacionCalificacionItem>();
		private ObservableCollection<CompetenciaCalificacionItem> _competencias =
			new ObservableCollection<CompetenciaCalificacionItem>();
		private ObservableCollection<IndicadorCalificacionItem> _indicadores =
			new ObservableCollection<IndicadorCalificacionItem>();
		private ObservableCollection<EscalaCalificacionEnterpriseItem> _escalas =
			new ObservableCollection<EscalaCalificacionEnterpriseItem>();
		private ObservableCollection<BoletinCalificacionItem> _boletines =
			new ObservableCollection<BoletinCalificacionItem>();
		/// <summary>
		/// The next three lists are the choices offered by the editable combos. They are filled by
		/// NormalizarOpciones, so they hold no blanks and no case-insensitive duplicates.
		/// </summary>
		private List<string> _estudiantesActivos = new List<string>();
		private List<string> _cursosActivos = new List<string>();
		private List<string> _materiasActivas = new List<string>();

		public CalificacionesWindow(CalificacionService calificacionService)
		{
			// Fails fast with a readable message instead of letting the first button click throw a
			// NullReferenceException.
			_calificacionService = calificacionService
				?? throw new InvalidOperationException("El servicio de Calificaciones no está disponible.");

			// InitializeComponent must run first, because it creates the named grids and combos
			// that the following setup steps touch.
			InitializeComponent();
			ConfigurarDataGrids();
			PrepararFormulario();
			ConectarSelecciones();
			// Data is fetched once the window is loaded, not in the constructor, so the window can
			// appear before the awaited service call completes. The handler is an async lambda,
			// and CargarDatosDesdeBaseAsync catches its own exceptions.
			Loaded += async (_, _) => await CargarDatosDesdeBaseAsync();
		}

		/// <summary>
		/// Applies the same read-only grid setup to all seven grids, including the two (boletines
		/// and historial) that no edit handler writes to.
		/// </summary>
		private void ConfigurarDataGrids()
		{
			DataGridHelper.ConfigurarSoloLectura(DgRegistro);
			DataGridHelper.ConfigurarSoloLectura(DgEvaluaciones);
			DataGridHelper.ConfigurarSoloLectura(DgCompetencias);
			DataGridHelper.ConfigurarSoloLectura(DgIndicadores);
			DataGridHelper.ConfigurarSoloLectura(DgEscalas);
			DataGridHelper.ConfigurarSoloLectura(DgBoletines);
			DataGridHelper.ConfigurarSoloLectura(DgHistorial);
		}

		/// <summary>
		/// Puts every fixed-choice combo on its first entry and the evaluation date on today. The
		/// Limpiar handlers later restore these same defaults.
		/// </summary>
		private void PrepararFormulario()
		{
			CmbEvaluacionEstado.SelectedIndex = 0;
			CmbCompetenciaTipo.SelectedIndex = 0;
			CmbCompetenciaEstado.SelectedIndex = 0;
			CmbIndicadorNivel.SelectedIndex = 0;
			CmbEscalaResultado.SelectedIndex = 0;
			CmbEscalaEstado.SelectedIndex = 0;
			DpEvaluacionFecha.SelectedDate = DateTime.Today;
		}

		/// <summary>
		/// Only the five editable grids get selection handlers; the report-card and history grids
		/// have no form behind them.
		/// </summary>
		private void ConectarSelecciones()
		{
			DgRegistro.SelectionChanged += DgRegistro_SelectionChanged;
			DgEvaluaciones.SelectionChanged += DgEvaluaciones_SelectionChanged;
			DgCompetencias.SelectionChanged += DgCompetencias_SelectionChanged;
			DgIndicadores.SelectionChanged += DgIndicadores_SelectionChanged;
			DgEscalas.SelectionChanged += DgEscalas_SelectionChanged;
		}

		/// <summary>
		/// Reloads the full state in this order: map the service results into item collections,
		/// rebuild the combo options while keeping what the user typed, rebind the competency
		/// picker by ID, then refresh grids and metrics. Any exception leaves the previous
		/// collections and bindings in place and only shows a warning.
		/// </summary>
		private async Task CargarDatosDesdeBaseAsync()
		{
			try
			{
				var datos = await _calificacionService.ObtenerAsync();

				_registros = new ObservableCollection<CalificacionEnterpriseItem>(
					datos.Registros.Select(x => new CalificacionEnterpriseItem
					{
						CalificacionId = x.CalificacionId,
						Codigo = x.Codigo,
						Estudiante = x.Estudiante,
						Curso = x.Curso,
						Materia = x.Materia,
						Tareas = x.Tareas,
						Practicas = x.Practicas,
						Examen = x.Examen,
						Promedio = x.Promedio,
						Estado = x.Estado
					}));

				_evaluaciones = new ObservableCollection<EvaluacionCalificacionItem>(
					datos.Evaluaciones.Select(x => new EvaluacionCalificacionItem
					{
						EvaluacionId = x.EvaluacionId,
						Codigo = x.Codigo,
						Titulo = x.Titulo,
						Materia = x.Materia,
						Valor = x.Valor,
						Fecha = x.Fecha,
						Estado = x.Estado
					}));

				_competencias = new ObservableCollection<CompetenciaCalificacionItem>(
					datos.Competencias.Select(x => new CompetenciaCalificacionItem
					{
						CompetenciaId = x.CompetenciaId,
						Codigo = x.Codigo,
						Nombre = x.Nombre,
						Tipo = x.Tipo,
						Area = x.Area,
						Estado = x.Estado
					}));

				_indicadores = new ObservableCollection<IndicadorCalificacionItem>(
					datos.Indicadores.Select(x => new IndicadorCalificacionItem
					{
						IndicadorId = x.IndicadorId,
						Codigo = x.Codigo,
						CompetenciaId = x.CompetenciaId,
						CompetenciaCodigo = x.CompetenciaCodigo,
						Competencia = x.Competencia,
						Descripcion = x.Descripcion,
						Nivel = x.Nivel
					}));

				_escalas = new ObservableCollection<EscalaCalificacionEnterpriseItem>(
					datos.Escalas.Select(x => new EscalaCalificacionEnterpriseItem
					{
						EscalaId = x.EscalaId,
						Codigo = x.Codigo,
						Literal = x.Literal,
						Desde = x.Desde,
						Hasta = x.Hasta,
						Resultado = x.Resultado,
						Estado = x.Estado
					}));

				// Option lists are cleaned before binding. CargarOpcionesRelacionadas has to run
				// after them, and ActualizarComboCompetencias after the _competencias rebuild,
				// because both read the new instances.
				_estudiantesActivos = NormalizarOpciones(datos.EstudiantesActivos);
				_cursosActivos = NormalizarOpciones(datos.CursosActivos);
				_materiasActivas = NormalizarOpciones(datos.MateriasActivas);
				CargarOpcionesRelacionadas();
				ActualizarComboCompetencias();

				RefrescarTodo();
			}
			catch (Exception ex)
			{
				MessageBox.Show(
					"No se pudieron cargar los datos de Calificaciones desde PRIBEREN_DB.\n\n" +
					App.UserSafeError(ex, "Operation"),
					"PRIBEREN Enterprise",
					MessageBoxButton.OK,
					MessageBoxImage.Warning);
			}
		}

		/// <summary>
		/// Keeps the indicator form's competency choice across reloads. It captures the current
		/// selection's ID (0 when nothing is selected) and rebinds the combo to the new collection.
		/// It then reselects the item with that ID and, when none matches, falls back to the first
		/// competency, or to none if the list is empty.
		/// </summary>
		private void ActualizarComboCompetencias()
		{
			var selectedId = CmbIndicadorCompetencia.SelectedItem is CompetenciaCalificacionItem seleccionada
				? seleccionada.CompetenciaId
				: 0;

			CmbIndicadorCompetencia.ItemsSource = _competencias;
			CmbIndicadorCompetencia.SelectedItem = _competencias.FirstOrDefault(x => x.CompetenciaId == selectedId);
			if (CmbIndicadorCompetencia.SelectedItem == null && CmbIndicadorCompetencia.Items.Count > 0)
				CmbIndicadorCompetencia.SelectedIndex = 0;
		}

		/// <summary>
		/// Builds report cards locally from the grade records, one per distinct Estudiante and
		/// Curso pair (compared case-sensitively). For example, Ana in 5A with record averages 80
		/// and 91.5 yields a card with Promedio 85.75. Codes come from each group's position, in
		/// the order each pair first appears, so a card's code can change after records are added
		/// or removed.
		/// </summary>
		private void CrearBoletinesDesdeRegistros()
		{
			_boletines = new ObservableCollection<BoletinCalificacionItem>(
				_registros
					.GroupBy(x => new { x.Estudiante, x.Curso })
					.Select((grupo, index) => new BoletinCalificacionItem
					{
						Codigo = $"BOL-{index + 1:0000}",
						Estudiante = grupo.Key.Estudiante,
						Curso = grupo.Key.Curso,
						Periodo = "Período Actual",
						Promedio = decimal.Round(grupo.Average(x => x.Promedio), 2),
						Estado = "Emitido"
					}));
		}

		/// <summary>
		/// Reads a combo's value, preferring the typed or displayed Text, then the Content of a
		/// selected ComboBoxItem, then the selected object's ToString(). Returns an empty string
		/// when all three are blank or null.
		/// </summary>
		private static string ComboTexto(ComboBox combo)
		{
			if (!string.IsNullOrWhiteSpace(combo.Text))
				return combo.Text.Trim();

			if (combo.SelectedItem is ComboBoxItem item)
				return item.Content?.ToString()?.Trim() ?? string.Empty;

			return combo.SelectedItem?.ToString()?.Trim() ?? string.Empty;
		}

		/// <summary>
		/// Selects the ComboBoxItem whose content equals the text, ignoring case. Unknown text, for
		/// example a state value the combo does not list, falls back to the first entry, or to no
		/// selection when the combo is empty.
		/// </summary>
		private static void SeleccionarComboPorTexto(ComboBox combo, string texto)
		{
			foreach (var item in combo.Items.OfType<ComboBoxItem>())
			{
				if (string.Equals(item.Content?.ToString(), texto, StringComparison.OrdinalIgnoreCase))
				{
					combo.SelectedItem = item;
					return;
				}
			}

			combo.SelectedIndex = combo.Items.Count > 0 ? 0 : -1;
		}

		/// <summary>
		/// Treats whitespace-only input as missing. On failure it warns and moves focus to the
		/// field so the user lands on it, and the caller must stop when it gets false.
		/// </summary>
		private static bool ValidarTexto(TextBox textBox, string mensaje)
		{
			if (!string.IsNullOrWhiteSpace(textBox.Text))
				return true;

			MessageBox.Show(mensaje, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
			textBox.Focus();
			return false;
		}

		/// <summary>
		/// Same check for editable combos, based on Text. An item picked from the list also counts,
		/// because its text shows in the combo.
		/// </summary>
		private static bool ValidarTexto(ComboBox comboBox, string mensaje)
		{
			if (!string.IsNullOrWhiteSpace(comboBox.Text))
				return true;

			MessageBox.Show(mensaje, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
			comboBox.Focus();
			return false;
		}

		/// <summary>
		/// Drops null and blank entries, removes case-insensitive duplicates (the first spelling
		/// wins) and sorts. For example, "Luis", "", "ana", "Ana" becomes "ana", "Luis".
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
		/// Replacing ItemsSource on an editable combo can change its selection and therefore its
		/// Text. The current texts are saved first and written back afterwards, so a reload does
		/// not wipe what the user had entered.
		/// </summary>
		private void CargarOpcionesRelacionadas()
		{
			var estudiante = CmbRegistroEstudiante.Text;
			var curso = CmbRegistroCurso.Text;
			var materiaRegistro = CmbRegistroMateria.Text;
			var materiaEvaluacion = CmbEvaluacionMateria.Text;
			var areaCompetencia = CmbCompetenciaArea.Text;

			CmbRegistroEstudiante.ItemsSource = _estudiantesActivos;
			CmbRegistroCurso.ItemsSource = _cursosActivos;
			CmbRegistroMateria.ItemsSource = _materiasActivas;
			CmbEvaluacionMateria.ItemsSource = _materiasActivas;
			CmbCompetenciaArea.ItemsSource = _materiasActivas;

			CmbRegistroEstudiante.Text = estudiante;
			CmbRegistroCurso.Text = curso;
			CmbRegistroMateria.Text = materiaRegistro;
			CmbEvaluacionMateria.Text = materiaEvaluacion;
			CmbCompetenciaArea.Text = areaCompetencia;
		}

		/// <summary>
		/// Parses with the current culture and NumberStyles.Number, which accepts a sign, decimal
		/// point and group separators but no currency symbol. No range is enforced here. The
		/// SelectionChanged handlers format with the same culture, so values copied from a row
		/// parse back the same way.
		/// </summary>
		private static bool ValidarDecimal(TextBox textBox, string mensaje, out decimal valor)
		{
			if (decimal.TryParse(
				textBox.Text.Trim(),
				NumberStyles.Number,
				CultureInfo.CurrentCulture,
				out valor))
				return true;

			MessageBox.Show(mensaje, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
			textBox.Focus();
			return false;
		}

		/// <summary>
		/// Returns true only when the user explicitly answers Yes; closing the dialog counts as No.
		/// </summary>
		private static bool ConfirmarEliminacion(string elemento)
		{
			return MessageBox.Show(
				$"¿Confirma que desea eliminar {elemento}?",
				"PRIBEREN Enterprise",
				MessageBoxButton.YesNo,
				MessageBoxImage.Warning)
				== MessageBoxResult.Yes;
		}

		/// <summary>
		/// Overwrites each loaded Promedio and Estado with an equal-weight mean of the three marks,
		/// rounded to two places with decimal.Round's default to-even rule. For example, 85, 90 and
		/// 78 give 253 / 3 = 84.333..., stored as 84.33 and marked Aprobado. Exactly 70 also
		/// passes.
		/// </summary>
		private void CalcularPromedios()
		{
			foreach (var item in _registros)
			{
				item.Promedio = decimal.Round((item.Tareas + item.Practicas + item.Examen) / 3m, 2);
				item.Estado = item.Promedio >= 70m ? "Aprobado" : "Reprobado";
			}
		}

		/// <summary>
		/// Averages must be recalculated before report cards are built, because cards average the
		/// recalculated Promedio values. Rebinding resets any grid that a search had narrowed back
		/// to its full collection.
		/// </summary>
		private void RefrescarTodo()
		{
			CalcularPromedios();
			CrearBoletinesDesdeRegistros();

			DgRegistro.ItemsSource = _registros;
			DgEvaluaciones.ItemsSource = _evaluaciones;
			DgCompetencias.ItemsSource = _competencias;
			DgIndicadores.ItemsSource = _indicadores;
			DgEscalas.ItemsSource = _escalas;
			DgBoletines.ItemsSource = _boletines;
			// The history grid shows the same record collection as the registration grid.
			DgHistorial.ItemsSource = _registros;

			ActualizarMetricas();
		}

		/// <summary>
		/// Counters compare exact, case-sensitive state strings, so a value stored with different
		/// casing or accents is not counted in any bucket.
		/// </summary>
		private void ActualizarMetricas()
		{
			TxtRegistroTotal.Text = _registros.Count.ToString(CultureInfo.CurrentCulture);
			// Average throws on an empty sequence, so an empty list shows a fixed "0.00" instead.
			TxtRegistroPromedio.Text = _registros.Count == 0
				? "0.00"
				: _registros.Average(x => x.Promedio).ToString("N2", CultureInfo.CurrentCulture);
			TxtRegistroAprobados.Text = _registros.Count(x => x.Estado == "Aprobado").ToString(CultureInfo.CurrentCulture);
			TxtRegistroReprobados.Text = _registros.Count(x => x.Estado == "Reprobado").ToString(CultureInfo.CurrentCulture);

			TxtEvaluacionesTotal.Text = _evaluaciones.Count.ToString(CultureInfo.CurrentCulture);
			TxtEvaluacionesPublicadas.Text = _evaluaciones.Count(x => x.Estado == "Publicada").ToString(CultureInfo.CurrentCulture);
			TxtEvaluacionesBorradores.Text = _evaluaciones.Count(x => x.Estado == "Borrador").ToString(CultureInfo.CurrentCulture);
			// Sums the evaluation values and shows them with no decimals, so 33.5 + 33.5 + 33
			// reads as 100.
			TxtEvaluacionesValor.Text = _evaluaciones.Sum(x => x.Valor).ToString("N0", CultureInfo.CurrentCulture);

			TxtCompetenciasTotal.Text = _competencias.Count.ToString(CultureInfo.CurrentCulture);
			TxtCompetenciasFundamentales.Text = _competencias.Count(x => x.Tipo == "Fundamental").ToString(CultureInfo.CurrentCulture);
			TxtCompetenciasEspecificas.Text = _competencias.Count(x => x.Tipo == "Específica").ToString(CultureInfo.CurrentCulture);
			TxtCompetenciasActivas.Text = _competencias.Count(x => x.Estado == "Activa").ToString(CultureInfo.CurrentCulture);

			TxtIndicadoresTotal.Text = _indicadores.Count.ToString(CultureInfo.CurrentCulture);
			TxtIndicadoresLogrados.Text = _indicadores.Count(x => x.Nivel == "Logrado").ToString(CultureInfo.CurrentCulture);
			TxtIndicadoresProceso.Text = _indicadores.Count(x => x.Nivel == "En Proceso").ToString(CultureInfo.CurrentCulture);
			TxtIndicadoresIniciales.Text = _indicadores.Count(x => x.Nivel == "Inicial").ToString(CultureInfo.CurrentCulture);

			TxtEscalasTotal.Text = _escalas.Count.ToString(CultureInfo.CurrentCulture);
			TxtEscalasAprobatorias.Text = _escalas.Count(x => x.Resultado == "Aprobado").ToString(CultureInfo.CurrentCulture);
			TxtEscalasReprobatorias.Text = _escalas.Count(x => x.Resultado == "Reprobado").ToString(CultureInfo.CurrentCulture);
			TxtEscalasActivas.Text = _escalas.Count(x => x.Estado == "Activa").ToString(CultureInfo.CurrentCulture);

			TxtBoletinesTotal.Text = _boletines.Count.ToString(CultureInfo.CurrentCulture);
			TxtBoletinesEmitidos.Text = _boletines.Count(x => x.Estado == "Emitido").ToString(CultureInfo.CurrentCulture);
			TxtBoletinesPendientes.Text = _boletines.Count(x => x.Estado == "Pendiente").ToString(CultureInfo.CurrentCulture);
			TxtBoletinesPromedio.Text = _boletines.Count == 0
				? "0.00"
				: _boletines.Average(x => x.Promedio).ToString("N2", CultureInfo.CurrentCulture);

			TxtHistorialTotal.Text = _registros.Count.ToString(CultureInfo.CurrentCulture);
			TxtHistorialAprobados.Text = _registros.Count(x => x.Estado == "Aprobado").ToString(CultureInfo.CurrentCulture);
			TxtHistorialReprobados.Text = _registros.Count(x => x.Estado == "Reprobado").ToString(CultureInfo.CurrentCulture);
			// Distinct uses the default case-sensitive comparer, so "Matemática" and "matemática"
			// count as two subjects.
			TxtHistorialMaterias.Text = _registros.Select(x => x.Materia).Distinct().Count().ToString(CultureInfo.CurrentCulture);
		}

		// =========================
		// REGISTRO
		// =========================
		private async void BtnGuardarRegistro_Click(object sender, RoutedEventArgs e)
		{
			// Validation stops at the first failing field. Only the three marks are parsed as
			// numbers, and they are not range-checked here.
			if (!ValidarTexto(CmbRegistroEstudiante, "Seleccione o escriba un estudiante activo.")) return;
			if (!ValidarTexto(CmbRegistroCurso, "Seleccione o escriba un curso activo.")) return;
			if (!ValidarTexto(CmbRegistroMateria, "Seleccione o escriba una materia activa.")) return;
			if (!ValidarDecimal(TxtRegistroTareas, "Debe ingresar una nota válida para tareas.", out var tareas)) return;
			if (!ValidarDecimal(TxtRegistroPracticas, "Debe ingresar una nota válida para prácticas.", out var practicas)) return;
			if (!ValidarDecimal(TxtRegistroExamen, "Debe ingresar una nota válida para examen.", out var examen)) return;

			// Captured before the awaited save, so the ID sent is that of the row selected when
			// Guardar was pressed. With no selection the ID sent is 0.
			var calificacionSeleccionada = DgRegistro.SelectedItem as CalificacionEnterpriseItem;

			try
			{
				// The student is read from Text, while course and subject go through ComboTexto.
				// Both paths end up with the trimmed typed text when the combo has any.
				await _calificacionService.GuardarCalificacionAsync(new CalificacionRegistroDto
				{
					CalificacionId = calificacionSeleccionada?.CalificacionId ?? 0,
					Estudiante = CmbRegistroEstudiante.Text.Trim(),
					Curso = ComboTexto(CmbRegistroCurso),
					Materia = ComboTexto(CmbRegistroMateria),
					Tareas = tareas,
					Practicas = practicas,
					Examen = examen
				});
			}
			catch (Exception ex)
			{
				MessageBox.Show(
					"No se pudo guardar la calificación en PRIBEREN_DB.\n\n" +
					App.UserSafeError(ex, "Operation"),
					"PRIBEREN Enterprise",
					MessageBoxButton.OK,
					MessageBoxImage.Warning);
				return;
			}

			// The form is cleared and the selection dropped before reloading, so the new
			// collections do not fill the form with a stale row. This step only runs after a
			// successful save.
			BtnLimpiarRegistro_Click(sender, e);
			await CargarDatosDesdeBaseAsync();
		}

		/// <summary>
		/// Purely local: it recomputes averages, report cards and metrics from the records in
		/// memory and writes nothing back through the service.
		/// </summary>
		private void BtnRecalcularRegistro_Click(object sender, RoutedEventArgs e)
		{
			RefrescarTodo();
			MessageBox.Show("Promedios visuales recalculados correctamente.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Information);
		}

		/// <summary>
		/// Setting SelectedItem to null raises SelectionChanged, but the handler ignores a null
		/// selection, so clearing the fields here is what actually empties the form.
		/// </summary>
		private void BtnLimpiarRegistro_Click(object sender, RoutedEventArgs e)
		{
			DgRegistro.SelectedItem = null;
			CmbRegistroEstudiante.Text = string.Empty;
			TxtRegistroTareas.Clear();
			TxtRegistroPracticas.Clear();
			TxtRegistroExamen.Clear();
			CmbRegistroCurso.Text = string.Empty;
			CmbRegistroMateria.Text = string.Empty;
		}

		private async void BtnEliminarRegistro_Click(object sender, RoutedEventArgs e)
		{
			// Deleting needs a real row, and the pattern match also rejects a null selection.
			if (DgRegistro.SelectedItem is not CalificacionEnterpriseItem seleccionado)
			{
				MessageBox.Show("Seleccione una calificación para eliminar.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

			if (!ConfirmarEliminacion("la calificación seleccionada"))
				return;

			try
			{
				// Deletes by the ID held in the grid item. The local collections are not touched;
				// the reload below is what removes the row from view.
				await _calificacionService.EliminarCalificacionAsync(seleccionado.CalificacionId);
			}
			catch (Exception ex)
			{
				MessageBox.Show(
					"No se pudo eliminar la calificación en PRIBEREN_DB.\n\n" +
					App.UserSafeError(ex, "Operation"),
					"PRIBEREN Enterprise",
					MessageBoxButton.OK,
					MessageBoxImage.Warning);
				return;
			}

			BtnLimpiarRegistro_Click(sender, e);
			await CargarDatosDesdeBaseAsync();
		}

		private void DgRegistro_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Ignores deselection and anything that is not a record item, which keeps the form as
			// it is.
			if (DgRegistro.SelectedItem is not CalificacionEnterpriseItem item) return;

			CmbRegistroEstudiante.Text = item.Estudiante;
			// The "0.##" format drops trailing zeros, so 85.50 shows as 85.5 and 90.00 as 90.
			TxtRegistroTareas.Text = item.Tareas.ToString("0.##", CultureInfo.CurrentCulture);
			TxtRegistroPracticas.Text = item.Practicas.ToString("0.##", CultureInfo.CurrentCulture);
			TxtRegistroExamen.Text = item.Examen.ToString("0.##", CultureInfo.CurrentCulture);
			CmbRegistroCurso.Text = item.Curso;
			CmbRegistroMateria.Text = item.Materia;
		}

		// =========================
		// EVALUACIONES
		// =========================
		private async void BtnGuardarEvaluacion_Click(object sender, RoutedEventArgs e)
		{
			// The title and subject are required. The evaluation value must parse as a decimal,
			// and the date falls back to today when the picker is empty.
			if (!ValidarTexto(TxtEvaluacionTitulo, "Debe ingresar el título de la evaluación.")) return;
			if (!ValidarTexto(CmbEvaluacionMateria, "Seleccione o escriba una materia existente.")) return;
			if (!ValidarDecimal(TxtEvaluacionValor, "Debe ingresar un valor válido.", out var valor)) return;

			var evaluacionSeleccionada = DgEvaluaciones.SelectedItem as EvaluacionCalificacionItem;

			try
			{
				await _calificacionService.GuardarEvaluacionAsync(new CalificacionEvaluacionDto
				{
					EvaluacionId = evaluacionSeleccionada?.EvaluacionId ?? 0,
					Titulo = TxtEvaluacionTitulo.Text.Trim(),
					Materia = CmbEvaluacionMateria.Text.Trim(),
					Valor = valor,
					Fecha = DpEvaluacionFecha.SelectedDate ?? DateTime.Today,
					Estado = ComboTexto(CmbEvaluacionEstado)
				});
			}
			catch (Exception ex)
			{
				MessageBox.Show(
					"No se pudo guardar la evaluación en PRIBEREN_DB.\n\n" +
					App.UserSafeError(ex, "Operation"),
					"PRIBEREN Enterprise",
					MessageBoxButton.OK,
					MessageBoxImage.Warning);
				return;
			}

			BtnLimpiarEvaluacion_Click(sender, e);
			await CargarDatosDesdeBaseAsync();
		}

		private void BtnLimpiarEvaluacion_Click(object sender, RoutedEventArgs e)
		{
			DgEvaluaciones.SelectedItem = null;
			TxtEvaluacionTitulo.Clear();
			CmbEvaluacionMateria.Text = string.Empty;
			TxtEvaluacionValor.Clear();
			DpEvaluacionFecha.SelectedDate = DateTime.Today;
			CmbEvaluacionEstado.SelectedIndex = 0;
		}

		/// <summary>
		/// The confirmation names the evaluation and its associated grades. Whatever the service
		/// removes, the reload afterwards shows the resulting state.
		/// </summary>
		private async void BtnEliminarEvaluacion_Click(object sender, RoutedEventArgs e)
		{
			if (DgEvaluaciones.SelectedItem is not EvaluacionCalificacionItem seleccionada)
			{
				MessageBox.Show("Seleccione una evaluación para eliminar.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

			if (!ConfirmarEliminacion("la evaluación y sus calificaciones asociadas"))
				return;

			try
			{
				await _calificacionService.EliminarEvaluacionAsync(seleccionada.EvaluacionId);
			}
			catch (Exception ex)
			{
				MessageBox.Show(
					"No se pudo eliminar la evaluación en PRIBEREN_DB.\n\n" +
					App.UserSafeError(ex, "Operation"),
					"PRIBEREN Enterprise",
					MessageBoxButton.OK,
					MessageBoxImage.Warning);
				return;
			}

			BtnLimpiarEvaluacion_Click(sender, e);
			await CargarDatosDesdeBaseAsync();
		}

		private void DgEvaluaciones_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (DgEvaluaciones.SelectedItem is not EvaluacionCalificacionItem item) return;

			TxtEvaluacionTitulo.Text = item.Titulo;
			CmbEvaluacionMateria.Text = item.Materia;
			TxtEvaluacionValor.Text = item.Valor.ToString("0.##", CultureInfo.CurrentCulture);
			DpEvaluacionFecha.SelectedDate = item.Fecha;
			// State is matched against the combo's fixed entries; an unlisted value selects the
			// first entry instead.
			SeleccionarComboPorTexto(CmbEvaluacionEstado, item.Estado);
		}

		// =========================
		// COMPETENCIAS
		// =========================
		private async void BtnGuardarCompetencia_Click(object sender, RoutedEventArgs e)
		{
			// Type and state come from fixed combos with a default selection, so only the name and
			// area are checked.
			if (!ValidarTexto(TxtCompetenciaNombre, "Debe ingresar el nombre de la competencia.")) return;
			if (!ValidarTexto(CmbCompetenciaArea, "Seleccione o escriba el área o materia.")) return;

			var competenciaSeleccionada = DgCompetencias.SelectedItem as CompetenciaCalificacionItem;

			try
			{
				await _calificacionService.GuardarCompetenciaAsync(new CalificacionCompetenciaDto
				{
					CompetenciaId = competenciaSeleccionada?.CompetenciaId ?? 0,
					Nombre = TxtCompetenciaNombre.Text.Trim(),
					Tipo = ComboTexto(CmbCompetenciaTipo),
					Area = CmbCompetenciaArea.Text.Trim(),
					Estado = ComboTexto(CmbCompetenciaEstado)
				});
			}
			catch (Exception ex)
			{
				MessageBox.Show(
					"No se pudo guardar la competencia en PRIBEREN_DB.\n\n" +
					App.UserSafeError(ex, "Operation"),
					"PRIBEREN Enterprise",
					MessageBoxButton.OK,
					MessageBoxImage.Warning);
				return;
			}

			BtnLimpiarCompetencia_Click(sender, e);
			await CargarDatosDesdeBaseAsync();
		}

		private async void BtnEliminarCompetencia_Click(object sender, RoutedEventArgs e)
		{
			if (DgCompetencias.SelectedItem is not CompetenciaCalificacionItem seleccionada)
			{
				MessageBox.Show("Seleccione una competencia para eliminar.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

			if (!ConfirmarEliminacion("la competencia seleccionada"))
				return;

			try
			{
				await _calificacionService.EliminarCompetenciaAsync(seleccionada.CompetenciaId);
			}
			catch (Exception ex)
			{
				MessageBox.Show(
					"No se pudo eliminar la competencia en PRIBEREN_DB.\n\n" +
					App.UserSafeError(ex, "Operation"),
					"PRIBEREN Enterprise",
					MessageBoxButton.OK,
					MessageBoxImage.Warning);
				return;
			}

			BtnLimpiarCompetencia_Click(sender, e);
			await CargarDatosDesdeBaseAsync();
		}

		/// <summary>
		/// Area is free text, so it is written straight into the editable combo; type and state go
		/// through the text matcher.
		/// </summary>
		private void DgCompetencias_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (DgCompetencias.SelectedItem is not CompetenciaCalificacionItem item) return;

			TxtCompetenciaNombre.Text = item.Nombre;
			CmbCompetenciaArea.Text = item.Area;
			SeleccionarComboPorTexto(CmbCompetenciaTipo, item.Tipo);
			SeleccionarComboPorTexto(CmbCompetenciaEstado, item.Estado);
		}

		private void BtnLimpiarCompetencia_Click(object sender, RoutedEventArgs e)
		{
			DgCompetencias.SelectedItem = null;
			TxtCompetenciaNombre.Clear();
			CmbCompetenciaArea.Text = string.Empty;
			CmbCompetenciaTipo.SelectedIndex = 0;
			CmbCompetenciaEstado.SelectedIndex = 0;
		}

		// =========================
		// INDICADORES
		// =========================
		private async void BtnGuardarIndicador_Click(object sender, RoutedEventArgs e)
		{
			// The indicator must point to an existing competency object, not typed text.
			// CompetenciaId is taken from that item.
			if (CmbIndicadorCompetencia.SelectedItem is not CompetenciaCalificacionItem competencia)
			{
				MessageBox.Show("Debe seleccionar una competencia registrada.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

			if (!ValidarTexto(TxtIndicadorDescripcion, "Debe ingresar la descripción del indicador.")) return;

			// As on the other tabs, the grid selection decides the ID sent, and 0 is sent when no
			// indicator row is selected.
			var indicadorSeleccionado = DgIndicadores.SelectedItem as IndicadorCalificacionItem;

			try
			{
				await _calificacionService.GuardarIndicadorAsync(new CalificacionIndicadorDto
				{
					IndicadorId = indicadorSeleccionado?.IndicadorId ?? 0,
					CompetenciaId = competencia.CompetenciaId,
					Descripcion = TxtIndicadorDescripcion.Text.Trim(),
					Nivel = ComboTexto(CmbIndicadorNivel)
				});
			}
			catch (Exception ex)
			{
				MessageBox.Show(
					"No se pudo guardar el indicador en PRIBEREN_DB.\n\n" +
					App.UserSafeError(ex, "Operation"),
					"PRIBEREN Enterprise",
					MessageBoxButton.OK,
					MessageBoxImage.Warning);
				return;
			}

			BtnLimpiarIndicador_Click(sender, e);
			await CargarDatosDesdeBaseAsync();
		}

		private async void BtnEliminarIndicador_Click(object sender, RoutedEventArgs e)
		{
			if (DgIndicadores.SelectedItem is not IndicadorCalificacionItem seleccionado)
			{
				MessageBox.Show("Seleccione un indicador para eliminar.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

			if (!ConfirmarEliminacion("el indicador seleccionado"))
				return;

			try
			{
				await _calificacionService.EliminarIndicadorAsync(seleccionado.IndicadorId);
			}
			catch (Exception ex)
			{
				MessageBox.Show(
					"No se pudo eliminar el indicador en PRIBEREN_DB.\n\n" +
					App.UserSafeError(ex, "Operation"),
					"PRIBEREN Enterprise",
					MessageBoxButton.OK,
					MessageBoxImage.Warning);
				return;
			}

			BtnLimpiarIndicador_Click(sender, e);
			await CargarDatosDesdeBaseAsync();
		}

		private void DgIndicadores_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (DgIndicadores.SelectedItem is not IndicadorCalificacionItem item) return;

			// Looks up the competency by ID in the current collection. If the indicator's
			// competency is no longer listed, the picker ends up empty and saving is refused until
			// one is chosen.
			CmbIndicadorCompetencia.SelectedItem = _competencias.FirstOrDefault(x => x.CompetenciaId == item.CompetenciaId);
			TxtIndicadorDescripcion.Text = item.Descripcion;
			SeleccionarComboPorTexto(CmbIndicadorNivel, item.Nivel);
		}

		private void BtnLimpiarIndicador_Click(object sender, RoutedEventArgs e)
		{
			DgIndicadores.SelectedItem = null;
			// Returns the picker to the first competency, or to no selection when none is loaded.
			CmbIndicadorCompetencia.SelectedIndex = CmbIndicadorCompetencia.Items.Count > 0 ? 0 : -1;
			TxtIndicadorDescripcion.Clear();
			CmbIndicadorNivel.SelectedIndex = 0;
		}

		// =========================
		// ESCALAS
		// =========================
		private async void BtnGuardarEscala_Click(object sender, RoutedEventArgs e)
		{
			// Both bounds must parse as decimals. No rule relating Desde to Hasta is checked
			// before sending.
			if (!ValidarTexto(TxtEscalaLiteral, "Debe ingresar el literal de la escala.")) return;
			if (!ValidarDecimal(TxtEscalaDesde, "Debe ingresar un valor Desde válido.", out var desde)) return;
			if (!ValidarDecimal(TxtEscalaHasta, "Debe ingresar un valor Hasta válido.", out var hasta)) return;

			var escalaSeleccionada = DgEscalas.SelectedItem as EscalaCalificacionEnterpriseItem;

			try
			{
				// Resultado and Estado come from fixed combos; the counters only recognise the
				// texts "Aprobado", "Reprobado" and "Activa".
				await _calificacionService.GuardarEscalaAsync(new CalificacionEscalaDto
				{
					EscalaId = escalaSeleccionada?.EscalaId ?? 0,
					Literal = TxtEscalaLiteral.Text.Trim(),
					Desde = desde,
					Hasta = hasta,
					Resultado = ComboTexto(CmbEscalaResultado),
					Estado = ComboTexto(CmbEscalaEstado)
				});
			}
			catch (Exception ex)
			{
				MessageBox.Show(
					"No se pudo guardar la escala en PRIBEREN_DB.\n\n" +
					App.UserSafeError(ex, "Operation"),
					"PRIBEREN Enterprise",
					MessageBoxButton.OK,
					MessageBoxImage.Warning);
				return;
			}

			BtnLimpiarEscala_Click(sender, e);
			await CargarDatosDesdeBaseAsync();
		}

		private async void BtnEliminarEscala_Click(object sender, RoutedEventArgs e)
		{
			if (DgEscalas.SelectedItem is not EscalaCalificacionEnterpriseItem seleccionada)
			{
				MessageBox.Show("Seleccione una escala para eliminar.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

			if (!ConfirmarEliminacion("la escala seleccionada"))
				return;

			try
			{
				await _calificacionService.EliminarEscalaAsync(seleccionada.EscalaId);
			}
			catch (Exception ex)
			{
				MessageBox.Show(
					"No se pudo eliminar la escala en PRIBEREN_DB.\n\n" +
					App.UserSafeError(ex, "Operation"),
					"PRIBEREN Enterprise",
					MessageBoxButton.OK,
					MessageBoxImage.Warning);
				return;
			}

			BtnLimpiarEscala_Click(sender, e);
			await CargarDatosDesdeBaseAsync();
		}

		private void DgEscalas_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (DgEscalas.SelectedItem is not EscalaCalificacionEnterpriseItem item) return;

			TxtEscalaLiteral.Text = item.Literal;
			// The bounds are formatted with the current culture so they parse back unchanged when
			// the scale is saved again.
			TxtEscalaDesde.Text = item.Desde.ToString("0.##", CultureInfo.CurrentCulture);
			TxtEscalaHasta.Text = item.Hasta.ToString("0.##", CultureInfo.CurrentCulture);
			SeleccionarComboPorTexto(CmbEscalaResultado, item.Resultado);
			SeleccionarComboPorTexto(CmbEscalaEstado, item.Estado);
		}

		private void BtnLimpiarEscala_Click(object sender, RoutedEventArgs e)
		{
			DgEscalas.SelectedItem = null;
			TxtEscalaLiteral.Clear();
			TxtEscalaDesde.Clear();
			TxtEscalaHasta.Clear();
			CmbEscalaResultado.SelectedIndex = 0;
			CmbEscalaEstado.SelectedIndex = 0;
		}

		// =========================
		// BUSCADORES
		// =========================
		private void TxtBuscarRegistro_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Each search box filters only its own grid; the underlying collection and the metrics
			// stay unchanged.
			Filtrar(DgRegistro, _registros, TxtBuscarRegistro.Text);
		}

		private void TxtBuscarEvaluacion_TextChanged(object sender, TextChangedEventArgs e)
		{
			Filtrar(DgEvaluaciones, _evaluaciones, TxtBuscarEvaluacion.Text);
		}

		private void TxtBuscarCompetencia_TextChanged(object sender, TextChangedEventArgs e)
		{
			Filtrar(DgCompetencias, _competencias, TxtBuscarCompetencia.Text);
		}

		private void TxtBuscarIndicador_TextChanged(object sender, TextChangedEventArgs e)
		{
			Filtrar(DgIndicadores, _indicadores, TxtBuscarIndicador.Text);
		}

		private void TxtBuscarEscala_TextChanged(object sender, TextChangedEventArgs e)
		{
			Filtrar(DgEscalas, _escalas, TxtBuscarEscala.Text);
		}

		private void TxtBuscarBoletin_TextChanged(object sender, TextChangedEventArgs e)
		{
			Filtrar(DgBoletines, _boletines, TxtBuscarBoletin.Text);
		}

		private void TxtBuscarHistorial_TextChanged(object sender, TextChangedEventArgs e)
		{
			// History is filtered from the same records as the registration grid, but through its
			// own search box and grid.
			Filtrar(DgHistorial, _registros, TxtBuscarHistorial.Text);
		}

		/// <summary>
		/// Matches the trimmed text, ignoring case, against each item's ToString() output. An empty
		/// or whitespace filter restores the live collection. Any other text binds a snapshot list
		/// of the same item objects, so selection and editing still work, but the result does not
		/// follow later changes to the collection.
		/// </summary>
		private static void Filtrar<T>(DataGrid grid, ObservableCollection<T> origen, string filtro)
		{
			var texto = filtro.Trim();

			grid.ItemsSource = string.IsNullOrWhiteSpace(texto)
				? origen
				: origen.Where(x => (x?.ToString() ?? string.Empty).Contains(
					texto,
					StringComparison.OrdinalIgnoreCase)).ToList();
		}

		/// <summary>
		/// Closes the window without saving; form edits that were not saved are lost.
		/// </summary>
		private void BtnCerrar_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
