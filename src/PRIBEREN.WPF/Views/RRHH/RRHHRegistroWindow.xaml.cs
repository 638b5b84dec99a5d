/*
 * A modal dialog collects one HR record of a chosen kind for one employee. The constructor fills
 * the employee list and default values, then Configure shows, hides and relabels a fixed set of
 * generic panels for that kind. Because of this, Value1 to Value3, Date1, Date2, Number and State
 * mean different things per kind. Save_Click checks only the panels that are visible and closes
 * the dialog with a true result. The caller then reads the public properties.
 */
using System.Windows;
using System.Windows.Controls;
using PRIBEREN.Services;

namespace PRIBEREN.WPF.Views.RRHH;

public partial class RRHHRegistroWindow : Window
{
    /// <summary>
    /// InitializeComponent must run before any named control is touched. Both dates are set to
    /// today before Configure runs, because Configure may move DpDate2 to a later default for some
    /// kinds.
    /// </summary>
    public RRHHRegistroWindow(RRHHRecordKind kind, IReadOnlyCollection<RRHHEmpleadoComboDto> employees)
    {
        InitializeComponent();
        Kind = kind;
        CmbEmployee.ItemsSource = employees;
        // An empty employee list leaves nothing selected, so EmployeeId reads 0 and Save_Click
        // refuses to close.
        CmbEmployee.SelectedIndex = employees.Count > 0 ? 0 : -1;
        DpDate1.SelectedDate = DateTime.Today;
        DpDate2.SelectedDate = DateTime.Today;
        TxtNumber.Text = "0";
        Configure(kind);
    }

    public RRHHRecordKind Kind { get; }
    /// <summary>
    /// This is 0 when nothing is selected or the selected value is not a boxed int. Save_Click
    /// treats 0 as no employee chosen.
    /// </summary>
    public int EmployeeId => CmbEmployee.SelectedValue is int id ? id : 0;
    public string Value1 => TxtValue1.Text.Trim();
    public string Value2 => TxtValue2.Text.Trim();
    public string Value3 => TxtValue3.Text.Trim();
    public DateTime Date1 => DpDate1.SelectedDate ?? DateTime.Today;
    /// <summary>
    /// A cleared second picker falls back to Date1, so the end-before-start check in Save_Click
    /// passes.
    /// </summary>
    public DateTime Date2 => DpDate2.SelectedDate ?? Date1;
    /// <summary>
    /// Only a Documento with the no-expiration box checked yields null. Every other kind returns
    /// Date2, even when its panel is hidden.
    /// </summary>
    public DateTime? OptionalDate2 => Kind == RRHHRecordKind.Documento && ChkNoExpiration.IsChecked == true ? null : Date2;
    /// <summary>
    /// Text that does not parse, such as "abc", becomes -1, which falls outside 0 to 100 and is
    /// rejected when the score panel is shown.
    /// </summary>
    public int Number => int.TryParse(TxtNumber.Text.Trim(), out var value) ? value : -1;
    public string State => CmbState.Text.Trim();
    public string Notes => TxtNotes.Text.Trim();

    /// <summary>
    /// Every call first restores a baseline where Text1, Date1 and State are visible and the state
    /// list is empty. The switch then changes only what a kind needs, and a kind not listed keeps
    /// that baseline with no state choices.
    /// </summary>
    private void Configure(RRHHRecordKind kind)
    {
        PanelText1.Visibility = Visibility.Visible;
        PanelText2.Visibility = Visibility.Collapsed;
        PanelText3.Visibility = Visibility.Collapsed;
        PanelDate1.Visibility = Visibility.Visible;
        PanelDate2.Visibility = Visibility.Collapsed;
        ChkNoExpiration.Visibility = Visibility.Collapsed;
        PanelNumber.Visibility = Visibility.Collapsed;
        PanelState.Visibility = Visibility.Visible;
        // Clearing first keeps state options from piling up if Configure is ever called again.
        CmbState.Items.Clear();

        switch (kind)
        {
            case RRHHRecordKind.Expediente:
                SetHeader("Nuevo expediente", "Registra un documento dentro del expediente laboral.");
                LblText1.Text = "Tipo de documento";
                LblDate1.Text = "Fecha del documento";
                LblNotes.Text = "Descripción";
                SetStates("Vigente", "Pendiente", "Vencido");
                break;
            case RRHHRecordKind.Documento:
                SetHeader("Nuevo documento", "Registra la vigencia y estado de un documento laboral.");
                LblText1.Text = "Tipo de documento";
                ShowText2("Nombre del documento");
                LblDate1.Text = "Fecha de emisión";
                ShowDate2("Fecha de vencimiento");
                ChkNoExpiration.Visibility = Visibility.Visible;
                // A document's expiry defaults to one year after today.
                DpDate2.SelectedDate = DateTime.Today.AddYears(1);
                SetStates("Pendiente", "Aprobado", "Vencido");
                break;
            case RRHHRecordKind.Historial:
                SetHeader("Nuevo movimiento laboral", "Conserva la trazabilidad profesional del empleado.");
                LblText1.Text = "Tipo de movimiento";
                ShowText2("Origen");
                ShowText3("Destino");
                LblDate1.Text = "Fecha del movimiento";
                // Historial never calls SetStates, so its state list stays empty as well as
                // hidden.
                PanelState.Visibility = Visibility.Collapsed;
                LblNotes.Text = "Observación";
                break;
            case RRHHRecordKind.Licencia:
                SetHeader("Nueva licencia laboral", "Registra una licencia con período y estado verificables.");
                LblText1.Text = "Tipo de licencia";
                LblDate1.Text = "Fecha de inicio";
                ShowDate2("Fecha final");
                // Six days after the start makes a seven-day period counting both ends, for
                // example Monday to Sunday.
                DpDate2.SelectedDate = DateTime.Today.AddDays(6);
                SetStates("Activa", "Pendiente", "Finalizada", "Cancelada");
                break;
            case RRHHRecordKind.Vacacion:
                SetHeader("Nuevas vacaciones", "Registra el período de vacaciones del empleado.");
                // With Text1 hidden, Save_Click skips the Value1 check for vacations.
                PanelText1.Visibility = Visibility.Collapsed;
                LblDate1.Text = "Fecha de inicio";
                ShowDate2("Fecha final");
                // Thirteen days after today gives a fourteen-day period counting both ends.
                DpDate2.SelectedDate = DateTime.Today.AddDays(13);
                SetStates("Pendiente", "Aprobada", "Rechazada", "Finalizada");
                break;
            case RRHHRecordKind.Sancion:
                SetHeader("Nueva sanción", "Registra el hecho, la medida aplicada y su estado.");
                LblText1.Text = "Tipo de falta";
                ShowText2("Tipo de sanción");
                LblDate1.Text = "Fecha";
                SetStates("Abierto", "Cerrado", "Apelado");
                break;
            case RRHHRecordKind.Evaluacion:
                SetHeader("Nueva evaluación", "Registra una puntuación de 0 a 100 y su resultado.");
                LblText1.Text = "Área evaluada";
                LblDate1.Text = "Fecha";
                PanelNumber.Visibility = Visibility.Visible;
                LblNumber.Text = "Puntuación (0-100)";
                LblState.Text = "Resultado";
                SetStates("Excelente", "Bueno", "Regular", "Deficiente");
                break;
        }
    }

    private void SetHeader(string title, string subtitle)
    {
        Title = title + " - PRIBEREN";
        TxtTitle.Text = title;
        TxtSubtitle.Text = subtitle;
    }

    private void ShowText2(string label)
    {
        PanelText2.Visibility = Visibility.Visible;
        LblText2.Text = label;
    }

    private void ShowText3(string label)
    {
        PanelText3.Visibility = Visibility.Visible;
        LblText3.Text = label;
    }

    private void ShowDate2(string label)
    {
        PanelDate2.Visibility = Visibility.Visible;
        LblDate2.Text = label;
    }

    private void SetStates(params string[] states)
    {
        foreach (var state in states)
        {
            CmbState.Items.Add(state);
        }

        // The first state passed in is preselected, so State is never empty for kinds that call
        // this.
        CmbState.SelectedIndex = 0;
    }

    /// <summary>
    /// The checks run in a fixed order and stop at the first failure, moving focus to the field at
    /// fault. Only visible panels are checked, so the checks follow what Configure set up for the
    /// kind.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (EmployeeId <= 0)
        {
            ShowWarning("Debe seleccionar un empleado.");
            return;
        }

        // Visibility, not the kind, decides whether a text field is required.
        if (PanelText1.Visibility == Visibility.Visible && string.IsNullOrWhiteSpace(Value1))
        {
            ShowWarning($"Debe completar el campo: {LblText1.Text}.");
            TxtValue1.Focus();
            return;
        }

        if (PanelText2.Visibility == Visibility.Visible && string.IsNullOrWhiteSpace(Value2))
        {
            ShowWarning($"Debe completar el campo: {LblText2.Text}.");
            TxtValue2.Focus();
            return;
        }

        if (PanelText3.Visibility == Visibility.Visible && string.IsNullOrWhiteSpace(Value3))
        {
            ShowWarning($"Debe completar el campo: {LblText3.Text}.");
            TxtValue3.Focus();
            return;
        }

        // This is skipped when DpDate2 is disabled by the no-expiration box. Only calendar dates
        // are compared, and an end date equal to the start date is allowed.
        if (PanelDate2.Visibility == Visibility.Visible && DpDate2.IsEnabled && Date2.Date < Date1.Date)
        {
            ShowWarning("La fecha final no puede ser anterior a la fecha inicial.");
            DpDate2.Focus();
            return;
        }

        if (PanelNumber.Visibility == Visibility.Visible && (Number < 0 || Number > 100))
        {
            ShowWarning("La puntuación debe ser un número entero entre 0 y 100.");
            TxtNumber.Focus();
            return;
        }

        // Setting DialogResult on a window opened with ShowDialog closes it and returns true to
        // the caller.
        DialogResult = true;
    }

    private static void ShowWarning(string message)
    {
        MessageBox.Show(message, "PRIBEREN Enterprise", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void NoExpiration_Changed(object sender, RoutedEventArgs e)
    {
        // Disabling the picker also makes Save_Click skip the date-order check. OptionalDate2
        // reads the same box to return null.
        DpDate2.IsEnabled = ChkNoExpiration.IsChecked != true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // A false result closes the dialog, and the caller should ignore the field values.
        DialogResult = false;
    }
}
