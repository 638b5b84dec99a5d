/*
 * Drives a window for maintaining academic setup: school years, periods, levels, grades, sections
 * and subjects, each with its own grid, form, search box and summary counters. On construction the
 * six grids are bound to empty collections, and the window's Loaded event fetches a single
 * AcademicoConfiguracionDto from AcademicoConfiguracionService, projects it into the six
 * collections and rebinds everything. Selecting a grid row copies it into the matching form. The
 * save, close and deactivate handlers send the form values or the selected code to the service and
 * then reload the whole configuration. Section and subject forms depend on the grade and level
 * collections, because their combo boxes list those names in collection order.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using PRIBEREN.Services;
using PRIBEREN.WPF.Helpers;

namespace PRIBEREN.WPF.Views.Configuracion
{
    /// <summary>
    /// Ventana: Configuración Académica
    /// 100% dato real. Sin datos de ejemplo.
    /// </summary>
    public partial class ConfiguracionAcademicaWindow : Window
    {
        /// <summary>
        /// Source for the school-year grid. CargarDatosDesdeBaseAsync replaces the whole collection
        /// on each load, so any code holding the old instance sees stale data; RefrescarTodo
        /// rebinds the grid to the new one.
        /// </summary>
        private ObservableCollection<AcademicoAnoEscolarItem> _anos;
        /// <summary>
        /// Source for the period grid, built from the same service records as _anos but with a
        /// different state mapping.
        /// </summary>
        private ObservableCollection<AcademicoPeriodoItem> _periodos;
        private ObservableCollection<AcademicoNivelItem> _niveles;
        /// <summary>
        /// Its order matters beyond display: CmbSeccionGrado lists these grades' names in this
        /// order, and the section handlers turn a combo index back into a grade with it.
        /// </summary>
        private ObservableCollection<AcademicoGradoItem> _grados;
        /// <summary>
        /// Source for the section grid; each item keeps both the grade name and the grade code, so
        /// a selected row can be matched to a grade by code.
        /// </summary>
        private ObservableCollection<AcademicoSeccionItem> _secciones;
        private ObservableCollection<AcademicoMateriaItem> _materias;
        /// <summary>
        /// Every load, save, close and deactivate goes through this service; the constructor throws
        /// when it is null, so a built window always has one.
        /// </summary>
        private readonly AcademicoConfiguracionService? _academicoService;

        /// <summary>
        /// Resolves the service from App.CurrentServices; GetRequiredService throws if
        /// AcademicoConfiguracionService is not registered, so the window is never created without
        /// it this way.
        /// </summary>
        public ConfiguracionAcademicaWindow()
            : this(App.CurrentServices.GetRequiredService<AcademicoConfiguracionService>())
        {
        }

        /// <summary>
        /// Order matters: controls must exist before grids and forms are configured, and the empty
        /// collections must exist before RefrescarTodo binds them. Data from the database only
        /// arrives after the window is loaded.
        /// </summary>
        public ConfiguracionAcademicaWindow(AcademicoConfiguracionService? academicoService)
        {
            // Creates the named controls from XAML; any access to DgAnos, TxtAnoCodigo and the
            // rest before this call would hit null fields.
            InitializeComponent();

            _academicoService = academicoService;
            _anos = new ObservableCollection<AcademicoAnoEscolarItem>();
            _periodos = new ObservableCollection<AcademicoPeriodoItem>();
            _niveles = new ObservableCollection<AcademicoNivelItem>();
            _grados = new ObservableCollection<AcademicoGradoItem>();
            _secciones = new ObservableCollection<AcademicoSeccionItem>();
            _materias = new ObservableCollection<AcademicoMateriaItem>();

            // Grid setup and form defaults run before the null check, so the check throws only
            // after the controls are fully prepared.
            ConfigurarDataGrids();
            PrepararFormulario();

            // A null service stops construction here with an InvalidOperationException carrying a
            // user-facing message.
            if (_academicoService == null)
            {
                throw new InvalidOperationException("El servicio de configuración académica no está disponible.");
            }

            // Binds the still-empty collections so the grids, the dependent combos and every
            // counter show a consistent zero state until the load finishes.
            RefrescarTodo();
            // The load runs after the window is shown, not in the constructor, so the await does
            // not block construction. Failures are caught inside CargarDatosDesdeBaseAsync, so
            // this async lambda does not let them escape.
            Loaded += async (_, _) => await CargarDatosDesdeBaseAsync();
        }

        /// <summary>
        /// Makes all six grids read-only through DataGridHelper, so edits happen only through the
        /// forms, and wires each grid's selection to the handler that fills its form.
        /// </summary>
        private void ConfigurarDataGrids()
        {
            DataGridHelper.ConfigurarSoloLectura(DgAnos);
            DataGridHelper.ConfigurarSoloLectura(DgPeriodos);
            DataGridHelper.ConfigurarSoloLectura(DgNiveles);
            DataGridHelper.ConfigurarSoloLectura(DgGrados);
            DataGridHelper.ConfigurarSoloLectura(DgSecciones);
            DataGridHelper.ConfigurarSoloLectura(DgMaterias);

            // Each handler ignores a selection that is not an item of its type, including the null
            // selection set by the Limpiar handlers.
            DgAnos.SelectionChanged += DgAnos_SelectionChanged;
            DgPeriodos.SelectionChanged += DgPeriodos_SelectionChanged;
            DgNiveles.SelectionChanged += DgNiveles_SelectionChanged;
            DgGrados.SelectionChanged += DgGrados_SelectionChanged;
            DgSecciones.SelectionChanged += DgSecciones_SelectionChanged;
            DgMaterias.SelectionChanged += DgMaterias_SelectionChanged;
        }

        /// <summary>
        /// Puts every form into its blank-entry state on open; the Limpiar handlers restore the
        /// same defaults per section after a save.
        /// </summary>
        private void PrepararFormulario()
        {
            // Index 0 is chosen so ComboTexto returns a state or type on the first save even if
            // the user never opens these combos.
            CmbAnoEstado.SelectedIndex = 0;
            CmbPeriodoTipo.SelectedIndex = 0;
            CmbPeriodoEstado.SelectedIndex = 0;
            CmbNivelEstado.SelectedIndex = 0;
            CmbGradoEstado.SelectedIndex = 0;
            CmbMateriaEstado.SelectedIndex = 0;

            // Default ranges run from today: ten months for a school year and three months for a
            // period. For example, opening the window today sets the year's end to today plus ten
            // months.
            DpAnoInicio.SelectedDate = DateTime.Today;
            DpAnoFin.SelectedDate = DateTime.Today.AddMonths(10);
            DpPeriodoInicio.SelectedDate = DateTime.Today;
            DpPeriodoFin.SelectedDate = DateTime.Today.AddMonths(3);
        }

        /// <summary>
        /// Fetches the whole configuration in one call, rebuilds all six collections from it,
        /// rebinds the UI and then asks the service for the next subject code. Any exception in
        /// these steps is shown as a warning and swallowed, so the window stays open with whatever
        /// it showed before.
        /// </summary>
        private async Task CargarDatosDesdeBaseAsync()
        {
            if (_academicoService == null)
            {
                return;
            }

            try
            {
                // If this call throws, no collection has been replaced yet, and the grids keep
                // their previous contents.
                AcademicoConfiguracionDto dto = await _academicoService.ObtenerAsync();
                // School years come from dto.Periodos, the same records as the period list. The
                // only state change is "Proximo" to "Próximo", which is the accented text
                // ActualizarMetricas counts as upcoming.
                _anos = new ObservableCollection<AcademicoAnoEscolarItem>(dto.Periodos.Select(p => new AcademicoAnoEscolarItem
                {
                    Codigo = p.Codigo,
                    Nombre = p.Nombre,
                    FechaInicio = p.FechaInicio,
                    FechaFin = p.FechaFin,
                    Estado = p.Estado == "Proximo" ? "Próximo" : p.Estado
                }));
                // Periods use the same dto.Periodos records as school years. Here "Activo" becomes
                // "Abierto", which is the text the open-period counter matches; every other state
                // passes through unchanged.
                _periodos = new ObservableCollection<AcademicoPeriodoItem>(dto.Periodos.Select(p => new AcademicoPeriodoItem
                {
                    Codigo = p.Codigo,
                    Nombre = p.Nombre,
                    Tipo = p.Tipo,
                    FechaInicio = p.FechaInicio,
                    FechaFin = p.FechaFin,
                    Estado = p.Estado == "Activo" ? "Abierto" : p.Estado
                }));
                // A null Descripcion becomes an empty string, so the level search filter can call
                // Contains on it without a null check.
                _niveles = new ObservableCollection<AcademicoNivelItem>(dto.Niveles.Select(n => new AcademicoNivelItem
                {
                    Codigo = n.Codigo,
                    Nombre = n.Nombre,
                    Descripcion = n.Descripcion ?? string.Empty,
                    Estado = n.Estado
                }));
                // Grades keep the level by name, and the grade form selects that name in
                // CmbGradoNivel when a row is chosen.
                _grados = new ObservableCollection<AcademicoGradoItem>(dto.Grados.Select(g => new AcademicoGradoItem
                {
                    Codigo = g.Codigo,
                    Nivel = g.Nivel,
                    Nombre = g.Nombre,
                    Capacidad = g.Capacidad,
                    Estado = g.Estado
                }));
                // GradoCodigo is kept next to the display name so DgSecciones_SelectionChanged can
                // find the grade by code and fall back to the name only when no code matches.
                _secciones = new ObservableCollection<AcademicoSeccionItem>(dto.Secciones.Select(s => new AcademicoSeccionItem
                {
                    Codigo = s.Codigo,
                    Grado = s.Grado,
                    GradoCodigo = s.GradoCodigo,
                    Nombre = s.Nombre,
                    Aula = s.Aula,
                    Capacidad = s.Capacidad
                }));
                _materias = new ObservableCollection<AcademicoMateriaItem>(dto.Materias.Select(m => new AcademicoMateriaItem
                {
                    Codigo = m.Codigo,
                    Nombre = m.Nombre,
                    Nivel = m.Nivel,
                    HorasSemanales = m.HorasSemanales,
                    Estado = m.Estado
                }));
                // Rebinds the new collections before the next subject code is requested; if that
                // request fails, the grids are still current and only the code box is out of date.
                RefrescarTodo();
                // Fills TxtMateriaCodigo with the service's next code after every load, so the
                // subject form always shows the code the next save would use.
                await PrepararSiguienteCodigoMateriaAsync();
            }
            catch (Exception ex)
            {
                // The same message box covers a failed load and a failed next-code request,
                // because both run inside this try.
                MessageBox.Show($"No se pudo cargar Configuración Académica desde PRIBEREN_DB.\n\n{App.UserSafeError(ex, "Operation")}", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Rebuilds the dependent combos first, then rebinds all six grids, then recomputes the
        /// counters from the current collections. It is called after construction and after every
        /// load.
        /// </summary>
        private void RefrescarTodo()
        {
            RefrescarCombosRelacionados();
            // Clearing ItemsSource before assigning it forces the grid to rebind even when the
            // same collection instance is assigned again. It also replaces any filtered list a
            // search box had set, so the grid shows the full collection even if search text
            // remains.
            DgAnos.ItemsSource = null;
            DgAnos.ItemsSource = _anos;
            DgPeriodos.ItemsSource = null;
            DgPeriodos.ItemsSource = _periodos;
            DgNiveles.ItemsSource = null;
            DgNiveles.ItemsSource = _niveles;
            DgGrados.ItemsSource = null;
            DgGrados.ItemsSource = _grados;
            DgSecciones.ItemsSource = null;
            DgSecciones.ItemsSource = _secciones;
            DgMaterias.ItemsSource = null;
            DgMaterias.ItemsSource = _materias;
            // Counters are computed from the collections themselves, so they do not reflect a
            // search filter applied to a grid.
            ActualizarMetricas();
        }

        /// <summary>
        /// Every save, close and deactivate handler finishes here, so grids, combos, counters and
        /// the next subject code are re-read from the database after each change.
        /// </summary>
        private async Task RecargarORefrescarAsync()
        {
            if (_academicoService == null)
            {
                RefrescarTodo();
                return;
            }

            await CargarDatosDesdeBaseAsync();
        }

        /// <summary>
        /// Fills the level and grade combos with names from _niveles and _grados, taken as new
        /// lists in collection order. That order is what lets a section combo index map straight to
        /// _grados.
        /// </summary>
        private void RefrescarCombosRelacionados()
        {
            // The same level names feed both the grade form and the subject form; each gets its
            // own list instance.
            CmbGradoNivel.ItemsSource = _niveles.Select(x => x.Nombre).ToList();
            CmbSeccionGrado.ItemsSource = _grados.Select(x => x.Nombre).ToList();
            CmbMateriaNivel.ItemsSource = _niveles.Select(x => x.Nombre).ToList();

            // The first entry is picked only when the combo has items and nothing is selected, so
            // a choice already made is not overwritten here.
            if (CmbGradoNivel.Items.Count > 0 && CmbGradoNivel.SelectedIndex < 0)
            {
                CmbGradoNivel.SelectedIndex = 0;
            }

            if (CmbSeccionGrado.Items.Count > 0 && CmbSeccionGrado.SelectedIndex < 0)
            {
                CmbSeccionGrado.SelectedIndex = 0;
            }

            if (CmbMateriaNivel.Items.Count > 0 && CmbMateriaNivel.SelectedIndex < 0)
            {
                CmbMateriaNivel.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Fills the summary counters. State counters use exact, case-sensitive string matches
        /// against the mapped states produced during loading, so a state spelled differently is
        /// counted in the totals only.
        /// </summary>
        private void ActualizarMetricas()
        {
            TxtTotalAnos.Text = _anos.Count.ToString(CultureInfo.CurrentCulture);
            // School years in "Activo" still count here, because the year mapping only rewrites
            // "Proximo".
            TxtAnosActivos.Text = _anos.Count(x => x.Estado == "Activo").ToString(CultureInfo.CurrentCulture);
            TxtAnosCerrados.Text = _anos.Count(x => x.Estado == "Cerrado").ToString(CultureInfo.CurrentCulture);
            // Matches the accented "Próximo" produced in CargarDatosDesdeBaseAsync; a record
            // stored as "Proximo" is counted after that mapping.
            TxtAnosProximos.Text = _anos.Count(x => x.Estado == "Próximo").ToString(CultureInfo.CurrentCulture);

            TxtTotalPeriodos.Text = _periodos.Count.ToString(CultureInfo.CurrentCulture);
            // Matches "Abierto", which includes every period whose database state was "Activo".
            TxtPeriodosAbiertos.Text = _periodos.Count(x => x.Estado == "Abierto").ToString(CultureInfo.CurrentCulture);
            TxtPeriodosCerrados.Text = _periodos.Count(x => x.Estado == "Cerrado").ToString(CultureInfo.CurrentCulture);
            // Counts periods by Tipo, not by Estado: two periods of type "Evaluación" give 2
            // whatever their state.
            TxtPeriodosEvaluacion.Text = _periodos.Count(x => x.Tipo == "Evaluación").ToString(CultureInfo.CurrentCulture);

            TxtTotalNiveles.Text = _niveles.Count.ToString(CultureInfo.CurrentCulture);
            TxtNivelesActivos.Text = _niveles.Count(x => x.Estado == "Activo").ToString(CultureInfo.CurrentCulture);
            TxtNivelesInactivos.Text = _niveles.Count(x => x.Estado == "Inactivo").ToString(CultureInfo.CurrentCulture);
            // Shows the same count as TxtNivelesActivos: levels whose state is exactly "Activo".
            TxtNivelesDisponibles.Text = _niveles.Count(x => x.Estado == "Activo").ToString(CultureInfo.CurrentCulture);

            TxtTotalGrados.Text = _grados.Count.ToString(CultureInfo.CurrentCulture);
            TxtGradosActivos.Text = _grados.Count(x => x.Estado == "Activo").ToString(CultureInfo.CurrentCulture);
            TxtGradosInactivos.Text = _grados.Count(x => x.Estado == "Inactivo").ToString(CultureInfo.CurrentCulture);
            // Sum of all grade capacities regardless of state; grades of 30 and 25 give 55.
            TxtGradosCapacidad.Text = _grados.Sum(x => x.Capacidad).ToString(CultureInfo.CurrentCulture);

            TxtTotalSecciones.Text = _secciones.Count.ToString(CultureInfo.CurrentCulture);
            // Counts distinct classroom strings with the default case-sensitive comparison:
            // sections in "A1", "A1" and "B2" give 2, while "a1" and "A1" would count as two.
            TxtSeccionesAulas.Text = _secciones.Select(x => x.Aula).Distinct().Count().ToString(CultureInfo.CurrentCulture);
            TxtSeccionesCapacidad.Text = _secciones.Sum(x => x.Capacidad).ToString(CultureInfo.CurrentCulture);
            // Shows the same number as the section total.
            TxtSeccionesDisponibles.Text = _secciones.Count.ToString(CultureInfo.CurrentCulture);

            TxtTotalMaterias.Text = _materias.Count.ToString(CultureInfo.CurrentCulture);
            TxtMateriasActivas.Text = _materias.Count(x => x.Estado == "Activo").ToString(CultureInfo.CurrentCulture);
            TxtMateriasInactivas.Text = _materias.Count(x => x.Estado == "Inactivo").ToString(CultureInfo.CurrentCulture);
            // Adds weekly hours over all subjects, including inactive ones; subjects with 4 and 6
            // hours give 10.
            TxtMateriasHoras.Text = _materias.Sum(x => x.HorasSemanales).ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Reads the selected text from both kinds of combo in this window: ComboBoxItem entries
        /// give their Content, while the name lists set in RefrescarCombosRelacionados give the
        /// string itself. With no selection the result is an empty string.
        /// </summary>
        private static string ComboTexto(ComboBox combo)
        {
            if (combo.SelectedItem is ComboBoxItem item)
            {
                return item.Content?.ToString() ?? string.Empty;
            }

            // Covers combos filled through ItemsSource, where SelectedItem is the name string
            // itself.
            return combo.SelectedItem?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Selects the first item whose text equals texto, ignoring case, so a stored "activo"
        /// still selects an "Activo" entry. With no match, the text is assigned to the combo
        /// directly instead of a selection.
        /// </summary>
        private static void SeleccionarComboPorTexto(ComboBox combo, string texto)
        {
            foreach (object item in combo.Items)
            {
                // Uses the same text rule as ComboTexto, so what is written back by a save and
                // what is matched here agree.
                string actual = item is ComboBoxItem cbi ? cbi.Content?.ToString() ?? string.Empty : item?.ToString() ?? string.Empty;

                if (string.Equals(actual, texto, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }

            // Reached when no item matches, for example a record whose level name is no longer in
            // CmbGradoNivel.
            combo.Text = texto;
        }

        /// <summary>
        /// Copies the selected school year into the year form, so the next save sends the same code
        /// along with the edited fields.
        /// </summary>
        private void DgAnos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DgAnos.SelectedItem is not AcademicoAnoEscolarItem seleccionado)
            {
                return;
            }

            TxtAnoCodigo.Text = seleccionado.Codigo;
            TxtAnoNombre.Text = seleccionado.Nombre;
            DpAnoInicio.SelectedDate = seleccionado.FechaInicio;
            DpAnoFin.SelectedDate = seleccionado.FechaFin;
            SeleccionarComboPorTexto(CmbAnoEstado, seleccionado.Estado);
        }

        /// <summary>
        /// Fills the period form, including type and state, from the selected row; the state shown
        /// is the mapped one, such as "Abierto".
        /// </summary>
        private void DgPeriodos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DgPeriodos.SelectedItem is not AcademicoPeriodoItem seleccionado)
            {
                return;
            }

            TxtPeriodoCodigo.Text = seleccionado.Codigo;
            TxtPeriodoNombre.Text = seleccionado.Nombre;
            DpPeriodoInicio.SelectedDate = seleccionado.FechaInicio;
            DpPeriodoFin.SelectedDate = seleccionado.FechaFin;
            SeleccionarComboPorTexto(CmbPeriodoTipo, seleccionado.Tipo);
            SeleccionarComboPorTexto(CmbPeriodoEstado, seleccionado.Estado);
        }

        /// <summary>
        /// Copies the selected level into the level form; the description is never null here
        /// because loading replaced null with an empty string.
        /// </summary>
        private void DgNiveles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DgNiveles.SelectedItem is not AcademicoNivelItem seleccionado)
            {
                return;
            }

            TxtNivelCodigo.Text = seleccionado.Codigo;
            TxtNivelNombre.Text = seleccionado.Nombre;
            TxtNivelDescripcion.Text = seleccionado.Descripcion;
            SeleccionarComboPorTexto(CmbNivelEstado, seleccionado.Estado);
        }

        /// <summary>
        /// Capacity is written with the current culture, and the save handler parses it back with
        /// int.TryParse, which also uses the current culture.
        /// </summary>
        private void DgGrados_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DgGrados.SelectedItem is not AcademicoGradoItem seleccionado)
            {
                return;
            }

            TxtGradoCodigo.Text = seleccionado.Codigo;
            TxtGradoNombre.Text = seleccionado.Nombre;
            TxtGradoCapacidad.Text = seleccionado.Capacidad.ToString(CultureInfo.CurrentCulture);
            SeleccionarComboPorTexto(CmbGradoNivel, seleccionado.Nivel);
            SeleccionarComboPorTexto(CmbGradoEstado, seleccionado.Estado);
        }

        /// <summary>
        /// Copies the selected section into the form. The grade is matched by code first, and by
        /// name only when no grade has that code.
        /// </summary>
        private void DgSecciones_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DgSecciones.SelectedItem is not AcademicoSeccionItem seleccionado)
            {
                return;
            }

            TxtSeccionCodigo.Text = seleccionado.Codigo;
            TxtSeccionNombre.Text = seleccionado.Nombre;
            TxtSeccionAula.Text = seleccionado.Aula;
            TxtSeccionCapacidad.Text = seleccionado.Capacidad.ToString(CultureInfo.CurrentCulture);
            // The grade's position in _grados equals its index in CmbSeccionGrado, because that
            // combo is built from _grados in the same order.
            if (_grados.FirstOrDefault(g => g.Codigo == seleccionado.GradoCodigo) is AcademicoGradoItem grado)
            {
                CmbSeccionGrado.SelectedIndex = _grados.IndexOf(grado);
            }
            else
            {
                // Fallback for a section whose grade code is not in _grados; selection then goes
                // by name through SeleccionarComboPorTexto.
                SeleccionarComboPorTexto(CmbSeccionGrado, seleccionado.Grado);
            }
        }

        /// <summary>
        /// Copies the selected subject into the form. This replaces the automatic code preview with
        /// the row's own code, and that code is what the next save sends.
        /// </summary>
        private void DgMaterias_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DgMaterias.SelectedItem is not AcademicoMateriaItem seleccionado)
            {
                return;
            }

            TxtMateriaCodigo.Text = seleccionado.Codigo;
            TxtMateriaNombre.Text = seleccionado.Nombre;
            TxtMateriaHoras.Text = seleccionado.HorasSemanales.ToString(CultureInfo.CurrentCulture);
            SeleccionarComboPorTexto(CmbMateriaNivel, seleccionado.Nivel);
            SeleccionarComboPorTexto(CmbMateriaEstado, seleccionado.Estado);
        }

        /// <summary>
        /// Returns true for any text that is not empty or whitespace. Otherwise it shows the
        /// warning and moves focus to the box, so the user lands on the missing field.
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
        /// Returns true only when the user answers Yes; closing the dialog counts as No.
        /// </summary>
        private static bool ConfirmarOperacion(string mensaje)
        {
            return MessageBox.Show(mensaje, "PRIBEREN Enterprise", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Checks code, name, both dates and date order in that order and stops at the first
        /// failure. It then saves through the service, clears the form and reloads.
        /// </summary>
        private async void BtnGuardarAno_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarTexto(TxtAnoCodigo, "Debe ingresar el código del año escolar."))
            {
                return;
            }

            if (!ValidarTexto(TxtAnoNombre, "Debe ingresar el nombre del año escolar."))
            {
                return;
            }

            // A DatePicker can be left empty, so both dates are checked before .Value is read
            // below.
            if (DpAnoInicio.SelectedDate == null || DpAnoFin.SelectedDate == null)
            {
                MessageBox.Show("Debe seleccionar las fechas del año escolar.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only an end date before the start date is rejected; an end date equal to the start
            // date passes.
            if (DpAnoFin.SelectedDate < DpAnoInicio.SelectedDate)
            {
                MessageBox.Show("La fecha final no puede ser menor que la fecha inicial.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_academicoService == null)
            {
                _anos.Add(new AcademicoAnoEscolarItem
                {
                    Codigo = TxtAnoCodigo.Text.Trim(),
                    Nombre = TxtAnoNombre.Text.Trim(),
                    FechaInicio = DpAnoInicio.SelectedDate.Value,
                    FechaFin = DpAnoFin.SelectedDate.Value,
                    Estado = ComboTexto(CmbAnoEstado)
                });
            }
            else
            {
                // Years are saved through the same period service call as periods, without the
                // type argument that the period form adds.
                await _academicoService.GuardarPeriodoEscolarAsync(TxtAnoCodigo.Text.Trim(), TxtAnoNombre.Text.Trim(), DpAnoInicio.SelectedDate.Value, DpAnoFin.SelectedDate.Value, ComboTexto(CmbAnoEstado));
            }

            // Clearing first sets DgAnos.SelectedItem to null, which the selection handler
            // ignores, and resets the form before the reload rebinds the grid.
            BtnLimpiarAno_Click(sender, e);
            await RecargarORefrescarAsync();
        }

        /// <summary>
        /// Clears the selection and restores the defaults set by PrepararFormulario for the year
        /// form.
        /// </summary>
        private void BtnLimpiarAno_Click(object sender, RoutedEventArgs e)
        {
            DgAnos.SelectedItem = null;
            TxtAnoCodigo.Clear();
            TxtAnoNombre.Clear();
            DpAnoInicio.SelectedDate = DateTime.Today;
            DpAnoFin.SelectedDate = DateTime.Today.AddMonths(10);
            CmbAnoEstado.SelectedIndex = 0;
        }

        /// <summary>
        /// Filters the year grid as the user types, matching case-insensitively on code, name,
        /// state and the items' start and end text. A whitespace-only filter brings back the full
        /// collection.
        /// </summary>
        private void TxtBuscarAno_TextChanged(object sender, TextChangedEventArgs e)
        {
            string filtro = TxtBuscarAno.Text.Trim();

            // A filtered result is a new List, so grid changes made while filtering do not reach
            // _anos. RefrescarTodo also replaces this list with the full collection after the next
            // load.
            DgAnos.ItemsSource = string.IsNullOrWhiteSpace(filtro)
                ? _anos
                : _anos.Where(x => x.Codigo.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                                || x.Nombre.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                                || x.Estado.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                                || x.InicioTexto.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                                || x.FinTexto.Contains(filtro, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Requires a selected year and a Yes answer, then closes it by code and reloads.
        /// </summary>
        private async void BtnCerrarAno_Click(object sender, RoutedEventArgs e)
        {
            // Also reached when the selection is not a school-year item, so the message covers
            // both cases.
            if (_academicoService is null || DgAnos.SelectedItem is not AcademicoAnoEscolarItem seleccionado)
            {
                MessageBox.Show("Seleccione un año escolar para cerrar.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ConfirmarOperacion($"¿Deseas cerrar el año escolar {seleccionado.Codigo}?"))
            {
                return;
            }

            // The same service call closes periods, so the code is treated as a period code in
            // both grids.
            await _academicoService.CerrarPeriodoEscolarAsync(seleccionado.Codigo);
            await RecargarORefrescarAsync();
        }

        /// <summary>
        /// Follows the same validation order as the year save; the period type and state come from
        /// their combos through ComboTexto.
        /// </summary>
        private async void BtnGuardarPeriodo_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarTexto(TxtPeriodoCodigo, "Debe ingresar el código del período.")) return;
            if (!ValidarTexto(TxtPeriodoNombre, "Debe ingresar el nombre del período.")) return;
            if (DpPeriodoInicio.SelectedDate == null || DpPeriodoFin.SelectedDate == null)
            {
                MessageBox.Show("Debe seleccionar las fechas del período.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (DpPeriodoFin.SelectedDate < DpPeriodoInicio.SelectedDate)
            {
                MessageBox.Show("La fecha final no puede ser menor que la fecha inicial.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_academicoService == null)
            {
                _periodos.Add(new AcademicoPeriodoItem
                {
                    Codigo = TxtPeriodoCodigo.Text.Trim(),
                    Nombre = TxtPeriodoNombre.Text.Trim(),
                    Tipo = ComboTexto(CmbPeriodoTipo),
                    FechaInicio = DpPeriodoInicio.SelectedDate.Value,
                    FechaFin = DpPeriodoFin.SelectedDate.Value,
                    Estado = ComboTexto(CmbPeriodoEstado)
                });
            }
            else
            {
                // Unlike the year save, this call passes the selected type as the last argument.
                await _academicoService.GuardarPeriodoEscolarAsync(TxtPeriodoCodigo.Text.Trim(), TxtPeriodoNombre.Text.Trim(), DpPeriodoInicio.SelectedDate.Value, DpPeriodoFin.SelectedDate.Value, ComboTexto(CmbPeriodoEstado), ComboTexto(CmbPeriodoTipo));
            }

            BtnLimpiarPeriodo_Click(sender, e);
            await RecargarORefrescarAsync();
        }

        /// <summary>
        /// Restores the period defaults: first type and state entries, and a three-month range
        /// starting today.
        /// </summary>
        private void BtnLimpiarPeriodo_Click(object sender, RoutedEventArgs e)
        {
            DgPeriodos.SelectedItem = null;
            TxtPeriodoCodigo.Clear();
            TxtPeriodoNombre.Clear();
            CmbPeriodoTipo.SelectedIndex = 0;
            CmbPeriodoEstado.SelectedIndex = 0;
            DpPeriodoInicio.SelectedDate = DateTime.Today;
            DpPeriodoFin.SelectedDate = DateTime.Today.AddMonths(3);
        }

        /// <summary>
        /// Same filter rule as the year search, extended to match the period type.
        /// </summary>
        private void TxtBuscarPeriodo_TextChanged(object sender, TextChangedEventArgs e)
        {
            string filtro = TxtBuscarPeriodo.Text.Trim();

            DgPeriodos.ItemsSource = string.IsNullOrWhiteSpace(filtro)
                ? _periodos
                : _periodos.Where(x => x.Codigo.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                                || x.Nombre.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                                || x.Tipo.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                                || x.Estado.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                                || x.InicioTexto.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                                || x.FinTexto.Contains(filtro, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Closes the selected period after confirmation through the same call used for school
        /// years.
        /// </summary>
        private async void BtnCerrarPeriodo_Click(object sender, RoutedEventArgs e)
        {
            if (_academicoService is null || DgPeriodos.SelectedItem is not AcademicoPeriodoItem seleccionado)
            {
                MessageBox.Show("Seleccione un período para cerrar.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ConfirmarOperacion($"¿Deseas cerrar el período {seleccionado.Codigo}?"))
            {
                return;
            }

            await _academicoService.CerrarPeriodoEscolarAsync(seleccionado.Codigo);
            await RecargarORefrescarAsync();
        }

        /// <summary>
        /// Only code and name are required; the description may be empty and is sent trimmed.
        /// </summary>
        private async void BtnGuardarNivel_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarTexto(TxtNivelCodigo, "Debe ingresar el código del nivel.")) return;
            if (!ValidarTexto(TxtNivelNombre, "Debe ingresar el nombre del nivel.")) return;

            if (_academicoService == null)
            {
                _niveles.Add(new AcademicoNivelItem
                {
                    Codigo = TxtNivelCodigo.Text.Trim(),
                    Nombre = TxtNivelNombre.Text.Trim(),
                    Descripcion = TxtNivelDescripcion.Text.Trim(),
                    Estado = ComboTexto(CmbNivelEstado)
                });
            }
            else
            {
                // The level state is sent as the text of the selected combo entry.
                await _academicoService.GuardarNivelAsync(TxtNivelCodigo.Text.Trim(), TxtNivelNombre.Text.Trim(), TxtNivelDescripcion.Text.Trim(), ComboTexto(CmbNivelEstado));
            }

            BtnLimpiarNivel_Click(sender, e);
            await RecargarORefrescarAsync();
        }

        /// <summary>
        /// Clears the form and the grid selection so the next save starts as new data, not tied to
        /// the previous row.
        /// </summary>
        private void BtnLimpiarNivel_Click(object sender, RoutedEventArgs e)
        {
            DgNiveles.SelectedItem = null;
            TxtNivelCodigo.Clear();
            TxtNivelNombre.Clear();
            TxtNivelDescripcion.Clear();
            CmbNivelEstado.SelectedIndex = 0;
        }

        /// <summary>
        /// Matches code, name, description and state ignoring case; descriptions are never null
        /// after loading, so Contains is safe to call on them.
        /// </summary>
        private void TxtBuscarNivel_TextChanged(object sender, TextChangedEventArgs e)
        {
            string filtro = TxtBuscarNivel.Text.Trim();
            DgNiveles.ItemsSource = string.IsNullOrWhiteSpace(filtro)
                ? _niveles
                : _niveles.Where(x => x.Codigo.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                                    || x.Nombre.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                                    || x.Descripcion.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                                    || x.Estado.Contains(filtro, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Deactivates the selected level by code after a Yes answer, then reloads so counters and
        /// dependent combos update.
        /// </summary>
        private async void BtnDesactivarNivel_Click(object sender, RoutedEventArgs e)
        {
            if (_academicoService is null || DgNiveles.SelectedItem is not AcademicoNivelItem seleccionado)
            {
                MessageBox.Show("Seleccione un nivel para desactivar.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ConfirmarOperacion($"¿Deseas desactivar el nivel {seleccionado.Codigo}?"))
            {
                return;
            }

            await _academicoService.DesactivarNivelAsync(seleccionado.Codigo);
            await RecargarORefrescarAsync();
        }

        /// <summary>
        /// Besides code and name, requires a capacity that parses as an integer before anything is
        /// saved.
        /// </summary>
        private async void BtnGuardarGrado_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarTexto(TxtGradoCodigo, "Debe ingresar el código del grado.")) return;
            if (!ValidarTexto(TxtGradoNombre, "Debe ingresar el nombre del grado.")) return;

            // Any value that parses as an Int32 is accepted: "25" gives 25, while "25 alumnos" or
            // an empty box shows the warning and moves focus back.
            if (!int.TryParse(TxtGradoCapacidad.Text.Trim(), out int capacidad))
            {
                MessageBox.Show("Debe ingresar una capacidad válida.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtGradoCapacidad.Focus();
                return;
            }

            if (_academicoService == null)
            {
                _grados.Add(new AcademicoGradoItem
                {
                    Codigo = TxtGradoCodigo.Text.Trim(),
                    Nivel = CmbGradoNivel.Text,
                    Nombre = TxtGradoNombre.Text.Trim(),
                    Capacidad = capacidad,
                    Estado = ComboTexto(CmbGradoEstado)
                });
            }
            else
            {
                // The level is sent as the combo's displayed text, which is the level name, not a
                // level code.
                await _academicoService.GuardarGradoAsync(TxtGradoCodigo.Text.Trim(), CmbGradoNivel.Text, TxtGradoNombre.Text.Trim(), capacidad, ComboTexto(CmbGradoEstado));
            }

            BtnLimpiarGrado_Click(sender, e);
            await RecargarORefrescarAsync();
        }

        /// <summary>
        /// Resets the grade form; the level combo goes back to its first entry only when there is a
        /// level to select.
        /// </summary>
        private void BtnLimpiarGrado_Click(object sender, RoutedEventArgs e)
        {
            DgGrados.SelectedItem = null;
            TxtGradoCodigo.Clear();
            TxtGradoNombre.Clear();
            TxtGradoCapacidad.Clear();
            CmbGradoEstado.SelectedIndex = 0;
            if (CmbGradoNivel.Items.Count > 0)
            {
                CmbGradoNivel.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Text fields match ignoring case. Capacity is compared as current-culture text with an
        /// ordinal match, so typing "3" finds capacities 30 and 3.
        /// </summary>
        private void TxtBuscarGrado_TextChanged(object sender, TextChangedEventArgs e)
        {
            string filtro = TxtBuscarGrado.Text.Trim();
            DgGrados.ItemsSource = string.IsNullOrWhiteSpace(filtro)
                ? _grados
                : _grados.Where(x => x.Codigo.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                                    || x.Nombre.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                                    || x.Nivel.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                                    || x.Estado.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                                    || x.Capacidad.ToString(CultureInfo.CurrentCulture).Contains(filtro, StringComparison.Ordinal)).ToList();
        }

        /// <summary>
        /// Deactivates the selected grade by code after confirmation, then reloads everything.
        /// </summary>
        private async void BtnDesactivarGrado_Click(object sender, RoutedEventArgs e)
        {
            if (_academicoService is null || DgGrados.SelectedItem is not AcademicoGradoItem seleccionado)
            {
                MessageBox.Show("Seleccione un grado para desactivar.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ConfirmarOperacion($"¿Deseas desactivar el grado {seleccionado.Codigo}?"))
            {
                return;
            }

            await _academicoService.DesactivarGradoAsync(seleccionado.Codigo);
            await RecargarORefrescarAsync();
        }

        /// <summary>
        /// Same checks as the grade save: code, name and an integer capacity. The classroom may be
        /// empty.
        /// </summary>
        private async void BtnGuardarSeccion_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarTexto(TxtSeccionCodigo, "Debe ingresar el código de la sección.")) return;
            if (!ValidarTexto(TxtSeccionNombre, "Debe ingresar el nombre de la sección.")) return;

            if (!int.TryParse(TxtSeccionCapacidad.Text.Trim(), out int capacidad))
            {
                MessageBox.Show("Debe ingresar una capacidad válida.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtSeccionCapacidad.Focus();
                return;
            }

            if (_academicoService == null)
            {
                _secciones.Add(new AcademicoSeccionItem
                {
                    Codigo = TxtSeccionCodigo.Text.Trim(),
                    Grado = CmbSeccionGrado.Text,
                    Nombre = TxtSeccionNombre.Text.Trim(),
                    Aula = TxtSeccionAula.Text.Trim(),
                    Capacidad = capacidad
                });
            }
            else
            {
                // With a grade selected, its index is mapped back to _grados to send the grade
                // code; this holds only while the combo and _grados share the same order. With
                // nothing selected, the combo's text is sent instead.
                await _academicoService.GuardarSeccionAsync(TxtSeccionCodigo.Text.Trim(), CmbSeccionGrado.SelectedIndex >= 0 ? _grados[CmbSeccionGrado.SelectedIndex].Codigo : CmbSeccionGrado.Text, TxtSeccionNombre.Text.Trim(), TxtSeccionAula.Text.Trim(), capacidad);
            }

            BtnLimpiarSeccion_Click(sender, e);
            await RecargarORefrescarAsync();
        }

        /// <summary>
        /// Clears the section form and selects the first grade when one exists.
        /// </summary>
        private void BtnLimpiarSeccion_Click(object sender, RoutedEventArgs e)
        {
            DgSecciones.SelectedItem = null;
            TxtSeccionCodigo.Clear();
            TxtSeccionNombre.Clear();
            TxtSeccionAula.Clear();
            TxtSeccionCapacidad.Clear();
            if (CmbSeccionGrado.Items.Count > 0)
            {
                CmbSeccionGrado.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Matches code, grade name, section name and classroom ignoring case, and capacity as text
        /// with an ordinal match.
        /// </summary>
        private void TxtBuscarSeccion_TextChanged(object sender, TextChangedEventArgs e)
        {
            string filtro = TxtBuscarSeccion.Text.Trim();
            DgSecciones.ItemsSource = string.IsNullOrWhiteSpace(filtro)
                ? _secciones
                : _secciones.Where(x => x.Codigo.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                                       || x.Grado.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                                       || x.Nombre.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                                       || x.Aula.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                                       || x.Capacidad.ToString(CultureInfo.CurrentCulture).Contains(filtro, StringComparison.Ordinal)).ToList();
        }

        /// <summary>
        /// Deactivates the selected section by code after confirmation, then reloads.
        /// </summary>
        private async void BtnDesactivarSeccion_Click(object sender, RoutedEventArgs e)
        {
            if (_academicoService is null || DgSecciones.SelectedItem is not AcademicoSeccionItem seleccionado)
            {
                MessageBox.Show("Seleccione una sección para desactivar.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ConfirmarOperacion($"¿Deseas desactivar la sección {seleccionado.Codigo}?"))
            {
                return;
            }

            await _academicoService.DesactivarSeccionAsync(seleccionado.Codigo);
            await RecargarORefrescarAsync();
        }

        /// <summary>
        /// Requires only the name and an integer number of weekly hours; the code comes from the
        /// code box, whether it holds a fetched next code or a selected row's code.
        /// </summary>
        private async void BtnGuardarMateria_Click(object sender, RoutedEventArgs e)
        {
            // El codigo se genera automaticamente. El usuario solo ingresa nombre y datos academicos.
            if (!ValidarTexto(TxtMateriaNombre, "Debe ingresar el nombre de la materia.")) return;

            // "4" gives 4 hours; text that does not parse as an integer is rejected before
            // anything is sent.
            if (!int.TryParse(TxtMateriaHoras.Text.Trim(), out int horas))
            {
                MessageBox.Show("Debe ingresar las horas semanales válidas.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtMateriaHoras.Focus();
                return;
            }

            if (_academicoService == null)
            {
                _materias.Add(new AcademicoMateriaItem
                {
                    Codigo = string.IsNullOrWhiteSpace(TxtMateriaCodigo.Text)
                        ? EntityCodeGenerator.NextSequentialCode("MAT-", _materias.Select(m => m.Codigo), 4)
                        : TxtMateriaCodigo.Text.Trim(),
                    Nombre = TxtMateriaNombre.Text.Trim(),
                    Nivel = CmbMateriaNivel.Text,
                    HorasSemanales = horas,
                    Estado = ComboTexto(CmbMateriaEstado)
                });
            }
            else
            {
                // The code box text is sent as it stands: the next code fetched from the service
                // after a clear or load, or an existing code after a row was selected.
                await _academicoService.GuardarMateriaAsync(TxtMateriaCodigo.Text.Trim(), TxtMateriaNombre.Text.Trim(), CmbMateriaNivel.Text, horas, ComboTexto(CmbMateriaEstado));
            }

            // The form is cleared, with a new next code fetched, before the reload. The reload
            // then fetches the next code again, so the value shown at the end comes from the
            // reload.
            await LimpiarMateriaAsync();
            await RecargarORefrescarAsync();
        }

        /// <summary>
        /// Async void because it is a click handler; it only delegates to LimpiarMateriaAsync.
        /// </summary>
        private async void BtnLimpiarMateria_Click(object sender, RoutedEventArgs e)
        {
            await LimpiarMateriaAsync();
        }

        /// <summary>
        /// Clears the subject form and then replaces the code box with the next code, so a
        /// following save does not reuse a previous row's code.
        /// </summary>
        private async Task LimpiarMateriaAsync()
        {
            DgMaterias.SelectedItem = null;
            // El codigo se asignara automaticamente al guardar. Se muestra el siguiente codigo previsto.
            TxtMateriaCodigo.Text = "Automático";
            TxtMateriaNombre.Clear();
            TxtMateriaHoras.Clear();
            CmbMateriaEstado.SelectedIndex = 0;
            if (CmbMateriaNivel.Items.Count > 0)
            {
                CmbMateriaNivel.SelectedIndex = 0;
            }

            // Fetches the next code last, after the other fields are reset.
            await PrepararSiguienteCodigoMateriaAsync();
        }

        /// <summary>
        /// Sets the subject code box to the code the next save should use, asking the service for
        /// it whenever the window has a service.
        /// </summary>
        private async Task PrepararSiguienteCodigoMateriaAsync()
        {
            if (_academicoService != null)
            {
                // An exception here goes to the caller; during a load it is caught by
                // CargarDatosDesdeBaseAsync.
                TxtMateriaCodigo.Text = await _academicoService.ObtenerSiguienteCodigoMateriaAsync();
                return;
            }

            TxtMateriaCodigo.Text = EntityCodeGenerator.NextSequentialCode("MAT-", _materias.Select(m => m.Codigo), 4);
        }

        /// <summary>
        /// Matches code, name, level and state ignoring case, and weekly hours as text with an
        /// ordinal match, so "1" finds 1, 10 and 12.
        /// </summary>
        private void TxtBuscarMateria_TextChanged(object sender, TextChangedEventArgs e)
        {
            string filtro = TxtBuscarMateria.Text.Trim();
            DgMaterias.ItemsSource = string.IsNullOrWhiteSpace(filtro)
                ? _materias
                : _materias.Where(x => x.Codigo.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                                    || x.Nombre.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                                    || x.Nivel.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                                    || x.Estado.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                                    || x.HorasSemanales.ToString(CultureInfo.CurrentCulture).Contains(filtro, StringComparison.Ordinal)).ToList();
        }

        /// <summary>
        /// Deactivates the selected subject by code after confirmation; the reload also refreshes
        /// the next subject code.
        /// </summary>
        private async void BtnDesactivarMateria_Click(object sender, RoutedEventArgs e)
        {
            if (_academicoService is null || DgMaterias.SelectedItem is not AcademicoMateriaItem seleccionado)
            {
                MessageBox.Show("Seleccione una materia para desactivar.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ConfirmarOperacion($"¿Deseas desactivar la materia {seleccionado.Codigo}?"))
            {
                return;
            }

            await _academicoService.DesactivarMateriaAsync(seleccionado.Codigo);
            await RecargarORefrescarAsync();
        }

        /// <summary>
        /// Closes the window without saving; anything typed into a form and not yet saved is
        /// discarded.
        /// </summary>
        private void BtnCerrar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
