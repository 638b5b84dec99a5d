/*
 * A WPF dashboard page that shows school-wide counts, money totals, recent activity and alert
 * messages for the signed-in user. The constructor resolves the dashboard service and user session
 * from the app's service provider, fills the header, then shows an all-zero placeholder summary so
 * the page has content before data arrives. Once the page loads, one async query replaces that
 * placeholder. If the query fails, the zeros are restored and a critical alert is shown. Both
 * paths go through one method that writes every text block and refills the bound activity
 * collection.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using PRIBEREN.Security;
using PRIBEREN.Services;
using Microsoft.Extensions.DependencyInjection;

namespace PRIBEREN.WPF.Views.Dashboard;

public partial class DashboardPage : System.Windows.Controls.Page
{
    private readonly DashboardService _dashboardService;
    private readonly CurrentUserSession _session;
    /// <summary>
    /// Bound once as the grid's ItemsSource and refilled in place, so the grid updates without
    /// rebinding.
    /// </summary>
    private readonly ObservableCollection<DashboardActividadDto> _actividad = [];
    /// <summary>
    /// Set while a refresh is running, so an overlapping call from another Loaded event does not
    /// start a second query.
    /// </summary>
    private bool _loading;

    public DashboardPage()
    {
        InitializeComponent();

        _dashboardService = App.CurrentServices.GetRequiredService<DashboardService>();
        _session = App.CurrentServices.GetRequiredService<CurrentUserSession>();

        ConfigurarDashboard();
        CargarResumenBase();
        DgActividad.ItemsSource = _actividad;

        // The query waits for Loaded so the placeholder is shown first. Exceptions are caught
        // inside the method, so the async lambda does not throw.
        Loaded += async (_, _) => await CargarResumenDbAsync();
    }

    private void ConfigurarDashboard()
    {
        // The es-DO culture renders weekday and month names in Spanish, with literal "de"
        // separators.
        TxtFecha.Text = DateTime.Now.ToString("dddd, dd 'de' MMMM 'de' yyyy", CultureInfo.GetCultureInfo("es-DO"));
        // Falls back to the login name when the full name is null, empty or whitespace.
        TxtCurrentUser.Text = string.IsNullOrWhiteSpace(_session.NombreCompleto)
            ? _session.UsuarioLogin
            : _session.NombreCompleto;
        TxtSystemStatus.Text = _session.EsCuentaMaestra ? "Cuenta maestra autenticada" : "Sesión autenticada";

        DgActividad.IsReadOnly = true;
        DgActividad.CanUserAddRows = false;
        DgActividad.CanUserDeleteRows = false;
        DgActividad.CanUserResizeColumns = false;
        DgActividad.CanUserResizeRows = false;
        DgActividad.CanUserReorderColumns = false;
        DgActividad.SelectionMode = System.Windows.Controls.DataGridSelectionMode.Single;
        DgActividad.SelectionUnit = System.Windows.Controls.DataGridSelectionUnit.FullRow;
    }

    private async Task CargarResumenDbAsync()
    {
        // A call made while a refresh is still running returns at once instead of queuing.
        if (_loading)
        {
            return;
        }

        _loading = true;
        TxtConnectionStatus.Text = "Actualizando...";

        try
        {
            var resumen = await _dashboardService.ObtenerResumenAsync();
            AplicarResumen(resumen);
            TxtConnectionStatus.Text = "Conectado a PRIBEREN_DB";
        }
        catch (Exception ex)
        {
            App.WriteCriticalLog(ex, "Dashboard");
            // CargarResumenBase hides the critical border and overwrites the info alert, so the
            // failure messages must be set after it.
            CargarResumenBase();
            TxtConnectionStatus.Text = "No se pudo actualizar";
            TxtInfoAlert.Text = "El dashboard no pudo consultar PRIBEREN_DB. Revise el registro técnico antes de continuar.";
            CriticalAlertBorder.Visibility = Visibility.Visible;
            TxtCriticalAlert.Text = "Las métricas permanecen en cero para evitar mostrar información inventada.";
        }
        finally
        {
            // Reset in finally so a failed query does not block later refreshes.
            _loading = false;
        }
    }

    private void CargarResumenBase()
    {
        // Zero metrics and one pending activity row. AlertaCritica is null, so AplicarResumen
        // collapses the critical banner.
        AplicarResumen(new DashboardResumenDto
        {
            EstudiantesActivos = 0,
            DocentesActivos = 0,
            EmpleadosActivos = 0,
            IngresosMes = 0m,
            Inscripciones = 0,
            AsistenciaPromedio = 0m,
            UltimaNomina = 0m,
            Libros = 0,
            ActividadReciente =
            [
                new DashboardActividadDto
                {
                    Hora = "--:--",
                    Modulo = "Sistema",
                    Descripcion = "Esperando información de PRIBEREN_DB.",
                    Estado = "Pendiente"
                }
            ],
            AlertaInformativa = "Validando información persistida...",
            AlertaOperativa = "Las alertas operativas se cargarán desde la base de datos.",
            AlertaPositiva = "El estado de RR. HH. y Nómina se verificará al conectar.",
            AlertaCritica = null
        });
    }

    private void AplicarResumen(DashboardResumenDto resumen)
    {
        var culture = CultureInfo.GetCultureInfo("es-DO");

        TxtEstudiantes.Text = resumen.EstudiantesActivos.ToString("N0", culture);
        TxtDocentes.Text = resumen.DocentesActivos.ToString("N0", culture);
        TxtEmpleados.Text = resumen.EmpleadosActivos.ToString("N0", culture);
        TxtIngresos.Text = resumen.IngresosMes.ToString("C2", culture);
        TxtInscripciones.Text = resumen.Inscripciones.ToString("N0", culture);
        // Rounds to one decimal, e.g. 92.46 shows as "92.5%". The number is formatted with the
        // thread's current culture, not es-DO.
        TxtAsistencia.Text = $"{resumen.AsistenciaPromedio:N1}%";
        TxtNomina.Text = resumen.UltimaNomina.ToString("C2", culture);
        TxtLibros.Text = resumen.Libros.ToString("N0", culture);

        // Clears and adds rather than assigning a new collection, so the grid's binding to this
        // instance stays valid.
        _actividad.Clear();
        foreach (var item in resumen.ActividadReciente)
        {
            _actividad.Add(item);
        }

        TxtInfoAlert.Text = resumen.AlertaInformativa;
        TxtOperationalAlert.Text = resumen.AlertaOperativa;
        TxtPositiveAlert.Text = resumen.AlertaPositiva;

        // Whitespace-only critical text counts as no alert, so the border collapses even though
        // that text is still assigned below.
        var hayCritica = !string.IsNullOrWhiteSpace(resumen.AlertaCritica);
        CriticalAlertBorder.Visibility = hayCritica ? Visibility.Visible : Visibility.Collapsed;
        TxtCriticalAlert.Text = resumen.AlertaCritica ?? string.Empty;
    }
}
