/*
 * A WPF window for browsing a catalog of reports, previewing one report for a date range, and
 * exporting it to PDF or CSV or sending it to a printer. On load it opens a dependency-injection
 * scope and resolves the report service and the user session from it, and it disposes that scope
 * when the window closes. The catalog is fetched into a collection, then filtered by module and
 * search text into the catalog grid. A preview is generated on demand and cached under a key built
 * from report code and dates, so exports and printing reuse it. Each completed output is recorded
 * through the service, and a failure there only raises a warning.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using PRIBEREN.Notifications;
using PRIBEREN.Reporting;
using PRIBEREN.Security;
using PRIBEREN.Services;
using PRIBEREN.WPF.Helpers;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace PRIBEREN.WPF.Views.Reportes;

public partial class ReportesWindow : Window
{
    /// <summary>
    /// Created in the Loaded handler and disposed in Closed; the service and session below come
    /// from this scope and are only valid while it exists.
    /// </summary>
    private IServiceScope? _scope;
    private ReporteService? _reportService;
    private CurrentUserSession? _session;
    /// <summary>
    /// Holds the full catalog from the last query; the grid only ever shows a filtered copy of it.
    /// </summary>
    private readonly ObservableCollection<ReporteCatalogoItem> _catalogo = new();
    /// <summary>
    /// Cached preview result, valid only while _previewKey matches the current report and dates;
    /// ClearPreview resets both together.
    /// </summary>
    private ReporteTablaResultado? _preview;
    private string _previewKey = string.Empty;
    /// <summary>
    /// When true, the search, module and date handlers return without acting, so programmatic
    /// changes to those controls and busy periods do not re-filter or clear the preview.
    /// </summary>
    private bool _isLoading;

    public ReportesWindow()
    {
        InitializeComponent();
        DataGridHelper.ConfigurarSoloLectura(DgCatalogo);
        DataGridHelper.ConfigurarSoloLectura(DgVistaPrevia);
        Loaded += ReportesWindow_Loaded;
        Closed += ReportesWindow_Closed;
    }

    /// <summary>
    /// An async void handler, so every failure is caught here; any exception during setup or the
    /// first catalog load shows a message and closes the window.
    /// </summary>
    private async void ReportesWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (App.AppHost == null)
        {
            MessageBox.Show("El contenedor de servicios de PRIBEREN no está disponible.", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
            return;
        }

        try
        {
            _scope = App.CurrentServices.CreateScope();
            _reportService = _scope.ServiceProvider.GetRequiredService<ReporteService>();
            _session = _scope.ServiceProvider.GetRequiredService<CurrentUserSession>();
            // Shows the full name when present, falling back to the login name when it is null or
            // whitespace.
            TxtUsuario.Text = string.IsNullOrWhiteSpace(_session.NombreCompleto) ? _session.UsuarioLogin : _session.NombreCompleto;
            await LoadCatalogAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("No fue posible abrir el centro de reportes.\n\n" + App.UserSafeError(ex, "Operation"), "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
        }
    }

    /// <summary>
    /// Nulling the fields makes later RequireService calls throw InvalidOperationException instead
    /// of using a disposed scope.
    /// </summary>
    private void ReportesWindow_Closed(object? sender, EventArgs e)
    {
        _scope?.Dispose();
        _scope = null;
        _reportService = null;
        _session = null;
    }

    /// <summary>
    /// Reloads the catalog for the current date pickers, rebuilds the module list while keeping the
    /// previous module if it still exists, re-filters, and drops any preview. On failure it marks
    /// the status as Error and rethrows so the caller shows the message.
    /// </summary>
    private async Task LoadCatalogAsync()
    {
        var service = RequireService();
        SetBusy(true, "Consultando PRIBEREN_DB...");
        try
        {
            var items = await service.ObtenerCatalogoAsync(DpDesde.SelectedDate, DpHasta.SelectedDate);
            _catalogo.Clear();
            foreach (var item in items) _catalogo.Add(item);

            // Read before ItemsSource is replaced, because replacing it loses the current
            // selection.
            var previousModule = CmbModulo.SelectedItem as string ?? "Todos";
            // Suppresses CmbModulo_SelectionChanged while the list and selection are swapped; a
            // single ApplyCatalogFilter call follows instead.
            _isLoading = true;
            var modules = new List<string> { "Todos" };
            modules.AddRange(_catalogo
                .Select(x => x.Modulo)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x));
            CmbModulo.ItemsSource = modules;
            CmbModulo.SelectedItem = modules.Contains(previousModule, StringComparer.OrdinalIgnoreCase)
                ? modules.First(x => x.Equals(previousModule, StringComparison.OrdinalIgnoreCase))
                : "Todos";
            _isLoading = false;

            ApplyCatalogFilter();
            ClearPreview();
            TxtFiltroActual.Text = ReportQueryRules.BuildFilterSummary(ReportQueryRules.NormalizeRange(DpDesde.SelectedDate, DpHasta.SelectedDate));
            SetBusy(false, "Listo");
        }
        catch
        {
            SetBusy(false, "Error");
            throw;
        }
    }

    private void ApplyCatalogFilter()
    {
        var module = CmbModulo.SelectedItem as string ?? "Todos";
        var search = TxtBuscar.Text?.Trim() ?? string.Empty;
        var filtered = _catalogo
            .Where(item =>
                (module == "Todos" || item.Modulo.Equals(module, StringComparison.OrdinalIgnoreCase)) &&
                (string.IsNullOrWhiteSpace(search) ||
                 item.Codigo.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                 item.Nombre.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                 item.Modulo.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                 item.Descripcion.Contains(search, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        DgCatalogo.ItemsSource = filtered;
        TxtTotalReportes.Text = filtered.Count.ToString("N0", CultureInfo.CurrentCulture);
        TxtTotalRegistros.Text = filtered.Sum(x => x.CantidadRegistros).ToString("N0", CultureInfo.CurrentCulture);

        // Keeps the current selection only when it survived the filter; otherwise selects the
        // first match, or nothing when the list is empty, which resets the title and clears the
        // preview through DgCatalogo_SelectionChanged.
        if (DgCatalogo.SelectedItem is not ReporteCatalogoItem selected || !filtered.Contains(selected))
        {
            DgCatalogo.SelectedItem = filtered.FirstOrDefault();
        }
    }

    /// <summary>
    /// Any selection change clears the preview, so a cached result never belongs to a report other
    /// than the selected one.
    /// </summary>
    private void DgCatalogo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DgCatalogo.SelectedItem is ReporteCatalogoItem item)
        {
            TxtTituloReporte.Text = $"{item.Codigo} · {item.Nombre}";
            TxtDescripcionReporte.Text = $"{item.Modulo} — {item.Descripcion}";
        }
        else
        {
            TxtTituloReporte.Text = "Seleccione un reporte";
            TxtDescripcionReporte.Text = "Los datos se cargarán desde la base de datos.";
        }
        ClearPreview();
    }

    /// <summary>
    /// Passes true so the button always regenerates, even when the cached preview matches.
    /// </summary>
    private async void BtnVistaPrevia_Click(object sender, RoutedEventArgs e)
    {
        try { await EnsurePreviewAsync(true); }
        catch (Exception ex) { ShowError("No fue posible generar la vista previa.", ex); }
    }

    private async void BtnActualizar_Click(object sender, RoutedEventArgs e)
    {
        try { await LoadCatalogAsync(); }
        catch (Exception ex) { ShowError("No fue posible actualizar el catálogo de reportes.", ex); }
    }

    private void TxtBuscar_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isLoading) return;
        ApplyCatalogFilter();
    }

    private void CmbModulo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isLoading) return;
        ApplyCatalogFilter();
    }

    /// <summary>
    /// A date change does not requery; it clears the preview and marks filters as pending, so
    /// catalog counts keep reflecting the old range until the catalog is refreshed.
    /// </summary>
    private void DpFecha_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isLoading) return;
        ClearPreview();
        TxtEstado.Text = "Filtros pendientes";
        TxtEstado.Foreground = System.Windows.Media.Brushes.DarkOrange;
        TxtFiltroActual.Text = ReportQueryRules.BuildFilterSummary(ReportQueryRules.NormalizeRange(DpDesde.SelectedDate, DpHasta.SelectedDate));
    }

    /// <summary>
    /// Returns the cached preview when not forced and the key matches, otherwise asks the service
    /// to generate the report and renders it. Throws when the service is gone or no report is
    /// selected; on a generation failure the preview is cleared and the exception rethrown.
    /// </summary>
    private async Task<ReporteTablaResultado> EnsurePreviewAsync(bool forceReload = false)
    {
        var service = RequireService();
        var selected = RequireSelectedReport();
        // Key shape is code|yyyyMMdd|yyyyMMdd; a null date formats as an empty segment, so
        // clearing a date produces a different key and forces regeneration.
        var key = $"{selected.Codigo}|{DpDesde.SelectedDate:yyyyMMdd}|{DpHasta.SelectedDate:yyyyMMdd}";
        if (!forceReload && _preview != null && _previewKey == key)
        {
            return _preview;
        }

        SetBusy(true, "Generando reporte...");
        try
        {
            _preview = await service.GenerarAsync(selected.Codigo, DpDesde.SelectedDate, DpHasta.SelectedDate);
            // Set only after generation succeeds, so a failed call never leaves a key paired with
            // a stale result.
            _previewKey = key;
            RenderPreview(_preview);
            SetBusy(false, "Reporte listo");
            return _preview;
        }
        catch
        {
            ClearPreview();
            SetBusy(false, "Error");
            throw;
        }
    }

    /// <summary>
    /// Rebuilds the preview grid columns from the report definition each time, since column sets
    /// differ between reports.
    /// </summary>
    private void RenderPreview(ReporteTablaResultado report)
    {
        TxtInstitucion.Text = report.Institucion;
        TxtTituloReporte.Text = $"{report.Codigo} · {report.Titulo}";
        TxtDescripcionReporte.Text = $"{report.Subtitulo}  Filtros: {report.FiltroResumen}";
        TxtFiltroActual.Text = report.FiltroResumen;
        TxtPreviewRegistros.Text = report.Filas.Count.ToString("N0", CultureInfo.CurrentCulture);

        DgVistaPrevia.Columns.Clear();
        foreach (var column in report.Columnas)
        {
            // Binds through the row's Valores indexer by column key; FallbackValue covers a row
            // lacking that key and TargetNullValue covers a null value, both showing empty text.
            var path = $"Valores[{column.Clave}]";
            var binding = new Binding { Path = new PropertyPath(path), Mode = BindingMode.OneWay, FallbackValue = string.Empty, TargetNullValue = string.Empty };
            var dgColumn = new DataGridTextColumn
            {
                Header = column.Encabezado,
                Binding = binding,
                Width = new DataGridLength(Math.Max(0.4, column.AnchoRelativo), DataGridLengthUnitType.Star),
                MinWidth = 70,
                IsReadOnly = true
            };
            if (column.AlinearDerecha)
            {
                dgColumn.ElementStyle = new Style(typeof(System.Windows.Controls.TextBlock));
                dgColumn.ElementStyle.Setters.Add(new Setter(System.Windows.Controls.TextBlock.TextAlignmentProperty, TextAlignment.Right));
                dgColumn.ElementStyle.Setters.Add(new Setter(System.Windows.Controls.TextBlock.PaddingProperty, new Thickness(4, 0, 4, 0)));
            }
            DgVistaPrevia.Columns.Add(dgColumn);
        }
        DgVistaPrevia.ItemsSource = report.Filas;
    }

    /// <summary>
    /// Without a forced reload, an export reuses the preview when it matches the selected report
    /// and dates, and generates one otherwise.
    /// </summary>
    private async void BtnExportarPdf_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var report = await EnsurePreviewAsync();
            // Sanitized with a fallback name for when the suggested text yields no usable file
            // name.
            var fileName = ReportCsvExporter.SanitizeSuggestedFileName($"PRIBEREN_{report.Codigo}_{DateTime.Now:yyyyMMdd_HHmm}", "PRIBEREN_Reporte");
            var dialog = new SaveFileDialog
            {
                Title = "Exportar reporte a PDF",
                Filter = "Documento PDF (*.pdf)|*.pdf",
                AddExtension = true,
                DefaultExt = ".pdf",
                FileName = $"{fileName}.pdf"
            };
            // Cancelling the dialog returns before any busy state is set, so nothing needs
            // resetting.
            if (dialog.ShowDialog(this) != true) return;

            SetBusy(true, "Creando PDF...");
            var bytes = TabularPdfReport.Generate(MapToReporting(report));
            // The file is written before hashing and registration; the SHA-256 hex string is taken
            // from the same bytes that were written.
            ReportFileWriter.WriteAllBytesAtomic(dialog.FileName, bytes);
            var hash = Convert.ToHexString(SHA256.HashData(bytes));
            await RegisterGenerationSafeAsync(report, "PDF", dialog.FileName, hash);
            SetBusy(false, "PDF exportado");
            MessageBox.Show("PDF generado correctamente.\n\n" + dialog.FileName, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { SetBusy(false, "Error"); ShowError("No fue posible exportar el PDF.", ex); }
    }

    private async void BtnExportarCsv_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var report = await EnsurePreviewAsync();
            var fileName = ReportCsvExporter.SanitizeSuggestedFileName($"PRIBEREN_{report.Codigo}_{DateTime.Now:yyyyMMdd_HHmm}", "PRIBEREN_Reporte");
            var dialog = new SaveFileDialog
            {
                Title = "Exportar reporte a CSV",
                Filter = "CSV compatible con Excel (*.csv)|*.csv",
                AddExtension = true,
                DefaultExt = ".csv",
                FileName = $"{fileName}.csv"
            };
            if (dialog.ShowDialog(this) != true) return;

            SetBusy(true, "Creando CSV...");
            // Semicolon is passed as the field separator to the CSV exporter.
            var bytes = ReportCsvExporter.Generate(MapToReporting(report), ';');
            ReportFileWriter.WriteAllBytesAtomic(dialog.FileName, bytes);
            var hash = Convert.ToHexString(SHA256.HashData(bytes));
            await RegisterGenerationSafeAsync(report, "CSV", dialog.FileName, hash);
            SetBusy(false, "CSV exportado");
            MessageBox.Show("CSV generado correctamente.\n\n" + dialog.FileName, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { SetBusy(false, "Error"); ShowError("No fue posible exportar el CSV.", ex); }
    }

    /// <summary>
    /// The printer dialog is shown before busy state so a cancel leaves the status untouched.
    /// </summary>
    private async void BtnImprimir_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var report = await EnsurePreviewAsync();
            var print = new PrintDialog();
            if (print.ShowDialog() != true) return;
            SetBusy(true, "Preparando impresión...");
            var document = BuildPrintDocument(report);
            // Page size is taken from the printable area; an infinite column width keeps the flow
            // document in a single column across the page.
            document.PageWidth = print.PrintableAreaWidth;
            document.PageHeight = print.PrintableAreaHeight;
            document.PagePadding = new Thickness(35);
            document.ColumnWidth = double.PositiveInfinity;
            IDocumentPaginatorSource source = document;
            var paginator = source.DocumentPaginator;
            paginator.PageSize = new Size(print.PrintableAreaWidth, print.PrintableAreaHeight);
            print.PrintDocument(paginator, report.Codigo + " - " + report.Titulo);
            // Printing produces no file, so registration gets null path and hash.
            await RegisterGenerationSafeAsync(report, "IMPRESION", null, null);
            SetBusy(false, "Impresión enviada");
        }
        catch (Exception ex) { SetBusy(false, "Error"); ShowError("No fue posible imprimir el reporte.", ex); }
    }

    /// <summary>
    /// Never throws: a registration failure becomes a warning stating the output was produced, so a
    /// good export or print is not reported as failed.
    /// </summary>
    private async Task RegisterGenerationSafeAsync(ReporteTablaResultado report, string format, string? filePath, string? hash)
    {
        try
        {
            await RequireService().RegistrarGeneracionAsync(report.Codigo, format, filePath, report.Filas.Count, report.FiltroResumen, hash);
        }
        catch (Exception ex)
        {
            MessageBox.Show("El reporte se generó, pero no fue posible registrar su historial y auditoría.\n\n" + App.UserSafeError(ex, "Operation"), "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Copies the report result into the reporting library's model; columns, rows and metrics are
    /// copied into new lists.
    /// </summary>
    private static TabularReportData MapToReporting(ReporteTablaResultado report)
    {
        return new TabularReportData
        {
            Code = report.Codigo,
            Title = report.Titulo,
            Subtitle = report.Subtitulo,
            Module = report.Modulo,
            InstitutionName = report.Institucion,
            InstitutionDetails = report.DetalleInstitucion,
            GeneratedBy = report.GeneradoPor,
            GeneratedAt = report.FechaGeneracion,
            FilterSummary = report.FiltroResumen,
            Columns = report.Columnas.Select(x => new TabularReportColumn(x.Clave, x.Encabezado, x.AnchoRelativo, x.AlinearDerecha)).ToList(),
            Rows = report.Filas.Select(x => new TabularReportRow(x.Valores)).ToList(),
            Metrics = report.Metricas.Select(x => new TabularReportMetric(x.Etiqueta, x.Valor)).ToList()
        };
    }

    /// <summary>
    /// Builds the printable document: institution line, code and title, generation info with user
    /// and filters, then a table with a coloured header row and one row per record, followed by the
    /// total record count.
    /// </summary>
    private static FlowDocument BuildPrintDocument(ReporteTablaResultado report)
    {
        var document = new FlowDocument { FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), FontSize = 9, PagePadding = new Thickness(35) };
        document.Blocks.Add(new Paragraph(new Run(report.Institucion)) { FontSize = 17, FontWeight = FontWeights.Bold, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 87, 217)), Margin = new Thickness(0, 0, 0, 2) });
        document.Blocks.Add(new Paragraph(new Run($"{report.Codigo} · {report.Titulo}")) { FontSize = 14, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 2) });
        document.Blocks.Add(new Paragraph(new Run($"Generado: {report.FechaGeneracion:dd/MM/yyyy HH:mm} · Usuario: {report.GeneradoPor} · Filtros: {report.FiltroResumen}")) { Foreground = System.Windows.Media.Brushes.DimGray, Margin = new Thickness(0, 0, 0, 10) });

        var table = new Table { CellSpacing = 0 };
        // Table columns are created empty, one per report column, so cells line up by position
        // with the header.
        foreach (var _ in report.Columnas) table.Columns.Add(new TableColumn());
        var group = new TableRowGroup();
        var header = new TableRow { Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 87, 217)) };
        foreach (var column in report.Columnas)
        {
            header.Cells.Add(new TableCell(new Paragraph(new Run(column.Encabezado)) { Foreground = System.Windows.Media.Brushes.White, FontWeight = FontWeights.Bold, Margin = new Thickness(3) }) { Padding = new Thickness(3), BorderThickness = new Thickness(0, 0, .5, .5), BorderBrush = System.Windows.Media.Brushes.LightGray });
        }
        group.Rows.Add(header);
        foreach (var rowData in report.Filas)
        {
            var row = new TableRow();
            foreach (var column in report.Columnas)
            {
                // A row without this key leaves value null, printed as an empty cell.
                rowData.Valores.TryGetValue(column.Clave, out var value);
                row.Cells.Add(new TableCell(new Paragraph(new Run(value ?? string.Empty)) { TextAlignment = column.AlinearDerecha ? TextAlignment.Right : TextAlignment.Left, Margin = new Thickness(2) }) { Padding = new Thickness(2), BorderThickness = new Thickness(0, 0, .5, .5), BorderBrush = System.Windows.Media.Brushes.LightGray });
            }
            group.Rows.Add(row);
        }
        // With no records, a single message row spans all columns; Math.Max keeps the span at
        // least 1 when there are no columns either.
        if (report.Filas.Count == 0)
        {
            var row = new TableRow();
            row.Cells.Add(new TableCell(new Paragraph(new Run("No existen registros para los filtros seleccionados."))) { ColumnSpan = Math.Max(1, report.Columnas.Count), Padding = new Thickness(8) });
            group.Rows.Add(row);
        }
        table.RowGroups.Add(group);
        document.Blocks.Add(table);
        document.Blocks.Add(new Paragraph(new Run($"Total de registros: {report.Filas.Count:N0}")) { FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 0) });
        return document;
    }

    /// <summary>
    /// Fails once the window has closed or when setup did not resolve the service.
    /// </summary>
    private ReporteService RequireService() => _reportService ?? throw new InvalidOperationException("El servicio de reportes no está disponible.");

    private ReporteCatalogoItem RequireSelectedReport() => DgCatalogo.SelectedItem as ReporteCatalogoItem ?? throw new InvalidOperationException("Seleccione un reporte del catálogo.");

    /// <summary>
    /// Resets the cache and its key together and removes the grid columns as well as its rows.
    /// </summary>
    private void ClearPreview()
    {
        _preview = null;
        _previewKey = string.Empty;
        DgVistaPrevia.ItemsSource = null;
        DgVistaPrevia.Columns.Clear();
        TxtPreviewRegistros.Text = "0";
    }

    /// <summary>
    /// Ties _isLoading to busy state, so control events are ignored while work runs, and sets the
    /// application-wide wait cursor. Colour is chosen by status text: any status containing "Error"
    /// is red, otherwise busy is orange and idle is green.
    /// </summary>
    private void SetBusy(bool busy, string status)
    {
        _isLoading = busy;
        Mouse.OverrideCursor = busy ? Cursors.Wait : null;
        TxtEstado.Text = status;
        TxtEstado.Foreground = status.Contains("Error", StringComparison.OrdinalIgnoreCase)
            ? System.Windows.Media.Brushes.Firebrick
            : busy ? System.Windows.Media.Brushes.DarkOrange : System.Windows.Media.Brushes.SeaGreen;
    }

    private static void ShowError(string message, Exception ex)
        => MessageBox.Show($"{message}\n\n{App.UserSafeError(ex, "Operation")}", "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Error);

    private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();
}
