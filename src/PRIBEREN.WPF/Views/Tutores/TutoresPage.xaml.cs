/*
 * Shows parents and tutors in a read-only grid, filters them with a search box, and creates, edits
 * or deletes them through a side form. When the page loads, every tutor is fetched from the tutor
 * service and copied into TutorView rows in Tutores. AplicarFiltro then rebuilds TutoresFiltrados,
 * which the grid is bound to, and ActualizarMetricas recounts the totals from Tutores. Saving and
 * deleting go through the service, then reload everything and reset the form; without a service,
 * the in-memory list is changed instead. _tutorSeleccionado is the shared state that decides
 * whether Guardar sends a new tutor or the id of the row being edited.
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

namespace PRIBEREN.WPF.Views.Tutores
{
    public partial class TutoresPage : Page
    {
        /// <summary>
        /// Row loaded into the form by BtnEditar_Click and cleared by PrepararFormulario. While it
        /// is null, Guardar sends TutorId 0; while it is set, Guardar sends this row's id.
        /// </summary>
        private TutorView? _tutorSeleccionado;
        private readonly TutorService _tutorService;

        /// <summary>
        /// Full list as last loaded. Each reload replaces it with a new collection, so the grid is
        /// never bound to it directly.
        /// </summary>
        private ObservableCollection<TutorView> Tutores { get; set; }
        /// <summary>
        /// Bound once as the grid's ItemsSource and never replaced, only cleared and refilled, so
        /// the binding stays valid across reloads.
        /// </summary>
        private ObservableCollection<TutorView> TutoresFiltrados { get; set; }

        // ── Constructor con DI (inyección habitual del WPF) ──────────────────
        public TutoresPage() : this(App.CurrentServices.GetRequiredService<TutorService>())
        {
        }

        // ── Constructor con el servicio de tutores explícito ──
        public TutoresPage(TutorService tutorService)
        {
            // Must run first so the named controls exist before anything below uses them.
            InitializeComponent();

            _tutorService = tutorService;
            Tutores = new ObservableCollection<TutorView>();
            TutoresFiltrados = new ObservableCollection<TutorView>();
            DataGridHelper.ConfigurarSoloLectura(DgTutores);
            DgTutores.ItemsSource = TutoresFiltrados;

            if (_tutorService == null)
                throw new InvalidOperationException("El servicio de tutores no está disponible.");

            // Tutores is still empty here, so the grid shows no rows and the metrics read zero
            // until the Loaded handler fills the list.
            PrepararFormulario();
            AplicarFiltro();
            ActualizarMetricas();
            // The fetch is asynchronous, so it runs on the Loaded event instead of in the
            // constructor; every Loaded event starts another fetch.
            Loaded += async (_, _) => await CargarDatosDesdeBaseAsync();
        }

        /// <summary>
        /// Fetches all tutors, maps each one field by field to a TutorView, replaces Tutores, then
        /// reapplies the current search text and recounts. If anything fails, a warning is shown
        /// and Tutores keeps its previous contents.
        /// </summary>
        private async Task CargarDatosDesdeBaseAsync()
        {
            if (_tutorService == null) return;
            try
            {
                var tutores = await _tutorService.ObtenerTodosAsync();
                // The grid rows are new objects separate from the service results, so form edits
                // reach the service through a TutorDto, not through these rows.
                Tutores = new ObservableCollection<TutorView>(
                    tutores.Select(t => new TutorView
                    {
                        TutorId = t.TutorId,
                        Nombres = t.Nombres,
                        Apellidos = t.Apellidos,
                        Cedula = t.Cedula,
                        Telefono = t.Telefono,
                        Correo = t.Correo,
                        TipoTutor = t.TipoTutor,
                        EstudianteVinculado = t.EstudianteVinculado,
                        Direccion = t.Direccion,
                        PuedeRetirar = t.PuedeRetirar,
                        EsPrincipal = t.EsPrincipal,
                        Estado = t.Estado
                    }));
                // Needed after Tutores is replaced, because the grid only sees TutoresFiltrados;
                // AplicarFiltro also recounts, so the next call repeats that count.
                AplicarFiltro();
                ActualizarMetricas();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"No se pudieron cargar los tutores desde PRIBEREN_DB.\n\n{App.UserSafeError(ex, "Operation")}",
                    "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Puts the form back in new-tutor mode. It clears the edited row so Guardar sends id 0,
        /// empties the text fields, sets both combos to their first item, unchecks the flags and
        /// moves focus to the first field.
        /// </summary>
        private void PrepararFormulario()
        {
            _tutorSeleccionado = null;
            TxtTituloFormulario.Text = "Registro de Padre / Tutor";
            BtnGuardar.Content = "Guardar";

            TxtNombres.Clear();
            TxtApellidos.Clear();
            TxtCedula.Clear();
            TxtTelefono.Clear();
            TxtCorreo.Clear();
            TxtEstudianteVinculado.Clear();
            TxtDireccion.Clear();

            CmbTipoTutor.SelectedIndex = 0;
            CmbEstado.SelectedIndex = 0;

            ChkEsPrincipal.IsChecked = false;
            ChkPuedeRetirar.IsChecked = false;

            // With no grid row selected, Editar and Eliminar show their select-a-tutor warning
            // until a row is picked again.
            DgTutores.SelectedItem = null;

            TxtNombres.Focus();
        }

        private void TxtBuscar_TextChanged(object sender, TextChangedEventArgs e)
        {
            AplicarFiltro();
        }

        /// <summary>
        /// Rebuilds TutoresFiltrados from Tutores using the trimmed search text. A row is kept when
        /// the text is blank or appears, ignoring case, in any text column or in the Sí/No texts;
        /// for example, "sí" keeps every tutor who is principal or may pick up the student.
        /// </summary>
        private void AplicarFiltro()
        {
            // Returns early if either collection has not been created yet.
            if (Tutores == null || TutoresFiltrados == null)
            {
                return;
            }

            // A missing search box or null text counts as an empty filter, which keeps every row.
            var filtro = TxtBuscar?.Text?.Trim() ?? string.Empty;
            // Clearing and re-adding items, instead of assigning a new collection, keeps the grid
            // bound to the same object.
            TutoresFiltrados.Clear();

            var resultados = Tutores.Where(x =>
                string.IsNullOrWhiteSpace(filtro) ||
                x.Nombres.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.Apellidos.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.Cedula.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.Telefono.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.Correo.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.TipoTutor.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.EstudianteVinculado.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.Direccion.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.Estado.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.PuedeRetirarTexto.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                x.EsPrincipalTexto.Contains(filtro, StringComparison.OrdinalIgnoreCase));

            foreach (var tutor in resultados)
            {
                TutoresFiltrados.Add(tutor);
            }

            // Recounts here too, but the metrics read Tutores, so filtering alone never changes
            // them.
            ActualizarMetricas();
        }

        /// <summary>
        /// Counts come from the full list, not the filtered one, and "Activo" must match Estado
        /// exactly, including case. For example, states "Activo", "Inactivo" and "Activo" give a
        /// total of 3 and 2 active.
        /// </summary>
        private void ActualizarMetricas()
        {
            TxtTotal.Text = Tutores.Count.ToString();
            TxtActivos.Text = Tutores.Count(x => x.Estado == "Activo").ToString();
            TxtPrincipales.Text = Tutores.Count(x => x.EsPrincipal).ToString();
            TxtPuedeRetirar.Text = Tutores.Count(x => x.PuedeRetirar).ToString();
        }

        /// <summary>
        /// Validates the form, then builds a TutorDto from the trimmed values and the combo texts
        /// and sends it to the service. On success it reloads from the service and resets the form;
        /// on error it shows a warning and keeps the typed values.
        /// </summary>
        private async void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarFormulario())
            {
                return;
            }

            var dto = new TutorDto
            {
                TutorId             = _tutorSeleccionado?.TutorId ?? 0,
                Nombres             = TxtNombres.Text.Trim(),
                Apellidos           = TxtApellidos.Text.Trim(),
                Cedula              = TxtCedula.Text.Trim(),
                Telefono            = TxtTelefono.Text.Trim(),
                Correo              = TxtCorreo.Text.Trim(),
                TipoTutor           = ObtenerCombo(CmbTipoTutor),
                EstudianteVinculado = TxtEstudianteVinculado.Text.Trim(),
                Direccion           = TxtDireccion.Text.Trim(),
                EsPrincipal         = ChkEsPrincipal.IsChecked == true,
                PuedeRetirar        = ChkPuedeRetirar.IsChecked == true,
                Estado              = ObtenerCombo(CmbEstado)
            };

            if (_tutorService != null)
            {
                try
                {
                    await _tutorService.GuardarAsync(dto);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        $"No se pudo guardar el tutor.\n\n{App.UserSafeError(ex, "Operation")}",
                        "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Returning here skips the reload and the reset, so the user's input stays in
                    // the form.
                    return;
                }
                await CargarDatosDesdeBaseAsync();
                PrepararFormulario();
                return;
            }

            // Fallback local — solo si _tutorService fuera null (no debería ocurrir)
            if (_tutorSeleccionado == null)
            {
                // Rows added here get TutorId 0 because the DTO carried no id.
                Tutores.Add(new TutorView
                {
                    Nombres             = dto.Nombres,
                    Apellidos           = dto.Apellidos,
                    Cedula              = dto.Cedula,
                    Telefono            = dto.Telefono,
                    Correo              = dto.Correo,
                    TipoTutor           = dto.TipoTutor,
                    EstudianteVinculado = dto.EstudianteVinculado,
                    Direccion           = dto.Direccion,
                    EsPrincipal         = dto.EsPrincipal,
                    PuedeRetirar        = dto.PuedeRetirar,
                    Estado              = dto.Estado
                });
            }
            else
            {
                // Changes the edited row in place, so no item is added; the Refresh below makes
                // the new values visible in the grid.
                _tutorSeleccionado.Nombres = TxtNombres.Text.Trim();
                _tutorSeleccionado.Apellidos = TxtApellidos.Text.Trim();
                _tutorSeleccionado.Cedula = TxtCedula.Text.Trim();
                _tutorSeleccionado.Telefono = TxtTelefono.Text.Trim();
                _tutorSeleccionado.Correo = TxtCorreo.Text.Trim();
                _tutorSeleccionado.TipoTutor = ObtenerCombo(CmbTipoTutor);
                _tutorSeleccionado.EstudianteVinculado = TxtEstudianteVinculado.Text.Trim();
                _tutorSeleccionado.Direccion = TxtDireccion.Text.Trim();
                _tutorSeleccionado.EsPrincipal = ChkEsPrincipal.IsChecked == true;
                _tutorSeleccionado.PuedeRetirar = ChkPuedeRetirar.IsChecked == true;
                _tutorSeleccionado.Estado = ObtenerCombo(CmbEstado);
            }

            AplicarFiltro();
            // TutorView raises no change notifications, so the grid has to be refreshed to redraw
            // edits made in place.
            DgTutores.Items.Refresh();
            PrepararFormulario();
        }

        /// <summary>
        /// Checks the required fields in form order and stops at the first one that is empty or
        /// only whitespace. Cédula, email and address may be left empty.
        /// </summary>
        private bool ValidarFormulario()
        {
            if (string.IsNullOrWhiteSpace(TxtNombres.Text))
            {
                MostrarAdvertencia("Debe ingresar los nombres del tutor.", TxtNombres);
                return false;
            }

            if (string.IsNullOrWhiteSpace(TxtApellidos.Text))
            {
                MostrarAdvertencia("Debe ingresar los apellidos del tutor.", TxtApellidos);
                return false;
            }

            if (string.IsNullOrWhiteSpace(TxtTelefono.Text))
            {
                MostrarAdvertencia("Debe ingresar el teléfono del tutor.", TxtTelefono);
                return false;
            }

            if (string.IsNullOrWhiteSpace(TxtEstudianteVinculado.Text))
            {
                MostrarAdvertencia("Debe indicar el estudiante vinculado.", TxtEstudianteVinculado);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The dialog is modal, so focus moves to the field only after the user closes the warning.
        /// </summary>
        private static void MostrarAdvertencia(string mensaje, Control control)
        {
            MessageBox.Show(mensaje, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
            control.Focus();
        }

        /// <summary>
        /// Copies the selected grid row into the form and switches it to edit mode by setting
        /// _tutorSeleccionado; nothing is saved until Guardar is pressed.
        /// </summary>
        private void BtnEditar_Click(object sender, RoutedEventArgs e)
        {
            if (DgTutores.SelectedItem is not TutorView seleccionado)
            {
                MessageBox.Show("Seleccione un tutor para editar.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _tutorSeleccionado = seleccionado;
            TxtTituloFormulario.Text = "Editar Padre / Tutor";
            BtnGuardar.Content = "Actualizar";

            TxtNombres.Text = seleccionado.Nombres;
            TxtApellidos.Text = seleccionado.Apellidos;
            TxtCedula.Text = seleccionado.Cedula;
            TxtTelefono.Text = seleccionado.Telefono;
            TxtCorreo.Text = seleccionado.Correo;
            TxtEstudianteVinculado.Text = seleccionado.EstudianteVinculado;
            TxtDireccion.Text = seleccionado.Direccion;

            ChkEsPrincipal.IsChecked = seleccionado.EsPrincipal;
            ChkPuedeRetirar.IsChecked = seleccionado.PuedeRetirar;

            // Combos are matched by item text. A stored value that matches no item falls back to
            // the first item, and that first item is what a later save sends.
            SeleccionarCombo(CmbTipoTutor, seleccionado.TipoTutor);
            SeleccionarCombo(CmbEstado, seleccionado.Estado);
        }

        /// <summary>
        /// Asks for confirmation, then asks the service to deactivate the tutor by id and reloads
        /// the list. Without a service, or for a row with no positive id, the row is only removed
        /// from the in-memory list.
        /// </summary>
        private async void BtnEliminar_Click(object sender, RoutedEventArgs e)
        {
            if (DgTutores.SelectedItem is not TutorView seleccionado)
            {
                MessageBox.Show("Seleccione un tutor para eliminar.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var confirmacion = MessageBox.Show(
                $"¿Deseas eliminar a {seleccionado.Nombres} {seleccionado.Apellidos}?",
                "PRIBEREN Enterprise",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirmacion == MessageBoxResult.Yes)
            {
                // A TutorId of 0 or less skips the service and falls through to the in-memory
                // removal below.
                if (_tutorService != null && seleccionado.TutorId > 0)
                {
                    try
                    {
                        await _tutorService.DesactivarAsync(seleccionado.TutorId);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(
                            $"No se pudo eliminar el tutor.\n\n{App.UserSafeError(ex, "Operation")}",
                            "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    await CargarDatosDesdeBaseAsync();
                    PrepararFormulario();
                    return;
                }

                // Removing the row from Tutores alone does not update the grid; AplicarFiltro
                // rebuilds the visible rows and the metrics.
                Tutores.Remove(seleccionado);
                AplicarFiltro();
                PrepararFormulario();
            }
        }

        private void BtnLimpiar_Click(object sender, RoutedEventArgs e)
        {
            PrepararFormulario();
        }

        /// <summary>
        /// Returns the content text of the selected ComboBoxItem. When the selection is not a
        /// ComboBoxItem, it returns the combo's Text, or an empty string if that is null.
        /// </summary>
        private static string ObtenerCombo(ComboBox comboBox)
        {
            if (comboBox.SelectedItem is ComboBoxItem item)
                return item.Content?.ToString() ?? string.Empty;

            return comboBox.Text ?? string.Empty;
        }

        /// <summary>
        /// Selects the first ComboBoxItem whose content text equals the value exactly, case
        /// included, so a value that differs only in case matches nothing. With no match it selects
        /// index 0, and with no items it changes nothing.
        /// </summary>
        private static void SeleccionarCombo(ComboBox comboBox, string valor)
        {
            foreach (var item in comboBox.Items)
            {
                if (item is ComboBoxItem cbi && (cbi.Content?.ToString() ?? string.Empty) == valor)
                {
                    comboBox.SelectedItem = cbi;
                    return;
                }
            }

            if (comboBox.Items.Count > 0)
            {
                comboBox.SelectedIndex = 0;
            }
        }
    }

    // ── Modelo de presentación ────────────────────────────────────────────────
    public class TutorView
    {
        /// <summary>
        /// Zero for rows created in memory; rows from the service get the id they were loaded with.
        /// </summary>
        public int TutorId { get; set; }

        public string Nombres { get; set; } = string.Empty;
        public string Apellidos { get; set; } = string.Empty;
        public string Cedula { get; set; } = string.Empty;
        public string Telefono { get; set; } = string.Empty;
        public string Correo { get; set; } = string.Empty;
        public string TipoTutor { get; set; } = string.Empty;
        public string EstudianteVinculado { get; set; } = string.Empty;
        public string Direccion { get; set; } = string.Empty;
        public bool PuedeRetirar { get; set; }
        public bool EsPrincipal { get; set; }
        /// <summary>
        /// New rows start as "Activo", the exact text ActualizarMetricas counts as active.
        /// </summary>
        public string Estado { get; set; } = "Activo";
        /// <summary>
        /// AplicarFiltro searches these texts, so typing "Sí" matches tutors whose flag is set.
        /// </summary>
        public string PuedeRetirarTexto => PuedeRetirar ? "Sí" : "No";
        public string EsPrincipalTexto => EsPrincipal ? "Sí" : "No";
    }
}
