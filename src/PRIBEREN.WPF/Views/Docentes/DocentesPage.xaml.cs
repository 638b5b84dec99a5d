/*
 * Loads teachers from the service into an in-memory list, shows a search-filtered copy of that
 * list in a grid, and edits one teacher at a time through a form. When the page loads, Docentes is
 * replaced with rows built from the service data. AplicarFiltro then refills DocentesFiltrados,
 * the grid's source, from Docentes and the search text. Edit copies the selected row into the form
 * and keeps it in _docenteSeleccionado. Save builds a DTO carrying that row's id, or 0 when none
 * is selected, sends it to the service and reloads everything. Each clear resets edit state and
 * asks the service for the next code, falling back to a locally computed one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Linq;
using PRIBEREN.WPF.Helpers;
using PRIBEREN.Services;
using Microsoft.Extensions.DependencyInjection;

namespace PRIBEREN.WPF.Views.Docentes;

public partial class DocentesPage : Page
{
    /// <summary>
    /// The grid row being edited; null means the form holds a new teacher, so the saved DocenteId
    /// becomes 0.
    /// </summary>
    private DocenteView? _docenteSeleccionado;
    private bool _modoEdicion = false;
    private readonly DocenteService _docenteService;
    /// <summary>
    /// Docentes holds every loaded row, while DocentesFiltrados holds only the rows bound to the
    /// grid and is rebuilt from Docentes on each filter pass.
    /// </summary>
    private ObservableCollection<DocenteView> Docentes { get; set; }
    private ObservableCollection<DocenteView> DocentesFiltrados { get; set; }

    /// <summary>
    /// The parameterless constructor resolves the service from the application's container;
    /// GetRequiredService throws if it is not registered.
    /// </summary>
    public DocentesPage()
        : this(App.CurrentServices.GetRequiredService<DocenteService>())
    {
    }

    public DocentesPage(DocenteService docenteService)
    {
        // InitializeComponent must run first so the named controls exist before anything touches
        // them.
        InitializeComponent();
        _docenteService = docenteService;
        Docentes = new();
        DocentesFiltrados = new();
        DataGridHelper.ConfigurarSoloLectura(DgDocentes);
        // The grid is bound once to the filtered collection, which later loads clear and refill in
        // place, so the binding never needs resetting.
        DgDocentes.ItemsSource = DocentesFiltrados;
        if (_docenteService == null)
        {
            throw new InvalidOperationException("El servicio de docentes no está disponible.");
        }
        // Docentes is still empty here, so the first code shown is computed from an empty list
        // until loading replaces it.
        LimpiarFormulario();
        RefrescarListado();
        // Data is fetched when the page raises Loaded, and again each time that event fires.
        Loaded += async (_, _) => await CargarDatosDesdeBaseAsync();
    }

    private async Task CargarDatosDesdeBaseAsync()
    {
        if (_docenteService == null)
            return;

        try
        {
            var docentes = await _docenteService.ObtenerTodosAsync();
            // Docentes is swapped for a new collection rather than modified; this is harmless
            // because the grid is bound to DocentesFiltrados, which RefrescarListado rebuilds
            // next.
            Docentes = new ObservableCollection<DocenteView>(docentes.Select(d => new DocenteView
            {
                DocenteId = d.DocenteId,
                Codigo = d.Codigo,
                Nombres = d.Nombres,
                Apellidos = d.Apellidos,
                Cedula = d.Cedula,
                Telefono = d.Telefono,
                Correo = d.Correo,
                Materia = d.Materia,
                Direccion = d.Direccion,
                TituloAcademico = d.TituloAcademico,
                Estado = d.Estado
            }));

            RefrescarListado();
            // Resetting after each reload leaves an empty form with a service-provided code after
            // every save or delete.
            await LimpiarFormularioAsync();
        }
        catch (Exception ex)
        {
            // On failure Docentes keeps its previous rows.
            MessageBox.Show(
                $"No se pudieron cargar los docentes desde PRIBEREN_DB.\n\n{App.UserSafeError(ex, "Operation")}",
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void RefrescarListado()
    {
        AplicarFiltro();
    }

    private void AplicarFiltro()
    {
        // A missing search box or blank text yields an empty filter, which matches every row.
        var filtro = TxtBuscar?.Text?.Trim() ?? string.Empty;
        DocentesFiltrados.Clear();
        // Matching is a case-insensitive substring test over nine fields, excluding Direccion; for
        // example "mat" matches a row whose Materia is "Matemáticas".
        var resultado = Docentes.Where(x =>
            string.IsNullOrWhiteSpace(filtro) ||
            x.Codigo.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
            x.Nombres.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
            x.Apellidos.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
            x.Cedula.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
            x.Telefono.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
            x.Correo.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
            x.Materia.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
            x.TituloAcademico.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
            x.Estado.Contains(filtro, StringComparison.OrdinalIgnoreCase));

        foreach (var d in resultado)
            DocentesFiltrados.Add(d);

        ActualizarTotal();
    }

    private void ActualizarTotal()
    {
        // For example, 3 matches out of 10 loaded rows shows "Mostrando 3 de 10 docentes".
        TxtTotal.Text = $"Mostrando {DocentesFiltrados.Count} de {Docentes.Count} docentes";
    }

    private void TxtBuscar_TextChanged(object sender, TextChangedEventArgs e)
    {
        AplicarFiltro();
    }

    private async void BtnNuevo_Click(object sender, RoutedEventArgs e)
    {
        await LimpiarFormularioAsync();
        TxtNombres.Focus();
    }

    private async void BtnGuardar_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarFormulario())
            return;

        // Fields are trimmed before sending; DocenteId comes from the row chosen with Edit, or 0
        // for a new teacher.
        var docente = new DocenteDto
        {
            DocenteId = _docenteSeleccionado?.DocenteId ?? 0,
            Codigo = TxtCodigo.Text.Trim(),
            Nombres = TxtNombres.Text.Trim(),
            Apellidos = TxtApellidos.Text.Trim(),
            Cedula = TxtCedula.Text.Trim(),
            Telefono = TxtTelefono.Text.Trim(),
            Correo = TxtCorreo.Text.Trim(),
            Materia = TxtMateria.Text.Trim(),
            TituloAcademico = TxtTituloAcademico.Text.Trim(),
            Direccion = TxtDireccion.Text.Trim(),
            Estado = ObtenerEstado()
        };

        if (_docenteService != null)
        {
            try
            {
                await _docenteService.GuardarAsync(docente);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"No se pudo guardar el docente en PRIBEREN_DB.\n\n{App.UserSafeError(ex, "Operation")}",
                    "PRIBEREN Enterprise",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            // Reloading refreshes the grid with the stored data and also clears the form and edit
            // state.
            await CargarDatosDesdeBaseAsync();
            MessageBox.Show("Docente guardado correctamente en PRIBEREN_DB.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (_modoEdicion && _docenteSeleccionado != null)
        {
            _docenteSeleccionado.Codigo = docente.Codigo;
            _docenteSeleccionado.Nombres = docente.Nombres;
            _docenteSeleccionado.Apellidos = docente.Apellidos;
            _docenteSeleccionado.Cedula = docente.Cedula;
            _docenteSeleccionado.Telefono = docente.Telefono;
            _docenteSeleccionado.Correo = docente.Correo;
            _docenteSeleccionado.Materia = docente.Materia;
            _docenteSeleccionado.TituloAcademico = docente.TituloAcademico;
            _docenteSeleccionado.Direccion = docente.Direccion;
            _docenteSeleccionado.Estado = docente.Estado;
        }
        else
        {
            Docentes.Add(new DocenteView
            {
                Codigo = string.IsNullOrWhiteSpace(TxtCodigo.Text) ? GenerarCodigo() : TxtCodigo.Text.Trim(),
                Nombres = TxtNombres.Text.Trim(),
                Apellidos = TxtApellidos.Text.Trim(),
                Cedula = TxtCedula.Text.Trim(),
                Telefono = TxtTelefono.Text.Trim(),
                Correo = TxtCorreo.Text.Trim(),
                Materia = TxtMateria.Text.Trim(),
                TituloAcademico = TxtTituloAcademico.Text.Trim(),
                Direccion = TxtDireccion.Text.Trim(),
                Estado = ObtenerEstado()
            });
        }

        RefrescarListado();
        DgDocentes.Items.Refresh();
        await LimpiarFormularioAsync();
        MessageBox.Show("Docente guardado correctamente.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private bool ValidarFormulario()
    {
        // The code box is filled automatically on every clear, so it is empty only if the user
        // erased it; hence the message about the automatic code.
        if (string.IsNullOrWhiteSpace(TxtCodigo.Text))
        {
            MostrarAdvertencia("No se pudo preparar el código automático del docente.", TxtCodigo);
            return false;
        }

        // Only code, names, surnames and subject are required; ID number, phone, email, title and
        // address may be blank.
        if (string.IsNullOrWhiteSpace(TxtNombres.Text))
        {
            MostrarAdvertencia("Debe ingresar los nombres del docente.", TxtNombres);
            return false;
        }

        if (string.IsNullOrWhiteSpace(TxtApellidos.Text))
        {
            MostrarAdvertencia("Debe ingresar los apellidos del docente.", TxtApellidos);
            return false;
        }

        if (string.IsNullOrWhiteSpace(TxtMateria.Text))
        {
            MostrarAdvertencia("Debe ingresar la materia principal.", TxtMateria);
            return false;
        }

        return true;
    }

    private static void MostrarAdvertencia(string mensaje, Control control)
    {
        MessageBox.Show(mensaje, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Focus moves to the offending field so the user can correct it right after closing the
        // dialog.
        control.Focus();
    }

    private void BtnEditar_Click(object sender, RoutedEventArgs e)
    {
        if (DgDocentes.SelectedItem is not DocenteView docente)
        {
            MessageBox.Show("Seleccione un docente para editar.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Keeping the row reference is what makes the next Save send this teacher's DocenteId; the
        // grid row itself is unchanged until save and reload.
        _modoEdicion = true;
        _docenteSeleccionado = docente;
        TxtCodigo.Text = docente.Codigo;
        TxtNombres.Text = docente.Nombres;
        TxtApellidos.Text = docente.Apellidos;
        TxtCedula.Text = docente.Cedula;
        TxtTelefono.Text = docente.Telefono;
        TxtCorreo.Text = docente.Correo;
        TxtMateria.Text = docente.Materia;
        TxtTituloAcademico.Text = docente.TituloAcademico;
        TxtDireccion.Text = docente.Direccion;
        // An Estado that matches no combo item falls back to the first item.
        SeleccionarCombo(CmbEstado, docente.Estado);
    }

    private async void BtnEliminar_Click(object sender, RoutedEventArgs e)
    {
        if (DgDocentes.SelectedItem is not DocenteView docente)
        {
            MessageBox.Show("Seleccione un docente para eliminar.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var resultado = MessageBox.Show($"¿Deseas eliminar al docente {docente.Nombres} {docente.Apellidos}?", "PRIBEREN Enterprise", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (resultado == MessageBoxResult.Yes)
        {
            // Only rows with a positive DocenteId are sent to DesactivarAsync and then reloaded;
            // other rows are just removed from the local list.
            if (_docenteService != null && docente.DocenteId > 0)
            {
                try
                {
                    await _docenteService.DesactivarAsync(docente.DocenteId);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        $"No se pudo eliminar el docente en PRIBEREN_DB.\n\n{App.UserSafeError(ex, "Operation")}",
                        "PRIBEREN Enterprise",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
                await CargarDatosDesdeBaseAsync();
            }
            else
            {
                Docentes.Remove(docente);
                RefrescarListado();
                // The synchronous clear is used here, so the code is computed locally from the
                // remaining rows.
                LimpiarFormulario();
            }
        }
    }

    private async void BtnLimpiar_Click(object sender, RoutedEventArgs e)
    {
        await LimpiarFormularioAsync();
    }

    private async void BtnCancelar_Click(object sender, RoutedEventArgs e)
    {
        await LimpiarFormularioAsync();
    }

    private void LimpiarFormulario()
    {
        // Dropping edit state makes the next Save treat the form as a new teacher.
        _modoEdicion = false;
        _docenteSeleccionado = null;

        // The local code is a placeholder that PrepararSiguienteCodigoAsync may overwrite.
        TxtCodigo.Text = GenerarCodigo();
        TxtNombres.Clear();
        TxtApellidos.Clear();
        TxtCedula.Clear();
        TxtTelefono.Clear();
        TxtCorreo.Clear();
        TxtMateria.Clear();
        TxtTituloAcademico.Clear();
        TxtDireccion.Clear();
        // Index 0 is the default Estado for a new teacher.
        CmbEstado.SelectedIndex = 0;
        // Deselecting forces Edit and Delete to act on a fresh selection.
        DgDocentes.SelectedItem = null;
    }

    private async Task LimpiarFormularioAsync()
    {
        LimpiarFormulario();
        // The order matters: the synchronous reset runs first so the service's code replaces the
        // placeholder, not the other way round.
        await PrepararSiguienteCodigoAsync();
    }

    private async Task PrepararSiguienteCodigoAsync()
    {
        if (_docenteService != null)
        {
            try
            {
                TxtCodigo.Text = await _docenteService.ObtenerSiguienteCodigoAsync();
                return;
            }
            catch (Exception)
            {
            }
        }

        // Any service failure is swallowed and the code is computed from the rows in Docentes
        // instead.
        TxtCodigo.Text = GenerarCodigo();
    }

    private string ObtenerEstado()
    {
        // With no selection or no content, the state defaults to "Activo".
        return (CmbEstado.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Activo";
    }

    private static void SeleccionarCombo(ComboBox comboBox, string valor)
    {
        foreach (var item in comboBox.Items)
        {
            // Items match by exact, case-sensitive comparison of their content text with the
            // value.
            if (item is ComboBoxItem combo && (combo.Content?.ToString() ?? string.Empty) == valor)
            {
                comboBox.SelectedItem = combo;
                return;
            }
        }

        // An unmatched value selects the first item; an empty combo is left as it is.
        if (comboBox.Items.Count > 0)
            comboBox.SelectedIndex = 0;
    }

    private string GenerarCodigo()
    {
        // The prefix "DOC-", every loaded code and the width 4 go to the shared generator, so the
        // result depends only on rows in Docentes, not on the database.
        return EntityCodeGenerator.NextSequentialCode("DOC-", Docentes.Select(d => d.Codigo), 4);
    }
}
