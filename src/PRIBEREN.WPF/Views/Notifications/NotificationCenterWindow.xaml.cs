/*
 * Shows the notifications returned by NotificationService in a grid, filters them by read state
 * and search text, shows counts, and lets the user mark one or all as read or archive one. Every
 * load, whether from Loaded, the service's NotificationsChanged event, the refresh button or a
 * successful change, goes through LoadNotificationsAsync. It replaces the full list, then rebuilds
 * the grid view with ApplyFilter and the counters with UpdateStatistics. The _loading flag stops
 * loads from overlapping and disables the action buttons while a load runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PRIBEREN.WPF.Helpers;
using PRIBEREN.Notifications;
using PRIBEREN.Data.Access;

namespace PRIBEREN.WPF.Views.Notifications;

public partial class NotificationCenterWindow : Window
{
    private readonly NotificationService _notificationService;
    /// <summary>
    /// Full unfiltered list from the last successful load. The grid only ever gets a filtered copy,
    /// so counters and filters always start from this list.
    /// </summary>
    private ObservableCollection<NotificationViewItem> _notifications = new();
    /// <summary>
    /// Set only inside LoadNotificationsAsync. UpdateActionButtons reads it, so buttons stay
    /// disabled until the finally block clears it.
    /// </summary>
    private bool _loading;

    public NotificationCenterWindow(NotificationService notificationService)
    {
        InitializeComponent();

        _notificationService = notificationService;
        DataGridHelper.ConfigurarSoloLectura(DgNotificaciones);

        Loaded += async (_, _) => await LoadNotificationsAsync();
        // Unsubscribing on Closed stops the service from raising the event into a closed window
        // and keeping it alive.
        Closed += (_, _) => _notificationService.NotificationsChanged -= OnNotificationsChanged;
        _notificationService.NotificationsChanged += OnNotificationsChanged;
    }

    private async void OnNotificationsChanged(object? sender, EventArgs e)
    {
        // Before Loaded, the Loaded handler will do the first load anyway. A change that arrives
        // during a load is dropped, not queued, so it only shows after the next reload.
        if (!IsLoaded || _loading)
        {
            return;
        }

        await LoadNotificationsAsync();
    }

    private async Task LoadNotificationsAsync()
    {
        // The guard is repeated here because buttons and mark or archive actions call this method
        // directly, not through the event handler.
        if (_loading)
        {
            return;
        }

        _loading = true;
        SetBusy(true, "Consultando PRIBEREN_DB...");

        try
        {
            var items = await _notificationService.GetAllAsync();
            // The list is replaced rather than changed in place. Anything holding the old
            // collection keeps the old data.
            _notifications = new ObservableCollection<NotificationViewItem>(items.Select(NotificationViewItem.FromItem));

            ApplyFilter();
            UpdateStatistics();

            TxtEstado.Text = $"{_notifications.Count} notificación(es) cargada(s) desde PRIBEREN_DB.";
        }
        catch (Exception ex)
        {
            // On failure _notifications keeps the previous load, so the grid and counters still
            // show old data.
            TxtEstado.Text = App.UserSafeError(ex, "NotificationCenterLoad");
        }
        finally
        {
            // _loading must be false before UpdateActionButtons runs, or every button would stay
            // disabled. Passing TxtEstado.Text back keeps the success or error message while the
            // wait cursor is cleared.
            _loading = false;
            SetBusy(false, TxtEstado.Text);
            UpdateActionButtons();
        }
    }

    private void ApplyFilter()
    {
        // The null-conditional reads give an empty search and the "Todas" status if a control is
        // not yet assigned. "Todas" matches neither branch below, so no status filter is applied.
        var text = TxtBuscar?.Text.Trim() ?? string.Empty;
        var status = (CmbEstado?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Todas";

        IEnumerable<NotificationViewItem> filtered = _notifications;

        // Status is chosen by the visible ComboBoxItem text. Changing those captions in XAML
        // changes which branch runs.
        if (status.Equals("No leídas", StringComparison.OrdinalIgnoreCase))
        {
            filtered = filtered.Where(item => !item.Leida);
        }
        else if (status.Equals("Leídas", StringComparison.OrdinalIgnoreCase))
        {
            filtered = filtered.Where(item => item.Leida);
        }

        if (!string.IsNullOrWhiteSpace(text))
        {
            // The ID is matched as a substring of its invariant digits, so "12" matches 12, 112
            // and 1200. Text fields ignore case. The date is matched against its local formatted
            // text, not the stored UTC value.
            filtered = filtered.Where(item =>
                item.NotificationId.ToString(CultureInfo.InvariantCulture).Contains(text, StringComparison.Ordinal)
                || item.Titulo.Contains(text, StringComparison.OrdinalIgnoreCase)
                || item.Mensaje.Contains(text, StringComparison.OrdinalIgnoreCase)
                || item.Modulo.Contains(text, StringComparison.OrdinalIgnoreCase)
                || item.Tipo.Contains(text, StringComparison.OrdinalIgnoreCase)
                || item.EstadoTexto.Contains(text, StringComparison.OrdinalIgnoreCase)
                || item.FechaTexto.Contains(text, StringComparison.OrdinalIgnoreCase));
        }

        // ToList runs the deferred Where chain now, so the grid gets a fixed snapshot that only
        // changes on the next ApplyFilter.
        DgNotificaciones.ItemsSource = filtered.ToList();
    }

    private void UpdateStatistics()
    {
        // Counters always cover the whole loaded list, whatever filter is active. Tipo is compared
        // to "Security" and "Finance" ignoring case.
        TxtTotal.Text = _notifications.Count.ToString(CultureInfo.CurrentCulture);
        TxtNoLeidas.Text = _notifications.Count(item => !item.Leida).ToString(CultureInfo.CurrentCulture);
        TxtSeguridad.Text = _notifications.Count(item =>
            item.Tipo.Equals("Security", StringComparison.OrdinalIgnoreCase)).ToString(CultureInfo.CurrentCulture);
        TxtFinanzas.Text = _notifications.Count(item =>
            item.Tipo.Equals("Finance", StringComparison.OrdinalIgnoreCase)).ToString(CultureInfo.CurrentCulture);
    }

    private void SetBusy(bool busy, string message)
    {
        BtnActualizar.IsEnabled = !busy;
        // Checks the list from before the load, so "mark all" stays enabled only if something
        // unread is already shown.
        BtnMarcarTodas.IsEnabled = !busy && _notifications.Any(item => !item.Leida);
        // Mouse.OverrideCursor applies to the whole application, not just this window.
        Mouse.OverrideCursor = busy ? Cursors.Wait : null;
        TxtEstado.Text = message;
    }

    private void UpdateActionButtons()
    {
        var selected = DgNotificaciones.SelectedItem as NotificationViewItem;
        // Mark read needs an unread selection. Archive accepts any selection.
        BtnMarcarLeida.IsEnabled = !_loading && selected != null && !selected.Leida;
        BtnArchivar.IsEnabled = !_loading && selected != null;
        BtnMarcarTodas.IsEnabled = !_loading && _notifications.Any(item => !item.Leida);
    }

    private void TxtBuscar_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void CmbEstado_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Unlike the search box handler, this one waits for Loaded before filtering.
        if (IsLoaded)
        {
            ApplyFilter();
        }
    }

    private void DgNotificaciones_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateActionButtons();

    private async void DgNotificaciones_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicking a read row does nothing.
        if (DgNotificaciones.SelectedItem is NotificationViewItem selected && !selected.Leida)
        {
            await MarkAsReadAsync(selected);
        }
    }

    private async void BtnActualizar_Click(object sender, RoutedEventArgs e)
    {
        await LoadNotificationsAsync();
    }

    private async void BtnMarcarLeida_Click(object sender, RoutedEventArgs e)
    {
        if (DgNotificaciones.SelectedItem is NotificationViewItem selected)
        {
            await MarkAsReadAsync(selected);
        }
    }

    /// <summary>
    /// Shared by the button and the double-click. The list reloads only when the service reports an
    /// update, so a false result leaves the grid as it is.
    /// </summary>
    private async Task MarkAsReadAsync(NotificationViewItem selected)
    {
        try
        {
            var updated = await _notificationService.MarkAsReadAsync(selected.NotificationId);

            if (updated)
            {
                await LoadNotificationsAsync();
            }
        }
        catch (ReadOnlyModeException)
        {
            MessageBox.Show(
                "El modo de sólo lectura permite consultar notificaciones, pero no cambiar su estado.",
                "PRIBEREN - Sólo lectura",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                App.UserSafeError(ex, "NotificationMarkRead"),
                "Centro de Notificaciones",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private async void BtnMarcarTodas_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The service returns the number of affected notifications, and the reload then brings
            // the grid and counters in line.
            var affected = await _notificationService.MarkAllAsReadAsync();
            TxtEstado.Text = affected == 0
                ? "No existen notificaciones pendientes de lectura."
                : $"Se marcaron {affected} notificación(es) como leídas.";
            await LoadNotificationsAsync();
        }
        catch (ReadOnlyModeException)
        {
            MessageBox.Show(
                "El modo de sólo lectura permite consultar notificaciones, pero no cambiar su estado.",
                "PRIBEREN - Sólo lectura",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                App.UserSafeError(ex, "NotificationMarkAllRead"),
                "Centro de Notificaciones",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private async void BtnArchivar_Click(object sender, RoutedEventArgs e)
    {
        if (DgNotificaciones.SelectedItem is not NotificationViewItem selected)
        {
            return;
        }

        // The title is shown so the user confirms the right row. Any answer other than Yes cancels
        // with no service call.
        var confirm = MessageBox.Show(
            $"¿Archivar la notificación \"{selected.Titulo}\"?",
            "Centro de Notificaciones",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var updated = await _notificationService.ArchiveAsync(selected.NotificationId);

            if (updated)
            {
                await LoadNotificationsAsync();
            }
        }
        catch (ReadOnlyModeException)
        {
            MessageBox.Show(
                "El modo de sólo lectura permite consultar notificaciones, pero no archivarlas.",
                "PRIBEREN - Sólo lectura",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                App.UserSafeError(ex, "NotificationArchive"),
                "Centro de Notificaciones",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}

/// <summary>
/// Flat display copy of a NotificationItem with read-only text columns that the grid binds to and
/// the search filter scans.
/// </summary>
public sealed class NotificationViewItem
{
    public long NotificationId { get; init; }
    public string Titulo { get; init; } = string.Empty;
    public string Mensaje { get; init; } = string.Empty;
    public string Modulo { get; init; } = string.Empty;
    public string Tipo { get; init; } = string.Empty;
    public bool Leida { get; init; }
    public DateTime FechaUtc { get; init; }

    public string EstadoTexto => Leida ? "Leída" : "No leída";
    /// <summary>
    /// ToLocalTime treats an Unspecified Kind as UTC and leaves a Local one as it is. The "/" in
    /// the format becomes the current culture's date separator, which also affects search matches.
    /// </summary>
    public string FechaTexto => FechaUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture);

    /// <summary>
    /// Used as a method group in the Select inside LoadNotificationsAsync. It copies each field one
    /// to one, with no conversion.
    /// </summary>
    public static NotificationViewItem FromItem(NotificationItem item)
    {
        return new NotificationViewItem
        {
            NotificationId = item.NotificationId,
            Titulo = item.Titulo,
            Mensaje = item.Mensaje,
            Modulo = item.Modulo,
            Tipo = item.Tipo,
            Leida = item.Leida,
            FechaUtc = item.FechaUtc
        };
    }
}
