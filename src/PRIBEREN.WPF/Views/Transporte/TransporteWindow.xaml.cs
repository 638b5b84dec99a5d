/*
 * Window code-behind for managing transport data in six sections: routes, vehicles, drivers,
 * student assignments, maintenance and incidents, each a read-only grid beside an edit form. On
 * load, and after every successful save or deactivation, CargarDatosDesdeBaseAsync pulls
 * everything from TransporteService in one call, rebinds all six grids and refills the combo boxes
 * whose choices depend on that data. Selecting a grid row copies it into its form. Each Guardar
 * button validates the form, builds a DTO whose id is the selected row's or 0, and runs it through
 * EjecutarAsync, which reloads and then clears the form. Failures surface as warning message boxes
 * instead of propagating.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using PRIBEREN.Services;
using PRIBEREN.WPF.Helpers;
using Microsoft.Extensions.DependencyInjection;

namespace PRIBEREN.WPF.Views.Transporte
{
    public partial class TransporteWindow : Window
    {
        private readonly TransporteService _transporteService;

        /// <summary>
        /// Parameterless path resolves the service from App.CurrentServices. GetRequiredService
        /// throws if TransporteService is not registered, so the window cannot open without it. It
        /// chains to the other constructor so the null check there also applies.
        /// </summary>
        public TransporteWindow()
            : this(App.CurrentServices.GetRequiredService<TransporteService>())
        {
        }

        public TransporteWindow(TransporteService transporteService)
        {
            // Must run first: the named controls used below are assigned only when
            // InitializeComponent loads the XAML.
            InitializeComponent();
            _transporteService = transporteService ?? throw new ArgumentNullException(nameof(transporteService));
            // The same helper call is applied to all six grids, so the grids are configured alike
            // before any data arrives.
            foreach (var grid in new[] { DgRutas, DgVehiculos, DgConductores, DgAsignaciones, DgMantenimientos, DgIncidencias })
                DataGridHelper.ConfigurarSoloLectura(grid);
            // Each status combo starts on its first entry, the same index the Limpiar methods
            // reset to, so a form saved without touching it sends that first status.
            CmbRutaEstado.SelectedIndex = 0;
            CmbVehiculoEstado.SelectedIndex = 0;
            CmbConductorEstado.SelectedIndex = 0;
            CmbAsignacionEstado.SelectedIndex = 0;
            CmbMantenimientoEstado.SelectedIndex = 0;
            CmbIncidenciaEstado.SelectedIndex = 0;
            // Both date pickers default to today, matching what LimpiarMantenimiento and
            // LimpiarIncidencia restore.
            DpMantenimientoFecha.SelectedDate = DateTime.Today;
            DpIncidenciaFecha.SelectedDate = DateTime.Today;
            // Selection handlers are attached in code, and each one ignores a null or foreign
            // selection. That matters because every reload replaces ItemsSource, which clears the
            // selection.
            DgRutas.SelectionChanged += DgRutas_SelectionChanged;
            DgVehiculos.SelectionChanged += DgVehiculos_SelectionChanged;
            DgConductores.SelectionChanged += DgConductores_SelectionChanged;
            DgAsignaciones.SelectionChanged += DgAsignaciones_SelectionChanged;
            DgMantenimientos.SelectionChanged += DgMantenimientos_SelectionChanged;
            DgIncidencias.SelectionChanged += DgIncidencias_SelectionChanged;
            // Data loads only once the window is loaded, not in the constructor.
            // CargarDatosDesdeBaseAsync catches its own exceptions, so nothing escapes this async
            // lambda.
            Loaded += async (_, _) => await CargarDatosDesdeBaseAsync();
        }

        /// <summary>
        /// Loads all transport data in a single service call and spreads it over the grids and
        /// option lists. On failure it shows a warning and returns normally, leaving grids and
        /// combos as they were. EjecutarAsync relies on that, since it goes on to clear the form
        /// even if the reload fails.
        /// </summary>
        private async Task CargarDatosDesdeBaseAsync()
        {
            try
            {
                var datos = await _transporteService.ObtenerAsync();
                // Routes and maintenance rows are projected into RutaView and
                // MantenimientoTransporteItem, while the other grids bind the DTOs directly. The
                // SelectionChanged and Guardar handlers type-test against exactly these classes,
                // so changing a projection means changing those tests too. ToList fixes the rows
                // once rather than re-running the query on each enumeration.
                DgRutas.ItemsSource = datos.Rutas.Select(x => new RutaView
                {
                    RutaId = x.RutaId,
                    Codigo = x.Codigo,
                    NombreRuta = x.NombreRuta,
                    Chofer = x.Chofer,
                    Vehiculo = x.Vehiculo,
                    Placa = x.Placa,
                    HoraSalida = x.HoraSalida,
                    HoraRegreso = x.HoraRegreso,
                    EstudiantesAsignados = x.EstudiantesAsignados,
                    Estado = x.Estado
                }).ToList();
                DgVehiculos.ItemsSource = datos.Vehiculos;
                DgConductores.ItemsSource = datos.Conductores;
                DgAsignaciones.ItemsSource = datos.Asignaciones;
                DgMantenimientos.ItemsSource = datos.Mantenimientos.Select(x => new MantenimientoTransporteItem
                {
                    TransporteMantenimientoId = x.TransporteMantenimientoId,
                    Codigo = x.Codigo,
                    Vehiculo = x.Vehiculo,
                    Fecha = x.Fecha,
                    Descripcion = x.Descripcion,
                    Estado = x.Estado
                }).ToList();
                DgIncidencias.ItemsSource = datos.Incidencias;

                // Vehicles count as selectable unless their Estado is exactly "Inactivo", so any
                // other value, including an empty one, is offered. The plate list is shared by the
                // route and maintenance combos.
                var placas = datos.Vehiculos.Where(x => x.Estado != "Inactivo").Select(x => x.Placa).ToList();
                var rutas = datos.Rutas.Select(x => x.NombreRuta).ToList();
                // Drivers need Estado exactly "Activo" and assignment routes exactly "Activa".
                // These are case-sensitive comparisons, so "activo" is left out. Incident routes
                // use every route regardless of status.
                CargarOpciones(CmbRutaChofer, datos.Conductores.Where(x => x.Estado == "Activo").Select(x => x.Nombre));
                CargarOpciones(CmbRutaVehiculo, placas);
                CargarOpciones(CmbAsignacionEstudiante, datos.EstudiantesActivos);
                CargarOpciones(CmbAsignacionRuta, datos.Rutas.Where(x => x.Estado == "Activa").Select(x => x.NombreRuta));
                CargarOpciones(CmbMantenimientoVehiculo, placas);
                CargarOpciones(CmbIncidenciaRuta, rutas);
            }
            catch (Exception ex)
            {
                // Only a warning: the exception is passed through App.UserSafeError for the
                // message and is not rethrown.
                MessageBox.Show(
                    $"No se pudieron cargar los datos de Transporte desde PRIBEREN_DB.\n\n{App.UserSafeError(ex, "Operation")}",
                    "PRIBEREN Enterprise",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Refills an editable combo without losing what the user typed or had selected. Blank and
        /// whitespace-only names are dropped, and duplicates are removed ignoring case, keeping the
        /// first spelling. For example "BUS-1", "bus-1", " " gives a single "BUS-1".
        /// </summary>
        private static void CargarOpciones(ComboBox combo, IEnumerable<string> opciones)
        {
            // Text is saved before the source is replaced, because swapping ItemsSource can reset
            // the combo's text. It is restored after the swap.
            var texto = combo.Text;
            combo.ItemsSource = opciones.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            combo.Text = texto;
        }

        /// <summary>
        /// Shared run order for every write: the action, then a full reload, then clearing the
        /// form. If the action throws, neither the reload nor the clear happens, so the user's
        /// input stays in the form for correction. The message reads "No se pudo" plus operacion,
        /// for example "No se pudo guardar la ruta."
        /// </summary>
        private async Task EjecutarAsync(string operacion, Func<Task> accion, Action limpiar)
        {
            try
            {
                await accion();
                // The reload comes before the clear, so the form is emptied after the grids have
                // been rebound. The clear therefore also drops any selection the rebinding might
                // leave.
                await CargarDatosDesdeBaseAsync();
                limpiar();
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
        /// Passes when the text has at least one non-whitespace character. Otherwise it warns,
        /// moves focus to the control and returns false. Callers stop at the first false, so only
        /// one message appears per click. Only emptiness is checked here; the trimmed value is what
        /// gets saved.
        /// </summary>
        private static bool ValidarTexto(Control control, string texto, string mensaje)
        {
            if (!string.IsNullOrWhiteSpace(texto)) return true;
            Avisar(mensaje);
            control.Focus();
            return false;
        }

        private static void Avisar(string mensaje)
            => MessageBox.Show(mensaje, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);

        /// <summary>
        /// Copies the selected route into the form. A null selection, for example after a reload or
        /// LimpiarRuta, returns early and leaves the fields as they are.
        /// </summary>
        private void DgRutas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DgRutas.SelectedItem is not RutaView ruta) return;
            TxtRutaNombre.Text = ruta.NombreRuta;
            CmbRutaChofer.Text = ruta.Chofer;
            CmbRutaVehiculo.Text = ruta.Placa;
            TxtRutaHoraSalida.Text = ruta.HoraSalida;
            TxtRutaHoraRegreso.Text = ruta.HoraRegreso;
            FormHelper.SelectComboText(CmbRutaEstado, ruta.Estado);
        }

        private async void BtnGuardarRuta_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarTexto(TxtRutaNombre, TxtRutaNombre.Text, "Debe ingresar el nombre de la ruta.")) return;
            if (!ValidarTexto(CmbRutaChofer, CmbRutaChofer.Text, "Seleccione o escriba el conductor.")) return;
            if (!ValidarTexto(CmbRutaVehiculo, CmbRutaVehiculo.Text, "Seleccione o escriba la placa del vehículo.")) return;
            // The id is read when EjecutarAsync invokes the lambda, which is before the reload. It
            // is therefore the row selected at click time, or 0 when none is selected. All text is
            // trimmed, so "  Ruta 1 " is sent as "Ruta 1".
            await EjecutarAsync("guardar la ruta", () => _transporteService.GuardarRutaAsync(new TransporteRutaDto
            {
                RutaId = DgRutas.SelectedItem is RutaView ruta ? ruta.RutaId : 0,
                NombreRuta = TxtRutaNombre.Text.Trim(),
                Chofer = CmbRutaChofer.Text.Trim(),
                Placa = CmbRutaVehiculo.Text.Trim(),
                HoraSalida = TxtRutaHoraSalida.Text.Trim(),
                HoraRegreso = TxtRutaHoraRegreso.Text.Trim(),
                Estado = FormHelper.GetComboText(CmbRutaEstado)
            }), LimpiarRuta);
        }

        /// <summary>
        /// Only a selected row can be deactivated. Otherwise the user is warned and no service call
        /// is made.
        /// </summary>
        private async void BtnDesactivarRuta_Click(object sender, RoutedEventArgs e)
        {
            if (DgRutas.SelectedItem is not RutaView ruta)
            {
                Avisar("Seleccione una ruta para desactivar.");
                return;
            }
            await EjecutarAsync("desactivar la ruta", () => _transporteService.DesactivarRutaAsync(ruta.RutaId), LimpiarRuta);
        }

        private void BtnLimpiarRuta_Click(object sender, RoutedEventArgs e) => LimpiarRuta();

        private void LimpiarRuta()
        {
            // Clearing the selection raises SelectionChanged, but the handler returns on null, so
            // the fields are reset here explicitly.
            DgRutas.SelectedItem = null;
            TxtRutaNombre.Clear();
            CmbRutaChofer.Text = string.Empty;
            CmbRutaVehiculo.Text = string.Empty;
            TxtRutaHoraSalida.Clear();
            TxtRutaHoraRegreso.Clear();
            CmbRutaEstado.SelectedIndex = 0;
        }

        private void DgVehiculos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DgVehiculos.SelectedItem is not TransporteVehiculoDto vehiculo) return;
            TxtVehiculoTipo.Text = vehiculo.Tipo;
            TxtVehiculoPlaca.Text = vehiculo.Placa;
            // Written with the current culture, the same culture int.TryParse uses when the value
            // is read back on save.
            TxtVehiculoCapacidad.Text = vehiculo.Capacidad.ToString(CultureInfo.CurrentCulture);
            FormHelper.SelectComboText(CmbVehiculoEstado, vehiculo.Estado);
        }

        private async void BtnGuardarVehiculo_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarTexto(TxtVehiculoTipo, TxtVehiculoTipo.Text, "Debe ingresar el tipo de vehículo.")) return;
            if (!ValidarTexto(TxtVehiculoPlaca, TxtVehiculoPlaca.Text, "Debe ingresar la placa.")) return;
            // int.TryParse with default settings allows surrounding spaces and an optional sign
            // but no group separators. So "40" or " 40 " parse, while "1,000" or "1.000" fail and
            // stop the save with a warning.
            if (!int.TryParse(TxtVehiculoCapacidad.Text.Trim(), out var capacidad))
            {
                Avisar("Debe ingresar una capacidad válida.");
                TxtVehiculoCapacidad.Focus();
                return;
            }
            // The selected row's VehiculoId is reused, or 0 when nothing is selected, just as with
            // routes. The capacity sent is the value parsed above.
            await EjecutarAsync("guardar el vehículo", () => _transporteService.GuardarVehiculoAsync(new TransporteVehiculoDto
            {
                VehiculoId = DgVehiculos.SelectedItem is TransporteVehiculoDto vehiculo ? vehiculo.VehiculoId : 0,
                Tipo = TxtVehiculoTipo.Text.Trim(),
                Placa = TxtVehiculoPlaca.Text.Trim(),
                Capacidad = capacidad,
                Estado = FormHelper.GetComboText(CmbVehiculoEstado)
            }), LimpiarVehiculo);
        }

        private async void BtnDesactivarVehiculo_Click(object sender, RoutedEventArgs e)
        {
            if (DgVehiculos.SelectedItem is not TransporteVehiculoDto vehiculo)
            {
                Avisar("Seleccione un vehículo para desactivar.");
                return;
            }
            await EjecutarAsync("desactivar el vehículo", () => _transporteService.DesactivarVehiculoAsync(vehiculo.VehiculoId), LimpiarVehiculo);
        }

        private void BtnLimpiarVehiculo_Click(object sender, RoutedEventArgs e) => LimpiarVehiculo();

        /// <summary>
        /// Same reset pattern as LimpiarRuta: selection first, then each field, with the status set
        /// back to its first entry.
        /// </summary>
        private void LimpiarVehiculo()
        {
            DgVehiculos.SelectedItem = null;
            TxtVehiculoTipo.Clear();
            TxtVehiculoPlaca.Clear();
            TxtVehiculoCapacidad.Clear();
            CmbVehiculoEstado.SelectedIndex = 0;
        }

        private void DgConductores_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DgConductores.SelectedItem is not TransporteConductorDto conductor) return;
            TxtConductorNombre.Text = conductor.Nombre;
            TxtConductorLicencia.Text = conductor.Licencia;
            TxtConductorTelefono.Text = conductor.Telefono;
            FormHelper.SelectComboText(CmbConductorEstado, conductor.Estado);
        }

        private async void BtnGuardarConductor_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarTexto(TxtConductorNombre, TxtConductorNombre.Text, "Debe ingresar el nombre del conductor.")) return;
            if (!ValidarTexto(TxtConductorLicencia, TxtConductorLicencia.Text, "Debe ingresar la licencia.")) return;
            if (!ValidarTexto(TxtConductorTelefono, TxtConductorTelefono.Text, "Debe ingresar el teléfono.")) return;
            // The driver id travels in ChoferId. Name, license and phone were all required
            // non-blank by the checks above.
            await EjecutarAsync("guardar el conductor", () => _transporteService.GuardarConductorAsync(new TransporteConductorDto
            {
                ChoferId = DgConductores.SelectedItem is TransporteConductorDto conductor ? conductor.ChoferId : 0,
                Nombre = TxtConductorNombre.Text.Trim(),
                Licencia = TxtConductorLicencia.Text.Trim(),
                Telefono = TxtConductorTelefono.Text.Trim(),
                Estado = FormHelper.GetComboText(CmbConductorEstado)
            }), LimpiarConductor);
        }

        private async void BtnDesactivarConductor_Click(object sender, RoutedEventArgs e)
        {
            if (DgConductores.SelectedItem is not TransporteConductorDto conductor)
            {
                Avisar("Seleccione un conductor para desactivar.");
                return;
            }
            await EjecutarAsync("desactivar el conductor", () => _transporteService.DesactivarConductorAsync(conductor.ChoferId), LimpiarConductor);
        }

        private void BtnLimpiarConductor_Click(object sender, RoutedEventArgs e) => LimpiarConductor();

        private void LimpiarConductor()
        {
            DgConductores.SelectedItem = null;
            TxtConductorNombre.Clear();
            TxtConductorLicencia.Clear();
            TxtConductorTelefono.Clear();
            CmbConductorEstado.SelectedIndex = 0;
        }

        private void DgAsignaciones_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DgAsignaciones.SelectedItem is not TransporteAsignacionDto asignacion) return;
            // Student and route are set as combo text. The option lists hold only active students
            // and routes with status "Activa", so an older assignment may show a name that is not
            // among the current choices.
            CmbAsignacionEstudiante.Text = asignacion.Estudiante;
            CmbAsignacionRuta.Text = asignacion.Ruta;
            TxtAsignacionParada.Text = asignacion.Parada;
            FormHelper.SelectComboText(CmbAsignacionEstado, asignacion.Estado);
        }

        private async void BtnGuardarAsignacion_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarTexto(CmbAsignacionEstudiante, CmbAsignacionEstudiante.Text, "Seleccione o escriba un estudiante activo.")) return;
            if (!ValidarTexto(CmbAsignacionRuta, CmbAsignacionRuta.Text, "Seleccione la ruta.")) return;
            if (!ValidarTexto(TxtAsignacionParada, TxtAsignacionParada.Text, "Debe ingresar la parada.")) return;
            // Saves by names, not ids: the student and route are sent as the trimmed combo text,
            // and matching them to records is left to the service.
            await EjecutarAsync("guardar la asignación", () => _transporteService.GuardarAsignacionAsync(new TransporteAsignacionDto
            {
                RutaEstudianteId = DgAsignaciones.SelectedItem is TransporteAsignacionDto asignacion ? asignacion.RutaEstudianteId : 0,
                Estudiante = CmbAsignacionEstudiante.Text.Trim(),
                Ruta = CmbAsignacionRuta.Text.Trim(),
                Parada = TxtAsignacionParada.Text.Trim(),
                Estado = FormHelper.GetComboText(CmbAsignacionEstado)
            }), LimpiarAsignacion);
        }

        private async void BtnDesactivarAsignacion_Click(object sender, RoutedEventArgs e)
        {
            if (DgAsignaciones.SelectedItem is not TransporteAsignacionDto asignacion)
            {
                Avisar("Seleccione una asignación para desactivar.");
                return;
            }
            await EjecutarAsync("desactivar la asignación", () => _transporteService.DesactivarAsignacionAsync(asignacion.RutaEstudianteId), LimpiarAsignacion);
        }

        private void BtnLimpiarAsignacion_Click(object sender, RoutedEventArgs e) => LimpiarAsignacion();

        private void LimpiarAsignacion()
        {
            DgAsignaciones.SelectedItem = null;
            CmbAsignacionEstudiante.Text = string.Empty;
            CmbAsignacionRuta.Text = string.Empty;
            TxtAsignacionParada.Clear();
            CmbAsignacionEstado.SelectedIndex = 0;
        }

        private void DgMantenimientos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DgMantenimientos.SelectedItem is not MantenimientoTransporteItem mantenimiento) return;
            CmbMantenimientoVehiculo.Text = mantenimiento.Vehiculo;
            TxtMantenimientoDescripcion.Text = mantenimiento.Descripcion;
            // A DateTime is assigned to a nullable SelectedDate, so a selected row always fills
            // the picker.
            DpMantenimientoFecha.SelectedDate = mantenimiento.Fecha;
            FormHelper.SelectComboText(CmbMantenimientoEstado, mantenimiento.Estado);
        }

        private async void BtnGuardarMantenimiento_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarTexto(CmbMantenimientoVehiculo, CmbMantenimientoVehiculo.Text, "Seleccione o escriba la placa del vehículo.")) return;
            if (!ValidarTexto(TxtMantenimientoDescripcion, TxtMantenimientoDescripcion.Text, "Debe ingresar la descripción.")) return;
            // The id comes from the projected MantenimientoTransporteItem. If the date picker was
            // cleared, today's date is sent in its place.
            await EjecutarAsync("guardar el mantenimiento", () => _transporteService.GuardarMantenimientoAsync(new TransporteMantenimientoDto
            {
                TransporteMantenimientoId = DgMantenimientos.SelectedItem is MantenimientoTransporteItem mantenimiento ? mantenimiento.TransporteMantenimientoId : 0,
                Vehiculo = CmbMantenimientoVehiculo.Text.Trim(),
                Descripcion = TxtMantenimientoDescripcion.Text.Trim(),
                Fecha = DpMantenimientoFecha.SelectedDate ?? DateTime.Today,
                Estado = FormHelper.GetComboText(CmbMantenimientoEstado)
            }), LimpiarMantenimiento);
        }

        private void BtnLimpiarMantenimiento_Click(object sender, RoutedEventArgs e) => LimpiarMantenimiento();

        private void LimpiarMantenimiento()
        {
            DgMantenimientos.SelectedItem = null;
            CmbMantenimientoVehiculo.Text = string.Empty;
            TxtMantenimientoDescripcion.Clear();
            // Resets the date to today rather than leaving it empty, matching the constructor
            // default.
            DpMantenimientoFecha.SelectedDate = DateTime.Today;
            CmbMantenimientoEstado.SelectedIndex = 0;
        }

        private void DgIncidencias_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DgIncidencias.SelectedItem is not TransporteIncidenciaDto incidencia) return;
            CmbIncidenciaRuta.Text = incidencia.Ruta;
            TxtIncidenciaDescripcion.Text = incidencia.Descripcion;
            DpIncidenciaFecha.SelectedDate = incidencia.Fecha;
            FormHelper.SelectComboText(CmbIncidenciaEstado, incidencia.Estado);
        }

        private async void BtnGuardarIncidencia_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarTexto(CmbIncidenciaRuta, CmbIncidenciaRuta.Text, "Seleccione la ruta.")) return;
            if (!ValidarTexto(TxtIncidenciaDescripcion, TxtIncidenciaDescripcion.Text, "Debe ingresar la descripción.")) return;
            // Same shape as the maintenance save: the selected row's id or 0, trimmed texts, and
            // today's date when the picker is empty.
            await EjecutarAsync("guardar la incidencia", () => _transporteService.GuardarIncidenciaAsync(new TransporteIncidenciaDto
            {
                TransporteIncidenciaId = DgIncidencias.SelectedItem is TransporteIncidenciaDto incidencia ? incidencia.TransporteIncidenciaId : 0,
                Ruta = CmbIncidenciaRuta.Text.Trim(),
                Descripcion = TxtIncidenciaDescripcion.Text.Trim(),
                Fecha = DpIncidenciaFecha.SelectedDate ?? DateTime.Today,
                Estado = FormHelper.GetComboText(CmbIncidenciaEstado)
            }), LimpiarIncidencia);
        }

        private void BtnLimpiarIncidencia_Click(object sender, RoutedEventArgs e) => LimpiarIncidencia();

        private void LimpiarIncidencia()
        {
            DgIncidencias.SelectedItem = null;
            CmbIncidenciaRuta.Text = string.Empty;
            TxtIncidenciaDescripcion.Clear();
            DpIncidenciaFecha.SelectedDate = DateTime.Today;
            CmbIncidenciaEstado.SelectedIndex = 0;
        }

        /// <summary>
        /// Closes this window only; no data is saved by closing.
        /// </summary>
        private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();
    }
}
