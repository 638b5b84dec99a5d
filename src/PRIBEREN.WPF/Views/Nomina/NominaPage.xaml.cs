/*
 * Shows the payroll list page. On each Loaded event it fetches all payrolls from NominaService and
 * copies them into NominaViewItem rows. It then rebuilds the grid, KPI totals, percentage bars and
 * count summary from that one collection. A failed load shows a warning and leaves an empty list,
 * so the indicators fall back to zero. Typing in the search box only swaps the grid's source for a
 * filtered list, and the KPIs and bars keep describing the full set. Closing the processes window
 * triggers a reload; closing the management window does not.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using PRIBEREN.Data.Entities;
using PRIBEREN.Services;
using PRIBEREN.WPF.Helpers;
using Microsoft.Extensions.DependencyInjection;

namespace PRIBEREN.WPF.Views.Nomina;

/// <summary>
/// Same shape and formatting as NominaHistoricoGestionItem, filled from the Nomina entity by
/// ConvertirAVista. Its PeriodoTexto and EstadoTexto are also what the search box matches against.
/// </summary>
public class NominaViewItem
{
    private static readonly System.Globalization.CultureInfo Cultura = System.Globalization.CultureInfo.GetCultureInfo("es-DO");

    public int NominaId { get; set; }
    public string NumeroNomina { get; set; } = string.Empty;
    public DateTime FechaGeneracion { get; set; }
    public DateTime PeriodoInicio { get; set; }
    public DateTime PeriodoFin { get; set; }
    public decimal TotalBruto { get; set; }
    public decimal TotalDescuentos { get; set; }
    public decimal TotalNeto { get; set; }
    public bool Procesada { get; set; }
    public string Observaciones { get; set; } = string.Empty;
    public string PeriodoTexto => $"{PeriodoInicio:dd/MM/yyyy} - {PeriodoFin:dd/MM/yyyy}";
    public string FechaGeneracionTexto => FechaGeneracion.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.CurrentCulture);
    public string TotalBrutoTexto => TotalBruto.ToString("C2", Cultura);
    public string TotalDescuentosTexto => TotalDescuentos.ToString("C2", Cultura);
    public string TotalNetoTexto => TotalNeto.ToString("C2", Cultura);
    public string EstadoTexto => Procesada ? "Procesada" : "Abierta";
}

public partial class NominaPage : Page
{
    /// <summary>
    /// Replaced with a new collection on each load rather than changed in place. The grid, the KPIs
    /// and the filter all read this field again after a load.
    /// </summary>
    private ObservableCollection<NominaViewItem> _nominas = new();
    private readonly NominaService _nominaService;

    public NominaPage()
    {
        InitializeComponent();
        // GetRequiredService throws if NominaService is not registered, so a missing registration
        // fails when the page is built, not when it loads.
        _nominaService = App.CurrentServices.GetRequiredService<NominaService>();
        DataGridHelper.ConfigurarSoloLectura(DgNominas);
        // Loaded can fire again when the page is put back into a visual tree, and each time the
        // list is fetched again.
        Loaded += NominaPage_Loaded;
    }

    /// <summary>
    /// Takes the service from the caller and is otherwise set up the same way as the parameterless
    /// constructor.
    /// </summary>
    public NominaPage(NominaService nominaService)
    {
        InitializeComponent();
        _nominaService = nominaService;
        DataGridHelper.ConfigurarSoloLectura(DgNominas);
        Loaded += NominaPage_Loaded;
    }

    private async void NominaPage_Loaded(object sender, RoutedEventArgs e)
    {
        await CargarNominasAsync();
    }

    private async Task CargarNominasAsync()
    {
        // This check sits outside the try, so its exception never becomes the warning box below.
        if (_nominaService is null)
        {
            throw new InvalidOperationException("El servicio de nómina no está disponible.");
        }

        try
        {
            var nominas = await _nominaService.ObtenerTodasAsync();
            _nominas = new ObservableCollection<NominaViewItem>(nominas.Select(ConvertirAVista));
            RefrescarGrid();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "No se pudieron cargar las nóminas desde PRIBEREN_DB.\n\n" + App.UserSafeError(ex, "Nomina/CargarResumen"),
                "PRIBEREN Enterprise",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            // An empty collection makes the KPIs read zero instead of keeping the numbers from a
            // previous load.
            _nominas = new ObservableCollection<NominaViewItem>();
            RefrescarGrid();
        }
    }

    private static NominaViewItem ConvertirAVista(PRIBEREN.Data.Entities.Nomina nomina)
    {
        return new NominaViewItem
        {
            NominaId = nomina.NominaId,
            NumeroNomina = nomina.NumeroNomina,
            FechaGeneracion = nomina.FechaGeneracion,
            PeriodoInicio = nomina.PeriodoInicio,
            PeriodoFin = nomina.PeriodoFin,
            TotalBruto = nomina.TotalBruto,
            TotalDescuentos = nomina.TotalDescuentos,
            TotalNeto = nomina.TotalNeto,
            Procesada = nomina.Procesada,
            Observaciones = nomina.Observaciones
        };
    }

    private void RefrescarGrid()
    {
        // Clearing the source first makes the DataGrid drop its current rows and bind again,
        // including after a filter had put a list in its place.
        DgNominas.ItemsSource = null;
        DgNominas.ItemsSource = _nominas;
        ActualizarKPIs();
        ActualizarGraficos();
        ActualizarResumen(_nominas.Count);
    }

    private void ActualizarKPIs()
    {
        // Amounts use es-DO like the row text, while the counts use the current culture.
        var cultura = System.Globalization.CultureInfo.GetCultureInfo("es-DO");

        TxtTotalNominas.Text = _nominas.Count.ToString(System.Globalization.CultureInfo.CurrentCulture);
        TxtTotalBruto.Text = _nominas.Sum(x => x.TotalBruto).ToString("C2", cultura);
        TxtTotalDescuentos.Text = _nominas.Sum(x => x.TotalDescuentos).ToString("C2", cultura);
        TxtTotalNeto.Text = _nominas.Sum(x => x.TotalNeto).ToString("C2", cultura);
        TxtProcesadas.Text = _nominas.Count(x => x.Procesada).ToString(System.Globalization.CultureInfo.CurrentCulture);
    }

    private void ActualizarGraficos()
    {
        var totalBruto = _nominas.Sum(x => x.TotalBruto);
        var totalDescuentos = _nominas.Sum(x => x.TotalDescuentos);
        var totalNeto = _nominas.Sum(x => x.TotalNeto);
        // With no rows or a gross total of zero, dividing by 1 avoids a DivideByZeroException, and
        // the gross bar still shows 100%.
        var baseGrafico = totalBruto == 0 ? 1m : totalBruto;

        var porcentajeBruto = 100.0;
        // Shares are relative to gross. For example, bruto 1000, descuentos 150 and neto 850 give
        // 15% and 85%.
        var porcentajeDescuentos = (double)((totalDescuentos / baseGrafico) * 100m);
        var porcentajeNeto = (double)((totalNeto / baseGrafico) * 100m);

        PbBruto.Value = porcentajeBruto;
        PbDescuentos.Value = porcentajeDescuentos;
        PbNeto.Value = porcentajeNeto;

        // The 0 pattern rounds each share to a whole number for display only; the bars keep the
        // exact value.
        TxtGraficoBruto.Text = $"{porcentajeBruto:0}%";
        TxtGraficoDescuentos.Text = $"{porcentajeDescuentos:0}%";
        TxtGraficoNeto.Text = $"{porcentajeNeto:0}%";

        // An empty list divides by 1, so both status bars show 0% instead of NaN.
        var total = _nominas.Count == 0 ? 1 : _nominas.Count;
        var procesadas = _nominas.Count(x => x.Procesada);
        var abiertas = _nominas.Count(x => !x.Procesada);
        // Example: 3 processed of 4 gives 75% and 25%. The two always add to 100 whenever the list
        // is not empty.
        var porcentajeProcesadas = procesadas * 100.0 / total;
        var porcentajeAbiertas = abiertas * 100.0 / total;

        PbProcesadas.Value = porcentajeProcesadas;
        PbAbiertas.Value = porcentajeAbiertas;
        TxtPorcentajeProcesadas.Text = $"{porcentajeProcesadas:0}%";
        TxtPorcentajeAbiertas.Text = $"{porcentajeAbiertas:0}%";
    }

    private void ActualizarResumen(int cantidadMostrada)
    {
        // cantidadMostrada is the number of visible rows; the second number is the full loaded
        // list.
        TxtResumenNominas.Text = $"Mostrando {cantidadMostrada} de {_nominas.Count} nóminas";
    }

    private void BtnGestion_Click(object sender, RoutedEventArgs e)
    {
        var window = new NominaGestionWindow
        {
            Owner = Window.GetWindow(this)
        };
        AppThemeManager.PrepareWindow(window);
        // ShowDialog blocks until the window closes, and no reload follows.
        window.ShowDialog();
    }

    private async void BtnProcesos_Click(object sender, RoutedEventArgs e)
    {
        var window = new NominaProcesosWindow
        {
            Owner = Window.GetWindow(this)
        };
        AppThemeManager.PrepareWindow(window);
        // The reload runs only after this modal window closes, so changes made there reach the
        // grid.
        window.ShowDialog();

        // Recargar datos al cerrar la ventana de procesos
        await CargarNominasAsync();
    }

    private void TxtBuscar_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Trimming stops leading or trailing spaces from blocking a match.
        var filtro = TxtBuscar.Text.Trim();

        if (string.IsNullOrWhiteSpace(filtro))
        {
            // An empty box restores the full list without a reload or a KPI recount.
            DgNominas.ItemsSource = _nominas;
            ActualizarResumen(_nominas.Count);
            return;
        }

        // Case-insensitive substring match across the number, the formatted period, the status
        // word and the observations. For example, abierta matches every unprocessed row. Amounts
        // are not searched.
        var filtradas = _nominas.Where(x =>
            x.NumeroNomina.Contains(filtro, StringComparison.OrdinalIgnoreCase)
            || x.PeriodoTexto.Contains(filtro, StringComparison.OrdinalIgnoreCase)
            || x.EstadoTexto.Contains(filtro, StringComparison.OrdinalIgnoreCase)
            || x.Observaciones.Contains(filtro, StringComparison.OrdinalIgnoreCase)).ToList();

        // Only the grid source changes here; the KPIs and bars still describe the whole loaded
        // list.
        DgNominas.ItemsSource = filtradas;
        ActualizarResumen(filtradas.Count);
    }
}
