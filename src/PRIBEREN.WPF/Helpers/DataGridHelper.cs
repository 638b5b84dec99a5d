/*
 * Turns a DataGrid into a fixed, read-only table with single full-row selection. It caps row,
 * header and grid heights, forces the scroll bars, and layers normal-weight row and cell styles
 * over any existing ones. It also locks resizing, reordering and sorting on every column. The
 * locks are applied during configuration, again through a Loaded handler, and through an
 * AutoGeneratingColumn handler, so columns present at load or generated later are locked as well.
 */
using System.Windows;
using System.Windows.Controls;

namespace PRIBEREN.WPF.Helpers
{
    public static class DataGridHelper
    {
        public static void ConfigurarSoloLectura(DataGrid dataGrid)
        {
            dataGrid.IsReadOnly = true;
            dataGrid.CanUserAddRows = false;
            dataGrid.CanUserDeleteRows = false;
            dataGrid.CanUserResizeColumns = false;
            dataGrid.CanUserResizeRows = false;
            dataGrid.CanUserReorderColumns = false;
            dataGrid.CanUserSortColumns = false;
            dataGrid.FontWeight = FontWeights.Normal;
            dataGrid.SelectionMode = DataGridSelectionMode.Single;
            dataGrid.SelectionUnit = DataGridSelectionUnit.FullRow;
            dataGrid.HeadersVisibility = DataGridHeadersVisibility.Column;
            dataGrid.AutoGenerateColumns = false;
            dataGrid.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
            dataGrid.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            // The attached ScrollViewer properties are set too, and item-based (logical) scrolling
            // is turned on.
            dataGrid.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Visible);
            dataGrid.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
            dataGrid.SetValue(ScrollViewer.CanContentScrollProperty, true);
            // Each new style is BasedOn the grid's current style, so its setters remain and only
            // font weight, minimum row height and cell padding are added on top.
            dataGrid.RowStyle = CrearRowStyle(dataGrid.RowStyle);
            dataGrid.CellStyle = CrearCellStyle(dataGrid.CellStyle);

            // Heights outside (0, 40] become 38: 50 becomes 38, 36 stays. A NaN height fails both
            // comparisons and is kept.
            if (dataGrid.RowHeight <= 0 || dataGrid.RowHeight > 40)
                dataGrid.RowHeight = 38;

            // Same rule for the header: 0 or 45 become 40, 32 stays.
            if (dataGrid.ColumnHeaderHeight <= 0 || dataGrid.ColumnHeaderHeight > 42)
                dataGrid.ColumnHeaderHeight = 40;

            // MaxHeight defaults to positive infinity, which is above 320, so an unset grid is
            // capped at 300; an existing 310 would stay.
            if (double.IsNaN(dataGrid.MaxHeight) || dataGrid.MaxHeight > 320)
                dataGrid.MaxHeight = 300;

            foreach (DataGridColumn column in dataGrid.Columns)
            {
                column.CanUserResize = false;
                column.CanUserReorder = false;
                column.CanUserSort = false;
            }

            // Removing before adding keeps a single subscription when one grid is configured more
            // than once.
            dataGrid.Loaded -= DataGrid_Loaded;
            dataGrid.Loaded += DataGrid_Loaded;
            dataGrid.AutoGeneratingColumn -= DataGrid_AutoGeneratingColumn;
            dataGrid.AutoGeneratingColumn += DataGrid_AutoGeneratingColumn;
        }

        /// <summary>
        /// Repeats the column locks for every column present once the grid has loaded.
        /// </summary>
        private static void DataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not DataGrid dataGrid)
                return;

            foreach (DataGridColumn column in dataGrid.Columns)
            {
                column.CanUserResize = false;
                column.CanUserReorder = false;
                column.CanUserSort = false;
            }
        }

        /// <summary>
        /// Locks each column as it is generated; this matters only if AutoGenerateColumns is
        /// switched back on after configuration.
        /// </summary>
        private static void DataGrid_AutoGeneratingColumn(object? sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            e.Column.CanUserResize = false;
            e.Column.CanUserReorder = false;
            e.Column.CanUserSort = false;
        }

        private static Style CrearRowStyle(Style? baseStyle)
        {
            var style = baseStyle is null
                ? new Style(typeof(DataGridRow))
                : new Style(typeof(DataGridRow), baseStyle);

            style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Normal));
            style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 34d));
            return style;
        }

        private static Style CrearCellStyle(Style? baseStyle)
        {
            var style = baseStyle is null
                ? new Style(typeof(DataGridCell))
                : new Style(typeof(DataGridCell), baseStyle);

            style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Normal));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 2, 8, 2)));
            return style;
        }
    }
}
