/*
 * Code-behind for the HR dashboard page. It loads employees, active departments and permission,
 * vacation and sanction records from the injected services, and narrows them to the department
 * chosen in a combo box. From these it writes counts, payroll, a top-five ranking and a headcount
 * split into text blocks and two bound grids. Every refresh goes through CargarDashboardAsync
 * under the _cargando flag, triggered on Loaded, after the Personal and Control dialogs close, by
 * the refresh button and by filter changes. A failed load falls back to zeroed placeholders.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PRIBEREN.Services;
using Microsoft.Extensions.DependencyInjection;

namespace PRIBEREN.WPF.Views.RRHH
{
    public partial class RRHHPage : Page
    {
        private readonly EmpleadoService _empleadoService;
        private readonly DepartamentoService _departamentoService;
        private readonly RRHHControlService _controlService;
        private readonly ObservableCollection<RankingEmpleadoItem> _ranking;
        private readonly ObservableCollection<DepartamentoRRHHItem> _departamentos;
        /// <summary>
        /// True while a load is running; it drops overlapping refresh requests and stops the
        /// SelectionChanged raised by rebuilding the department combo from starting another load.
        /// </summary>
        private bool _cargando;

        /// <summary>
        /// Used when the page is created without arguments: it resolves the three services from the
        /// application container, and GetRequiredService throws if any of them is not registered.
        /// </summary>
        public RRHHPage()
            : this(
                App.CurrentServices.GetRequiredService<EmpleadoService>(),
                App.CurrentServices.GetRequiredService<DepartamentoService>(),
                App.CurrentServices.GetRequiredService<RRHHControlService>())
        {
        }

        public RRHHPage(
            EmpleadoService empleadoService,
            DepartamentoService departamentoService,
            RRHHControlService controlService)
        {
            InitializeComponent();

            _empleadoService = empleadoService;
            _departamentoService = departamentoService;
            _controlService = controlService;
            _ranking = new ObservableCollection<RankingEmpleadoItem>();
            _departamentos = new ObservableCollection<DepartamentoRRHHItem>();

            // The grids stay bound to these same collections; later loads clear and refill them
            // instead of replacing them, so the grids update through collection change
            // notifications.
            DgRanking.ItemsSource = _ranking;
            DgDepartamentos.ItemsSource = _departamentos;

            PrepararFiltros();

            // Data loads only once the page is loaded, so Filtro_SelectionChanged, which checks
            // IsLoaded, ignores the selections made by PrepararFiltros.
            Loaded += async (_, _) => await CargarDashboardAsync();
        }

        /// <summary>
        /// Builds the period list: the current month and the two before it, named in es-DO,
        /// followed by an entry for the whole current year. The chosen period is only echoed in
        /// TxtPeriodoRanking; no figure is filtered by it.
        /// </summary>
        private void PrepararFiltros()
        {
            var cultura = CultureInfo.GetCultureInfo("es-DO");
            CmbPeriodo.Items.Clear();

            for (var i = 0; i < 3; i++)
            {
                var periodo = DateTime.Today.AddMonths(-i);
                CmbPeriodo.Items.Add(new ComboBoxItem { Content = periodo.ToString("MMMM yyyy", cultura) });
            }

            CmbPeriodo.Items.Add(new ComboBoxItem { Content = $"Año {DateTime.Today:yyyy}" });
            CmbPeriodo.SelectedIndex = 0;
            CmbDepartamento.SelectedIndex = 0;
        }

        /// <summary>
        /// Shows a window modally, owned by the window hosting this page and themed first;
        /// ShowDialog blocks until it closes, so callers can reload right after it returns.
        /// </summary>
        private void AbrirVentana(Window window)
        {
            window.Owner = Window.GetWindow(this);
            PRIBEREN.WPF.Helpers.AppThemeManager.PrepareWindow(window);
            window.ShowDialog();
        }

        private async void BtnPersonal_Click(object sender, RoutedEventArgs e)
        {
            AbrirVentana(new RRHHPersonalWindow());
            await CargarDashboardAsync();
        }

        private async void BtnControl_Click(object sender, RoutedEventArgs e)
        {
            AbrirVentana(new RRHHControlWindow());
            await CargarDashboardAsync();
        }

        private void BtnDesarrollo_Click(object sender, RoutedEventArgs e)
        {
            AbrirVentana(new RRHHDesarrolloWindow());
        }

        private async Task CargarDashboardAsync()
        {
            // A call made while another load is running returns at once rather than queuing, so
            // that refresh request is not carried out.
            if (_cargando) return;

            _cargando = true;
            try
            {
                var empleados = await _empleadoService.ObtenerTodosAsync();
                // The department combo is rebuilt before filtering so the filter reads the
                // restored selection; the SelectionChanged events this raises are ignored because
                // _cargando is already set.
                await CargarDepartamentosFiltroAsync();

                var empleadosFiltrados = AplicarFiltroDepartamento(empleados);
                var total = empleadosFiltrados.Count;
                // Active means the Activo flag is set and Estado is not "Inactivo"; inactivos
                // below is the exact complement, so activos + inactivos always equals total.
                var activos = empleadosFiltrados.Count(e => e.Activo && e.Estado != "Inactivo");
                var permisosControl = await _controlService.ObtenerPermisosAsync();
                var vacacionesControl = await _controlService.ObtenerVacacionesAsync();
                var sancionesControl = await _controlService.ObtenerSancionesAsync();
                // Permission, vacation and sanction records are fetched unfiltered, then kept only
                // when their employee is in the filtered set, looked up through this hash set.
                var empleadosIncluidos = empleadosFiltrados.Select(e => e.EmpleadoId).ToHashSet();
                var permisos = permisosControl.Count(e =>
                    empleadosIncluidos.Contains(e.EmpleadoId)
                    && (e.Estado == "Pendiente" || e.Estado == "Aprobado" || e.Estado == "Activo"));
                var vacaciones = vacacionesControl.Count(e =>
                    empleadosIncluidos.Contains(e.EmpleadoId)
                    && (e.Estado == "Pendiente" || e.Estado == "Aprobada"));
                var sanciones = sancionesControl.Count(e =>
                    empleadosIncluidos.Contains(e.EmpleadoId)
                    && (e.Estado == "Abierto" || e.Estado == "Registrada" || e.Estado == "Apelado"));
                var inactivos = empleadosFiltrados.Count(e => !e.Activo || e.Estado == "Inactivo");
                var nomina = empleadosFiltrados
                    .Where(e => e.Activo && e.Estado != "Inactivo")
                    .Sum(e => e.SalarioBase);

                TxtEstadoConexion.Text = "ERP activo: RRHH conectado a PRIBEREN_DB";
                TxtTotalEmpleados.Text = total.ToString(CultureInfo.CurrentCulture);
                TxtEmpleadosActivos.Text = activos.ToString(CultureInfo.CurrentCulture);
                TxtEmpleadosActivosDetalle.Text = $"{activos} activos / {inactivos} inactivos";
                // The share of active employees: 45 active of 60 gives 75%. Math.Round uses
                // banker's rounding, so 62.5 becomes 62.
                TxtAsistenciaPromedio.Text = total == 0 ? "0%" : $"{Math.Round((double)activos / total * 100)}%";
                TxtPermisosActivos.Text = permisos.ToString(CultureInfo.CurrentCulture);
                TxtVacacionesAprobadas.Text = vacaciones.ToString(CultureInfo.CurrentCulture);
                TxtSancionesActivas.Text = sanciones.ToString(CultureInfo.CurrentCulture);
                // Payroll sums SalarioBase of active employees only and is formatted as currency
                // in es-DO whatever the current UI culture is.
                TxtNominaMensual.Text = nomina.ToString("C2", CultureInfo.GetCultureInfo("es-DO"));

                // Order matters: both highlight panels read the first ranking entry, so they must
                // run after CargarRanking has refilled _ranking.
                CargarRanking(empleadosFiltrados);
                CargarDistribucionDepartamentos(empleadosFiltrados);
                ActualizarEmpleadoDestacado();
                ActualizarMejorAnual();

                TxtPeriodoRanking.Text = ObtenerPeriodoSeleccionado();
                TxtMesEmpleado.Text = DateTime.Today.ToString("MMMM yyyy", CultureInfo.GetCultureInfo("es-DO"));
                TxtFechaCalculo.Text = $"Período: {DateTime.Today:dd/MM/yyyy} | Total: {total} | Inactivos: {inactivos}";
            }
            catch (Exception ex)
            {
                // Resets every figure so that no value from an earlier successful load is left
                // beside the warning.
                CargarDashboardVacio();
                MessageBox.Show(
                    "No se pudo cargar RRHH desde PRIBEREN_DB.\n\n" + App.UserSafeError(ex, "Operation"),
                    "PRIBEREN Enterprise",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                // Cleared in finally so that an exception cannot leave the page refusing every
                // later reload.
                _cargando = false;
            }
        }

        private async Task CargarDepartamentosFiltroAsync()
        {
            // Captures the current selection by its text before the items are cleared, because
            // clearing drops the selection.
            var seleccionado = ObtenerDepartamentoSeleccionado();
            var departamentos = await _departamentoService.ObtenerActivosAsync();
            CmbDepartamento.Items.Clear();
            CmbDepartamento.Items.Add("Todos los Departamentos");

            foreach (var departamento in departamentos)
            {
                CmbDepartamento.Items.Add(departamento.Nombre);
            }

            // Restores the previous choice by case-insensitive name; if that department is no
            // longer active, index 0 selects the all-departments entry.
            var indice = 0;
            for (var i = 0; i < CmbDepartamento.Items.Count; i++)
            {
                if ((CmbDepartamento.Items[i]?.ToString() ?? string.Empty)
                    .Equals(seleccionado, StringComparison.OrdinalIgnoreCase))
                {
                    indice = i;
                    break;
                }
            }

            CmbDepartamento.SelectedIndex = indice;
        }

        /// <summary>
        /// Returns the list unchanged when nothing or the all-departments entry is selected;
        /// otherwise it keeps employees whose department name matches case-insensitively, and
        /// employees without a department never match.
        /// </summary>
        private List<PRIBEREN.Data.Entities.Empleado> AplicarFiltroDepartamento(
            List<PRIBEREN.Data.Entities.Empleado> empleados)
        {
            var departamento = ObtenerDepartamentoSeleccionado();
            if (string.IsNullOrWhiteSpace(departamento)
                || departamento == "Todos los Departamentos")
            {
                return empleados;
            }

            return empleados
                .Where(e => (e.Departamento?.Nombre ?? string.Empty)
                    .Equals(departamento, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        private void CargarRanking(List<PRIBEREN.Data.Entities.Empleado> empleados)
        {
            _ranking.Clear();
            var posicion = 1;

            // Top five by score, with ties broken by first name; the score is computed again for
            // the row and gives the same value, since it depends only on the employee and today's
            // date.
            foreach (var empleado in empleados
                .OrderByDescending(CalcularPuntuacion)
                .ThenBy(e => e.Nombres)
                .Take(5))
            {
                _ranking.Add(new RankingEmpleadoItem
                {
                    Posicion = posicion++,
                    Empleado = $"{empleado.Nombres} {empleado.Apellidos}".Trim(),
                    Cargo = empleado.Cargo?.Nombre ?? "Sin cargo",
                    Departamento = empleado.Departamento?.Nombre ?? "Sin departamento",
                    Puntuacion = CalcularPuntuacion(empleado)
                });
            }
        }

        private void CargarDistribucionDepartamentos(List<PRIBEREN.Data.Entities.Empleado> empleados)
        {
            _departamentos.Clear();
            var total = empleados.Count;

            // Employees without a department are grouped as "Sin departamento"; the largest groups
            // come first.
            var grupos = empleados
                .GroupBy(e => e.Departamento?.Nombre ?? "Sin departamento")
                .OrderByDescending(g => g.Count());

            foreach (var grupo in grupos)
            {
                var cantidad = grupo.Count();
                // Each percentage is rounded on its own, so the column need not total 100: three
                // departments of one employee each show 33% apiece.
                var porcentaje = total == 0
                    ? "0%"
                    : $"{Math.Round((double)cantidad / total * 100)}%";

                _departamentos.Add(new DepartamentoRRHHItem
                {
                    Departamento = grupo.Key,
                    Cantidad = cantidad,
                    Porcentaje = porcentaje
                });
            }
        }

        /// <summary>
        /// The employee-of-the-month panel shows the ranking's first entry, or placeholders when
        /// the ranking is empty.
        /// </summary>
        private void ActualizarEmpleadoDestacado()
        {
            var top = _ranking.FirstOrDefault();

            TxtEmpleadoMesNombre.Text = top?.Empleado ?? "Sin datos";
            TxtEmpleadoMesCargo.Text = top?.Cargo ?? "Sin cargo";
            TxtEmpleadoMesDepartamento.Text = top?.Departamento ?? "Sin departamento";
            TxtEmpleadoMesPuntuacion.Text = top == null ? "0 / 100" : $"{top.Puntuacion:N1} / 100";
        }

        /// <summary>
        /// Shows the same first ranking entry as the monthly panel, under a title carrying the
        /// current year.
        /// </summary>
        private void ActualizarMejorAnual()
        {
            var top = _ranking.FirstOrDefault();
            TxtTituloMejorAno.Text = $"Mejor del Año {DateTime.Today:yyyy}";
            TxtMejorAnoNombre.Text = top?.Empleado ?? "Sin datos";
            TxtMejorAnoCargo.Text = top?.Cargo ?? "Sin cargo";
            TxtMejorAnoPromedio.Text = top == null ? "Promedio: 0" : $"Promedio: {top.Puntuacion:N1}";
            TxtMejorAnoDetalle.Text = top == null ? "Fuente: PRIBEREN_DB" : "Departamento: " + top.Departamento;
        }

        /// <summary>
        /// Score out of 100: base 82, plus 8 for the Activo flag, 5 for Estado "Activo", and one
        /// point per calendar year since hiring, up to 5. Seniority compares years only, so a
        /// December hire counts one year by January. Example: an active employee with Estado Activo
        /// hired three years ago scores 82 + 8 + 5 + 3 = 98.
        /// </summary>
        private static double CalcularPuntuacion(PRIBEREN.Data.Entities.Empleado empleado)
        {
            var puntuacion = 82.0;

            if (empleado.Activo) puntuacion += 8;
            if (empleado.Estado == "Activo") puntuacion += 5;
            if (empleado.FechaIngreso.HasValue)
            {
                // Math.Max keeps a future hiring year from subtracting points.
                var antiguedad = Math.Max(0, DateTime.Today.Year - empleado.FechaIngreso.Value.Year);
                puntuacion += Math.Min(5, antiguedad);
            }

            // The parts add up to at most 100, so this cap only matters if the weights change.
            return Math.Min(100, puntuacion);
        }

        /// <summary>
        /// Zeroed placeholder state used after a failed load; the ranking and department grids are
        /// emptied through their bound collections.
        /// </summary>
        private void CargarDashboardVacio()
        {
            TxtEmpleadosActivos.Text = "0";
            TxtEstadoConexion.Text = "ERP sin datos: revise PRIBEREN_DB";
            TxtTotalEmpleados.Text = "0";
            TxtEmpleadosActivosDetalle.Text = "Sin conexion de datos";
            TxtAsistenciaPromedio.Text = "0%";
            TxtPermisosActivos.Text = "0";
            TxtVacacionesAprobadas.Text = "0";
            TxtSancionesActivas.Text = "0";
            TxtNominaMensual.Text = "$0.00";
            _ranking.Clear();
            _departamentos.Clear();
            TxtPeriodoRanking.Text = "Actual";
            TxtMesEmpleado.Text = DateTime.Today.ToString("MMMM yyyy", CultureInfo.GetCultureInfo("es-DO"));
            TxtEmpleadoMesNombre.Text = "Sin datos";
            TxtEmpleadoMesCargo.Text = "Sin cargo";
            TxtEmpleadoMesDepartamento.Text = "Sin departamento";
            TxtEmpleadoMesPuntuacion.Text = "0 / 100";
            TxtTituloMejorAno.Text = $"Mejor del Año {DateTime.Today:yyyy}";
            TxtMejorAnoNombre.Text = "Sin datos";
            TxtMejorAnoCargo.Text = "Sin cargo";
            TxtMejorAnoPromedio.Text = "Promedio: 0";
            TxtMejorAnoDetalle.Text = "Fuente: PRIBEREN_DB";
            TxtFechaCalculo.Text = $"Período: {DateTime.Today:dd/MM/yyyy}";
        }

        private async void BtnActualizarDashboard_Click(object sender, RoutedEventArgs e)
        {
            // Awaits the reload before confirming; CargarDashboardAsync reports its own errors and
            // does not rethrow them.
            await CargarDashboardAsync();
            MessageBox.Show(
                "Dashboard RRHH actualizado correctamente.",
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void Filtro_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selections made before the page loads and those raised while a load rebuilds
            // the department combo.
            if (!IsLoaded || _cargando) return;
            // The task is not awaited; exceptions inside the load are caught there.
            _ = CargarDashboardAsync();
        }

        private string ObtenerPeriodoSeleccionado()
        {
            return ObtenerTextoCombo(CmbPeriodo.SelectedItem) ?? "Actual";
        }

        private string ObtenerDepartamentoSeleccionado()
        {
            return ObtenerTextoCombo(CmbDepartamento.SelectedItem) ?? string.Empty;
        }

        /// <summary>
        /// The period combo holds ComboBoxItem objects whose Content is the text, while
        /// CargarDepartamentosFiltroAsync adds plain strings; returns null when nothing is
        /// selected.
        /// </summary>
        private static string? ObtenerTextoCombo(object? item)
        {
            return item is ComboBoxItem comboItem
                ? comboItem.Content?.ToString()
                : item?.ToString();
        }
    }
}
