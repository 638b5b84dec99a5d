/*
 * Runs a library management window with sections for books, loans, returns, categories, authors,
 * fines and inventory, all backed by one injected BibliotecaService. On Loaded it fetches every
 * list in a single ObtenerAsync call and projects each list into a row type held in an
 * ObservableCollection field. RefrescarTodo then rebinds the seven grids to those fields and
 * recomputes the summary counters. Selecting a row copies its values into that section's form.
 * Each save or delete button validates the form, calls the service, reloads everything and only
 * then clears the form. Search boxes swap a grid's ItemsSource for a filtered list built from the
 * same fields, leaving the collections themselves untouched.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PRIBEREN.WPF.Helpers;
using PRIBEREN.Services;
using Microsoft.Extensions.DependencyInjection;

namespace PRIBEREN.WPF.Views.Biblioteca
{
    public partial class BibliotecaWindow : Window
    {
        /// <summary>
        /// Culture used only by Moneda for the fines total. Every other number on the window is
        /// formatted with the current culture.
        /// </summary>
        private readonly CultureInfo _cultura = CultureInfo.GetCultureInfo("es-DO");
        /// <summary>
        /// These collection fields are swapped for new instances on every reload instead of being
        /// cleared and refilled. Because of that, the grids must be rebound through RefrescarTodo
        /// after each load. The search handlers read whichever instance the field holds at the
        /// moment they run.
        /// </summary>
        private ObservableCollection<LibroView> _libros;
        private ObservableCollection<PrestamoBibliotecaItem> _prestamos;
        private ObservableCollection<DevolucionBibliotecaItem> _devoluciones;
        private ObservableCollection<CategoriaBibliotecaItem> _categorias;
        private ObservableCollection<AutorBibliotecaItem> _autores;
        private ObservableCollection<MultaBibliotecaItem> _multas;
        /// <summary>
        /// Single data gateway for every load, save, delete and return in the window. It is set
        /// once in the constructor and is never null afterwards.
        /// </summary>
        private readonly BibliotecaService _bibliotecaService;

        /// <summary>
        /// Parameterless entry point that resolves the service from the application container.
        /// GetRequiredService throws if BibliotecaService is not registered, so the window is never
        /// built without one.
        /// </summary>
        public BibliotecaWindow()
            : this(App.CurrentServices.GetRequiredService<BibliotecaService>())
        {
        }

        public BibliotecaWindow(BibliotecaService bibliotecaService)
        {
            // Must run first, because the named grids, text boxes and combos used below are only
            // created here.
            InitializeComponent();
            _bibliotecaService = bibliotecaService ?? throw new System.ArgumentNullException(nameof(bibliotecaService));
            _libros = new ObservableCollection<LibroView>();
            _prestamos = new ObservableCollection<PrestamoBibliotecaItem>();
            _devoluciones = new ObservableCollection<DevolucionBibliotecaItem>();
            _categorias = new ObservableCollection<CategoriaBibliotecaItem>();
            _autores = new ObservableCollection<AutorBibliotecaItem>();
            _multas = new ObservableCollection<MultaBibliotecaItem>();
            // The order matters: grids are configured, the forms get default values, and then the
            // still-empty collections are bound. Until the async load finishes, the grids show no
            // rows and the counters show zero.
            ConfigurarDataGrids();
            PrepararFormulario();
            RefrescarTodo();
            // Selection handlers are attached only after the initial bind, so that bind runs
            // without filling any form.
            DgLibros.SelectionChanged += DgLibros_SelectionChanged;
            DgPrestamos.SelectionChanged += DgPrestamos_SelectionChanged;
            DgCategorias.SelectionChanged += DgCategorias_SelectionChanged;
            DgAutores.SelectionChanged += DgAutores_SelectionChanged;
            DgMultas.SelectionChanged += DgMultas_SelectionChanged;
            // The load waits for Loaded rather than running in the constructor, so it starts once
            // the window is on screen. CargarDatosDesdeBaseAsync catches its own exceptions, so
            // this async handler never lets one escape.
            Loaded += async (_, _) => await CargarDatosDesdeBaseAsync();
        }

        /// <summary>
        /// Reloads every list from the service and rebinds the window. It is called on Loaded and
        /// again after each successful save, delete or return. A failure is reported in a warning
        /// box and is not rethrown, so callers carry on as if the reload had finished.
        /// </summary>
        private async System.Threading.Tasks.Task CargarDatosDesdeBaseAsync()
        {
            try
            {
                // One call returns all six lists together, so every section is refreshed from the
                // same snapshot.
                var datos = await _bibliotecaService.ObtenerAsync();
                // Each service record is copied field by field into a view row. The grids and the
                // search filters work only on these row types, never on the service records.
                _libros = new ObservableCollection<LibroView>(datos.Libros.Select(x => new LibroView
                {
                    LibroId = x.LibroId,
                    Codigo = x.Codigo,
                    Titulo = x.Titulo,
                    Autor = x.Autor,
                    Categoria = x.Categoria,
                    ISBN = x.ISBN,
                    CantidadTotal = x.CantidadTotal,
                    CantidadDisponible = x.CantidadDisponible,
                    Estado = x.Estado
                }));
                _prestamos = new ObservableCollection<PrestamoBibliotecaItem>(datos.Prestamos.Select(x => new PrestamoBibliotecaItem
                {
                    PrestamoLibroId = x.PrestamoLibroId,
                    Codigo = x.Codigo,
                    Libro = x.Libro,
                    Lector = x.Lector,
                    FechaPrestamo = x.FechaPrestamo,
                    FechaVencimiento = x.FechaVencimiento,
                    Estado = x.Estado
                }));
                _devoluciones = new ObservableCollection<DevolucionBibliotecaItem>(datos.Devoluciones.Select(x => new DevolucionBibliotecaItem
                {
                    Codigo = x.Codigo,
                    Libro = x.Libro,
                    Lector = x.Lector,
                    Fecha = x.Fecha,
                    Condicion = x.Condicion
                }));
                _categorias = new ObservableCollection<CategoriaBibliotecaItem>(datos.Categorias.Select(x => new CategoriaBibliotecaItem
                {
                    CategoriaLibroId = x.CategoriaLibroId,
                    Codigo = x.Codigo,
                    Nombre = x.Nombre,
                    Descripcion = x.Descripcion,
                    Estado = x.Estado
                }));
                _autores = new ObservableCollection<AutorBibliotecaItem>(datos.Autores.Select(x => new AutorBibliotecaItem
                {
                    AutorId = x.AutorId,
                    Codigo = x.Codigo,
                    Nombre = x.Nombre,
                    Nacionalidad = x.Nacionalidad,
                    Especialidad = x.Especialidad
                }));
                _multas = new ObservableCollection<MultaBibliotecaItem>(datos.Multas.Select(x => new MultaBibliotecaItem
                {
                    BibliotecaMultaId = x.BibliotecaMultaId,
                    Codigo = x.Codigo,
                    Lector = x.Lector,
                    Motivo = x.Motivo,
                    Monto = x.Monto,
                    Estado = x.Estado
                }));
                // The grids still point at the old collection instances, so they must be rebound.
                // RefrescarTodo also recomputes the counters from the new data.
                RefrescarTodo();
            }
            catch (System.Exception ex)
            {
                // The exception text is passed through App.UserSafeError before it is shown. The
                // existing collections stay bound when this branch runs, because RefrescarTodo was
                // skipped.
                MessageBox.Show(
                    $"No se pudieron cargar los datos de Biblioteca desde PRIBEREN_DB.\n\n{App.UserSafeError(ex, "Operation")}",
                    "PRIBEREN Enterprise",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Fills the book form from the selected row so it can be edited. When the selection is
        /// cleared, the pattern test fails and the form keeps its previous text;
        /// BtnLimpiarLibro_Click is what empties it.
        /// </summary>
        private void DgLibros_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DgLibros.SelectedItem is not LibroView libro) return;
            TxtLibroTitulo.Text = libro.Titulo;
            TxtLibroAutor.Text = libro.Autor;
            TxtLibroCategoria.Text = libro.Categoria;
            TxtLibroISBN.Text = libro.ISBN;
            // Counts are written with the current culture because ValidarEntero parses them back
            // through int.TryParse, which also uses the current culture.
            TxtLibroTotal.Text = libro.CantidadTotal.ToString(CultureInfo.CurrentCulture);
            TxtLibroDisponible.Text = libro.CantidadDisponible.ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Selecting a loan prepares the return form instead of the loan form. It copies the book
        /// and reader, sets the return date to today and pre-picks the condition.
        /// </summary>
        private void DgPrestamos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DgPrestamos.SelectedItem is not PrestamoBibliotecaItem item) return;
            TxtDevolucionLibro.Text = item.Libro;
            TxtDevolucionLector.Text = item.Lector;
            DpDevolucionFecha.SelectedDate = System.DateTime.Today;
            // Only the date parts are compared, so time of day is ignored. For example, with a due
            // date of the 10th, today being the 10th gives "A Tiempo" and the 11th gives "Con
            // Retraso".
            SeleccionarComboPorTexto(CmbDevolucionCondicion, System.DateTime.Today.Date > item.FechaVencimiento.Date ? "Con Retraso" : "A Tiempo");
        }

        private void DgCategorias_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DgCategorias.SelectedItem is not CategoriaBibliotecaItem item) return;
            TxtCategoriaNombre.Text = item.Nombre;
            TxtCategoriaDescripcion.Text = item.Descripcion;
            // If the stored status text matches no combo entry, SeleccionarComboPorTexto falls
            // back to the first entry.
            SeleccionarComboPorTexto(CmbCategoriaEstado, item.Estado);
        }

        private void DgAutores_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DgAutores.SelectedItem is not AutorBibliotecaItem item) return;
            TxtAutorNombre.Text = item.Nombre;
            TxtAutorEspecialidad.Text = item.Especialidad;
            SeleccionarComboPorTexto(CmbAutorNacionalidad, item.Nacionalidad);
        }

        private void DgMultas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DgMultas.SelectedItem is not MultaBibliotecaItem item) return;
            TxtMultaLector.Text = item.Lector;
            TxtMultaMotivo.Text = item.Motivo;
            // Written with the "0.00" pattern in the current culture so that ValidarDecimal, which
            // parses with the same culture, reads it back unchanged. For example, 150 shows as
            // 150.00 where the decimal separator is a point.
            TxtMultaMonto.Text = item.Monto.ToString("0.00", CultureInfo.CurrentCulture);
            SeleccionarComboPorTexto(CmbMultaEstado, item.Estado);
        }

        /// <summary>
        /// Passes every grid, including the inventory grid that shares the book list, to
        /// DataGridHelper.ConfigurarSoloLectura.
        /// </summary>
        private void ConfigurarDataGrids()
        {
            DataGridHelper.ConfigurarSoloLectura(DgLibros);
            DataGridHelper.ConfigurarSoloLectura(DgPrestamos);
            DataGridHelper.ConfigurarSoloLectura(DgDevoluciones);
            DataGridHelper.ConfigurarSoloLectura(DgCategorias);
            DataGridHelper.ConfigurarSoloLectura(DgAutores);
            DataGridHelper.ConfigurarSoloLectura(DgMultas);
            DataGridHelper.ConfigurarSoloLectura(DgInventario);
        }

        /// <summary>
        /// Sets the same defaults the clear buttons restore. Loans start today and fall due seven
        /// days later, and every combo starts on its first entry.
        /// </summary>
        private void PrepararFormulario()
        {
            DpPrestamoFecha.SelectedDate = System.DateTime.Today;
            DpPrestamoVencimiento.SelectedDate = System.DateTime.Today.AddDays(7);
            DpDevolucionFecha.SelectedDate = System.DateTime.Today;
            CmbPrestamoEstado.SelectedIndex = 0;
            CmbDevolucionCondicion.SelectedIndex = 0;
            CmbCategoriaEstado.SelectedIndex = 0;
            CmbAutorNacionalidad.SelectedIndex = 0;
            CmbMultaEstado.SelectedIndex = 0;
        }

        /// <summary>
        /// Formats a total with the "C2" pattern in the es-DO culture, so the currency symbol and
        /// separators come from that culture whatever the machine's settings are.
        /// </summary>
        private string Moneda(decimal valor) => valor.ToString("C2", _cultura);

        /// <summary>
        /// Reads the visible text of a combo. For a ComboBoxItem it uses the item's Content, for
        /// any other item it uses ToString, and with no selection it returns an empty string.
        /// </summary>
        private static string ComboTexto(ComboBox combo)
        {
            if (combo.SelectedItem is ComboBoxItem item) return item.Content?.ToString() ?? string.Empty;
            return combo.SelectedItem?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Selects the first ComboBoxItem whose content equals the text, ignoring case, so "activa"
        /// matches "Activa". If nothing matches, it selects index 0 instead of leaving the old
        /// selection. Items that are not ComboBoxItem are never matched.
        /// </summary>
        private static void SeleccionarComboPorTexto(ComboBox combo, string texto)
        {
            foreach (ComboBoxItem item in combo.Items.OfType<ComboBoxItem>())
            {
                if (string.Equals(item.Content?.ToString(), texto, System.StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
            combo.SelectedIndex = 0;
        }

        /// <summary>
        /// Shared failure dialog for the save, delete and return handlers. The operation phrase
        /// completes the sentence "No se pudo …".
        /// </summary>
        private static void MostrarErrorOperacion(string operacion, System.Exception ex)
        {
            MessageBox.Show(
                $"No se pudo {operacion}.\n\n{App.UserSafeError(ex, "Operation")}",
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// Returns true for any text that is not blank. On blank or whitespace-only input it shows
        /// the message, moves focus to the box and returns false so the caller stops.
        /// </summary>
        private static bool ValidarTexto(System.Windows.Controls.TextBox textBox, string mensaje)
        {
            if (!string.IsNullOrWhiteSpace(textBox.Text)) return true;
            MessageBox.Show(mensaje, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            textBox.Focus();
            return false;
        }

        /// <summary>
        /// Trims the text and parses it with the current culture, so surrounding spaces are
        /// accepted. Only parseability is checked here. On failure the out value is 0, and the box
        /// gets focus after the message.
        /// </summary>
        private static bool ValidarEntero(System.Windows.Controls.TextBox textBox, string mensaje, out int valor)
        {
            if (int.TryParse(textBox.Text.Trim(), out valor)) return true;
            MessageBox.Show(mensaje, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            textBox.Focus();
            return false;
        }

        /// <summary>
        /// Works like ValidarEntero but for decimals. Parsing uses the current culture, so the
        /// decimal separator the user must type depends on the machine's settings.
        /// </summary>
        private static bool ValidarDecimal(System.Windows.Controls.TextBox textBox, string mensaje, out decimal valor)
        {
            if (decimal.TryParse(textBox.Text.Trim(), out valor)) return true;
            MessageBox.Show(mensaje, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            textBox.Focus();
            return false;
        }

        /// <summary>
        /// Each grid is set to null before being given its collection again. Assigning the same
        /// instance would not count as a change, so the null step forces the grid to drop any
        /// filtered list and read the field anew. This also means every grid shows its full
        /// collection after a refresh, even if a search box still holds text.
        /// </summary>
        private void RefrescarTodo()
        {
            DgLibros.ItemsSource = null;
            DgLibros.ItemsSource = _libros;
            DgPrestamos.ItemsSource = null;
            DgPrestamos.ItemsSource = _prestamos;
            DgDevoluciones.ItemsSource = null;
            DgDevoluciones.ItemsSource = _devoluciones;
            DgCategorias.ItemsSource = null;
            DgCategorias.ItemsSource = _categorias;
            DgAutores.ItemsSource = null;
            DgAutores.ItemsSource = _autores;
            DgMultas.ItemsSource = null;
            DgMultas.ItemsSource = _multas;
            DgInventario.ItemsSource = null;
            // The inventory grid is bound to the same book collection as the books grid, so both
            // always show the same records.
            DgInventario.ItemsSource = _libros;
            ActualizarMetricas();
        }

        /// <summary>
        /// Recomputes every counter from the current collections. Status checks use exact,
        /// case-sensitive equality, so a record whose status is "disponible" in lower case falls
        /// into neither of the first two book counters. Distinct counts are case-sensitive as well.
        /// </summary>
        private void ActualizarMetricas()
        {
            TxtLibrosTotal.Text = _libros.Count.ToString(CultureInfo.CurrentCulture);
            TxtLibrosDisponibles.Text = _libros.Count(x => x.Estado == "Disponible").ToString(CultureInfo.CurrentCulture);
            TxtLibrosAgotados.Text = _libros.Count(x => x.Estado == "Agotado").ToString(CultureInfo.CurrentCulture);
            // Enumerable.Sum on int values is checked, so a total above int.MaxValue throws
            // OverflowException instead of wrapping around.
            TxtLibrosUnidades.Text = _libros.Sum(x => x.CantidadTotal).ToString(CultureInfo.CurrentCulture);

            TxtPrestamosTotal.Text = _prestamos.Count.ToString(CultureInfo.CurrentCulture);
            TxtPrestamosActivos.Text = _prestamos.Count(x => x.Estado == "Activo").ToString(CultureInfo.CurrentCulture);
            TxtPrestamosVencidos.Text = _prestamos.Count(x => x.Estado == "Vencido").ToString(CultureInfo.CurrentCulture);
            TxtPrestamosLectores.Text = _prestamos.Select(x => x.Lector).Distinct().Count().ToString(CultureInfo.CurrentCulture);

            TxtDevolucionesTotal.Text = _devoluciones.Count.ToString(CultureInfo.CurrentCulture);
            TxtDevolucionesATiempo.Text = _devoluciones.Count(x => x.Condicion == "A Tiempo").ToString(CultureInfo.CurrentCulture);
            TxtDevolucionesRetraso.Text = _devoluciones.Count(x => x.Condicion == "Con Retraso").ToString(CultureInfo.CurrentCulture);
            TxtDevolucionesLibros.Text = _devoluciones.Select(x => x.Libro).Distinct().Count().ToString(CultureInfo.CurrentCulture);

            TxtCategoriasTotal.Text = _categorias.Count.ToString(CultureInfo.CurrentCulture);
            TxtCategoriasActivas.Text = _categorias.Count(x => x.Estado == "Activa").ToString(CultureInfo.CurrentCulture);
            TxtCategoriasInactivas.Text = _categorias.Count(x => x.Estado == "Inactiva").ToString(CultureInfo.CurrentCulture);
            // The categories section counts distinct category names taken from the books, not
            // entries of the category list. For example, books in "Historia", "Historia" and
            // "Ciencia" give 2 here, however many categories exist.
            TxtCategoriasLibros.Text = _libros.Select(x => x.Categoria).Distinct().Count().ToString(CultureInfo.CurrentCulture);

            TxtAutoresTotal.Text = _autores.Count.ToString(CultureInfo.CurrentCulture);
            TxtAutoresNacionales.Text = _autores.Count(x => x.Nacionalidad == "Nacional").ToString(CultureInfo.CurrentCulture);
            TxtAutoresInternacionales.Text = _autores.Count(x => x.Nacionalidad == "Internacional").ToString(CultureInfo.CurrentCulture);
            TxtAutoresLibros.Text = _libros.Select(x => x.Autor).Distinct().Count().ToString(CultureInfo.CurrentCulture);

            // Only the fines total is a money value, so it is the only counter formatted through
            // Moneda.
            TxtMultasTotal.Text = Moneda(_multas.Sum(x => x.Monto));
            TxtMultasPendientes.Text = _multas.Count(x => x.Estado == "Pendiente").ToString(CultureInfo.CurrentCulture);
            TxtMultasPagadas.Text = _multas.Count(x => x.Estado == "Pagada").ToString(CultureInfo.CurrentCulture);
            TxtMultasLectores.Text = _multas.Select(x => x.Lector).Distinct().Count().ToString(CultureInfo.CurrentCulture);

            TxtInventarioTotal.Text = _libros.Sum(x => x.CantidadTotal).ToString(CultureInfo.CurrentCulture);
            TxtInventarioDisponibles.Text = _libros.Sum(x => x.CantidadDisponible).ToString(CultureInfo.CurrentCulture);
            // CantidadPrestada is a property of the book row and is summed here as it stands.
            TxtInventarioPrestados.Text = _libros.Sum(x => x.CantidadPrestada).ToString(CultureInfo.CurrentCulture);
            TxtInventarioCategorias.Text = _libros.Select(x => x.Categoria).Distinct().Count().ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Every field is validated in order, and the first failure stops the save with focus on
        /// that box. The id sent is 0 when no book row is selected, and the selected row's LibroId
        /// otherwise.
        /// </summary>
        private async void BtnGuardarLibro_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarTexto(TxtLibroTitulo, "Debe ingresar el título del libro.")) return;
            if (!ValidarTexto(TxtLibroAutor, "Debe ingresar el autor del libro.")) return;
            if (!ValidarTexto(TxtLibroCategoria, "Debe ingresar la categoría del libro.")) return;
            if (!ValidarTexto(TxtLibroISBN, "Debe ingresar el ISBN del libro.")) return;
            if (!ValidarEntero(TxtLibroTotal, "Debe ingresar una cantidad total válida.", out var total)) return;
            if (!ValidarEntero(TxtLibroDisponible, "Debe ingresar una cantidad disponible válida.", out var disponible)) return;

            try
            {
                await _bibliotecaService.GuardarLibroAsync(new BibliotecaLibroDto
                {
                    LibroId = DgLibros.SelectedItem is LibroView libroSeleccionado ? libroSeleccionado.LibroId : 0,
                    Titulo = TxtLibroTitulo.Text.Trim(),
                    Autor = TxtLibroAutor.Text.Trim(),
                    Categoria = TxtLibroCategoria.Text.Trim(),
                    ISBN = TxtLibroISBN.Text.Trim(),
                    CantidadTotal = total,
                    CantidadDisponible = disponible
                });
                // The form is cleared only after a successful save. If the save throws, the catch
                // keeps the user's input for another try. A failed reload shows its own warning
                // and the form is still cleared, because CargarDatosDesdeBaseAsync does not
                // rethrow.
                await CargarDatosDesdeBaseAsync();
                // Reuses the clear handler, which also drops the row selection so the next save
                // starts with id 0.
                BtnLimpiarLibro_Click(sender, e);
            }
            catch (System.Exception ex)
            {
                MostrarErrorOperacion("guardar el libro", ex);
            }
        }

        private void BtnLimpiarLibro_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the selection first makes the selection handler return early instead of
            // refilling the boxes.
            DgLibros.SelectedItem = null;
            TxtLibroTitulo.Clear();
            TxtLibroAutor.Clear();
            TxtLibroCategoria.Clear();
            TxtLibroISBN.Clear();
            TxtLibroTotal.Clear();
            TxtLibroDisponible.Clear();
        }

        private async void BtnEliminarLibro_Click(object sender, RoutedEventArgs e)
        {
            // Deleting needs a selected row, because the id comes only from the grid and not from
            // the form.
            if (DgLibros.SelectedItem is not LibroView libro)
            {
                MessageBox.Show("Seleccione un libro para retirar.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                await _bibliotecaService.EliminarLibroAsync(libro.LibroId);
                await CargarDatosDesdeBaseAsync();
                BtnLimpiarLibro_Click(sender, e);
            }
            catch (System.Exception ex)
            {
                MostrarErrorOperacion("retirar el libro", ex);
            }
        }

        /// <summary>
        /// The filter matches the trimmed text anywhere in the listed fields, ignoring case. It
        /// produces a List snapshot, so changes to the collection do not reach it until the search
        /// text changes again. Blank text rebinds the full collection.
        /// </summary>
        private void TxtBuscarLibro_TextChanged(object sender, TextChangedEventArgs e)
        {
            var filtro = TxtBuscarLibro.Text.Trim();
            DgLibros.ItemsSource = string.IsNullOrWhiteSpace(filtro) ? _libros : _libros.Where(x =>
                x.Codigo.Contains(filtro, System.StringComparison.OrdinalIgnoreCase) ||
                x.Titulo.Contains(filtro, System.StringComparison.OrdinalIgnoreCase) ||
                x.Autor.Contains(filtro, System.StringComparison.OrdinalIgnoreCase) ||
                x.Categoria.Contains(filtro, System.StringComparison.OrdinalIgnoreCase) ||
                x.ISBN.Contains(filtro, System.StringComparison.OrdinalIgnoreCase) ||
                x.Estado.Contains(filtro, System.StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// The loan is always sent with Estado "Activo". Missing dates fall back to today and today
        /// plus seven days, the same defaults the form starts with.
        /// </summary>
        private async void BtnGuardarPrestamo_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarTexto(TxtPrestamoLibro, "Debe ingresar el libro.")) return;
            if (!ValidarTexto(TxtPrestamoLector, "Debe ingresar el lector o estudiante.")) return;
            try
            {
                await _bibliotecaService.RegistrarPrestamoAsync(new BibliotecaPrestamoDto
                {
                    Libro = TxtPrestamoLibro.Text.Trim(),
                    Lector = TxtPrestamoLector.Text.Trim(),
                    FechaPrestamo = DpPrestamoFecha.SelectedDate ?? System.DateTime.Today,
                    FechaVencimiento = DpPrestamoVencimiento.SelectedDate ?? System.DateTime.Today.AddDays(7),
                    Estado = "Activo"
                });
                await CargarDatosDesdeBaseAsync();
                BtnLimpiarPrestamo_Click(sender, e);
            }
            catch (System.Exception ex)
            {
                MostrarErrorOperacion("registrar el préstamo", ex);
            }
        }

        /// <summary>
        /// Clearing DgPrestamos also clears the loan selection that the return form relies on.
        /// </summary>
        private void BtnLimpiarPrestamo_Click(object sender, RoutedEventArgs e)
        {
            DgPrestamos.SelectedItem = null;
            TxtPrestamoLibro.Clear();
            TxtPrestamoLector.Clear();
            DpPrestamoFecha.SelectedDate = System.DateTime.Today;
            DpPrestamoVencimiento.SelectedDate = System.DateTime.Today.AddDays(7);
            CmbPrestamoEstado.SelectedIndex = 0;
        }

        /// <summary>
        /// Besides the text fields, the filter searches the formatted date texts of the loan row,
        /// so a typed date fragment can match.
        /// </summary>
        private void TxtBuscarPrestamo_TextChanged(object sender, TextChangedEventArgs e)
        {
            var filtro = TxtBuscarPrestamo.Text.Trim();
            DgPrestamos.ItemsSource = string.IsNullOrWhiteSpace(filtro) ? _prestamos : _prestamos.Where(x =>
                x.Codigo.Contains(filtro, System.StringComparison.OrdinalIgnoreCase) ||
                x.Libro.Contains(filtro, System.StringComparison.OrdinalIgnoreCase) ||
                x.Lector.Contains(filtro, System.StringComparison.OrdinalIgnoreCase) ||
                x.Estado.Contains(filtro, System.StringComparison.OrdinalIgnoreCase) ||
                x.FechaPrestamoTexto.Contains(filtro, System.StringComparison.OrdinalIgnoreCase) ||
                x.FechaVencimientoTexto.Contains(filtro, System.StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Chooses between two service calls. With a loan row selected, the return is recorded
        /// against that loan's id. With no row selected, it is recorded by the book and reader text
        /// typed into the form. The date falls back to today when none is picked.
        /// </summary>
        private async void BtnGuardarDevolucion_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarTexto(TxtDevolucionLibro, "Debe ingresar el libro.")) return;
            if (!ValidarTexto(TxtDevolucionLector, "Debe ingresar el lector o estudiante.")) return;
            try
            {
                var fecha = DpDevolucionFecha.SelectedDate ?? System.DateTime.Today;

                if (DgPrestamos.SelectedItem is PrestamoBibliotecaItem prestamo)
                    await _bibliotecaService.RegistrarDevolucionAsync(prestamo.PrestamoLibroId, fecha);
                else
                    await _bibliotecaService.RegistrarDevolucionAsync(TxtDevolucionLibro.Text.Trim(), TxtDevolucionLector.Text.Trim(), fecha);

                await CargarDatosDesdeBaseAsync();
                BtnLimpiarDevolucion_Click(sender, e);
            }
            catch (System.Exception ex)
            {
                MostrarErrorOperacion("registrar la devolución", ex);
            }
        }

        private void BtnLimpiarDevolucion_Click(object sender, RoutedEventArgs e)
        {
            // Dropping the loan selection here means the next return uses the text-based call
            // unless a loan row is picked again.
            DgPrestamos.SelectedItem = null;
            TxtDevolucionLibro.Clear();
            TxtDevolucionLector.Clear();
            DpDevolucionFecha.SelectedDate = System.DateTime.Today;
            CmbDevolucionCondicion.SelectedIndex = 0;
        }

        /// <summary>
        /// The filter also matches the formatted return date text, using the same rules as the
        /// other search handlers.
        /// </summary>
        private void TxtBuscarDevolucion_TextChanged(object sender, TextChangedEventArgs e)
        {
            var filtro = TxtBuscarDevolucion.Text.Trim();
            DgDevoluciones.ItemsSource = string.IsNullOrWhiteSpace(filtro) ? _devoluciones : _devoluciones.Where(x =>
                x.Codigo.Contains(filtro, System.StringComparison.OrdinalIgnoreCase) ||
                x.Libro.Contains(filtro, System.StringComparison.OrdinalIgnoreCase) ||
                x.Lector.Contains(filtro, System.StringComparison.OrdinalIgnoreCase) ||
                x.Condicion.Contains(filtro, System.StringComparison.OrdinalIgnoreCase) ||
                x.FechaTexto.Contains(filtro, System.StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Only the name is required, and the description may be empty. The status combo becomes a
        /// bool that is true only when its text is exactly "Activa", so any other entry saves as
        /// inactive.
        /// </summary>
        private async void BtnGuardarCategoria_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarTexto(TxtCategoriaNombre, "Debe ingresar el nombre de la categoría.")) return;
            try
            {
                // A selected row means its id is sent; otherwise the id sent is 0.
                var id = DgCategorias.SelectedItem is CategoriaBibliotecaItem categoria ? categoria.CategoriaLibroId : 0;
                await _bibliotecaService.GuardarCategoriaAsync(id, TxtCategoriaNombre.Text.Trim(), TxtCategoriaDescripcion.Text.Trim(), ComboTexto(CmbCategoriaEstado) == "Activa");
                await CargarDatosDesdeBaseAsync();
                BtnLimpiarCategoria_Click(sender, e);
            }
            catch (System.Exception ex)
            {
                MostrarErrorOperacion("guardar la categoría", ex);
            }
        }

        /// <summary>
        /// Resets the category form and its selection to the startup defaults.
        /// </summary>
        private void BtnLimpiarCategoria_Click(object sender, RoutedEventArgs e)
        {
            DgCategorias.SelectedItem = null;
            TxtCategoriaNombre.Clear();
            TxtCategoriaDescripcion.Clear();
            CmbCategoriaEstado.SelectedIndex = 0;
        }

        /// <summary>
        /// Blank search text restores the full category collection; otherwise a filtered List
        /// snapshot is shown.
        /// </summary>
        private void TxtBuscarCategoria_TextChanged(object sender, TextChangedEventArgs e)
        {
            var filtro = TxtBuscarCategoria.Text.Trim();
            DgCategorias.ItemsSource = string.IsNullOrWhiteSpace(filtro) ? _categorias : _categorias.Where(x =>
                x.Codigo.Contains(filtro, System.StringComparison.OrdinalIgnoreCase) ||
                x.Nombre.Contains(filtro, System.StringComparison.OrdinalIgnoreCase) ||
                x.Descripcion.Contains(filtro, System.StringComparison.OrdinalIgnoreCase) ||
                x.Estado.Contains(filtro, System.StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Name and specialty are required. Nationality is sent as the visible combo text, so the
        /// text in the combo entries must match what ActualizarMetricas counts ("Nacional" and
        /// "Internacional").
        /// </summary>
        private async void BtnGuardarAutor_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarTexto(TxtAutorNombre, "Debe ingresar el nombre del autor.")) return;
            if (!ValidarTexto(TxtAutorEspecialidad, "Debe ingresar la especialidad del autor.")) return;
            try
            {
                var id = DgAutores.SelectedItem is AutorBibliotecaItem autor ? autor.AutorId : 0;
                await _bibliotecaService.GuardarAutorAsync(id, TxtAutorNombre.Text.Trim(), ComboTexto(CmbAutorNacionalidad), TxtAutorEspecialidad.Text.Trim());
                await CargarDatosDesdeBaseAsync();
                BtnLimpiarAutor_Click(sender, e);
            }
            catch (System.Exception ex)
            {
                MostrarErrorOperacion("guardar el autor", ex);
            }
        }

        /// <summary>
        /// Resets the author form and its selection to the startup defaults.
        /// </summary>
        private void BtnLimpiarAutor_Click(object sender, RoutedEventArgs e)
        {
            DgAutores.SelectedItem = null;
            TxtAutorNombre.Clear();
            TxtAutorEspecialidad.Clear();
            CmbAutorNacionalidad.SelectedIndex = 0;
        }

        /// <summary>
        /// Filters authors by code, name, nationality or specialty, ignoring case.
        /// </summary>
        private void TxtBuscarAutor_TextChanged(object sender, TextChangedEventArgs e)
        {
            var filtro = TxtBuscarAutor.Text.Trim();
            DgAutores.ItemsSource = string.IsNullOrWhiteSpace(filtro) ? _autores : _autores.Where(x =>
                x.Codigo.Contains(filtro, System.StringComparison.OrdinalIgnoreCase) ||
                x.Nombre.Contains(filtro, System.StringComparison.OrdinalIgnoreCase) ||
                x.Nacionalidad.Contains(filtro, System.StringComparison.OrdinalIgnoreCase) ||
                x.Especialidad.Contains(filtro, System.StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Lector and motive must not be blank, and the amount must parse as a decimal in the
        /// current culture. The status is sent as the combo text, which ActualizarMetricas compares
        /// against "Pendiente" and "Pagada".
        /// </summary>
        private async void BtnGuardarMulta_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarTexto(TxtMultaLector, "Debe ingresar el lector o estudiante.")) return;
            if (!ValidarTexto(TxtMultaMotivo, "Debe ingresar el motivo de la multa.")) return;
            if (!ValidarDecimal(TxtMultaMonto, "Debe ingresar un monto válido.", out var monto)) return;
            try
            {
                // The selected row's id is sent so the existing fine is targeted; otherwise the id
                // sent is 0.
                var id = DgMultas.SelectedItem is MultaBibliotecaItem multa ? multa.BibliotecaMultaId : 0;
                await _bibliotecaService.GuardarMultaAsync(new BibliotecaMultaDto
                {
                    BibliotecaMultaId = id,
                    Lector = TxtMultaLector.Text.Trim(),
                    Motivo = TxtMultaMotivo.Text.Trim(),
                    Monto = monto,
                    Estado = ComboTexto(CmbMultaEstado)
                });
                await CargarDatosDesdeBaseAsync();
                BtnLimpiarMulta_Click(sender, e);
            }
            catch (System.Exception ex)
            {
                MostrarErrorOperacion("guardar la multa", ex);
            }
        }

        /// <summary>
        /// Resets the fine form and its selection to the startup defaults.
        /// </summary>
        private void BtnLimpiarMulta_Click(object sender, RoutedEventArgs e)
        {
            DgMultas.SelectedItem = null;
            TxtMultaLector.Clear();
            TxtMultaMotivo.Clear();
            TxtMultaMonto.Clear();
            CmbMultaEstado.SelectedIndex = 0;
        }

        /// <summary>
        /// Also matches the fine row's formatted amount text, so typing part of an amount finds it.
        /// </summary>
        private void TxtBuscarMulta_TextChanged(object sender, TextChangedEventArgs e)
        {
            var filtro = TxtBuscarMulta.Text.Trim();
            DgMultas.ItemsSource = string.IsNullOrWhiteSpace(filtro) ? _multas : _multas.Where(x =>
                x.Codigo.Contains(filtro, System.StringComparison.OrdinalIgnoreCase) ||
                x.Lector.Contains(filtro, System.StringComparison.OrdinalIgnoreCase) ||
                x.Motivo.Contains(filtro, System.StringComparison.OrdinalIgnoreCase) ||
                x.Estado.Contains(filtro, System.StringComparison.OrdinalIgnoreCase) ||
                x.MontoTexto.Contains(filtro, System.StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Searches the shared book collection but sets only the inventory grid's source, so the
        /// books grid keeps its own view.
        /// </summary>
        private void TxtBuscarInventario_TextChanged(object sender, TextChangedEventArgs e)
        {
            var filtro = TxtBuscarInventario.Text.Trim();
            DgInventario.ItemsSource = string.IsNullOrWhiteSpace(filtro) ? _libros : _libros.Where(x =>
                x.Codigo.Contains(filtro, System.StringComparison.OrdinalIgnoreCase) ||
                x.Titulo.Contains(filtro, System.StringComparison.OrdinalIgnoreCase) ||
                x.Categoria.Contains(filtro, System.StringComparison.OrdinalIgnoreCase) ||
                x.Estado.Contains(filtro, System.StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Closes the window without saving anything left in the forms.
        /// </summary>
        private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();
    }
}
