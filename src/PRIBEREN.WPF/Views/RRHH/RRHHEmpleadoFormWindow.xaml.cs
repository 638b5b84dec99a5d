/*
 * Presents a WPF dialog that collects a new HR employee or edits an existing one, and hands the
 * result back through the Empleado property. The new-record constructor snapshots the existing
 * codes, fills the department and position lists, then pre-fills defaults including a generated
 * code. The edit constructor fills the same lists before loading the employee, so the combo
 * selections can match. Saving validates the controls, builds a new EmpleadoRRHH from them and
 * sets DialogResult to true, while cancelling sets it to false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using PRIBEREN.Services;

namespace PRIBEREN.WPF.Views.RRHH;

public partial class RRHHEmpleadoFormWindow : Window
{
    /// <summary>
    /// Used only when generating the next code, so the edit constructor leaves it empty.
    /// </summary>
    private readonly IReadOnlyCollection<string> _existingEmployeeCodes;

    public EmpleadoRRHH? Empleado { get; private set; }

    public RRHHEmpleadoFormWindow()
        : this(Array.Empty<string>())
    {
    }

    public RRHHEmpleadoFormWindow(IEnumerable<string> existingEmployeeCodes)
    {
        InitializeComponent();
        // ToArray enumerates the caller's sequence once and keeps its own array for code
        // generation.
        _existingEmployeeCodes = existingEmployeeCodes.ToArray();
        CargarCombos();
        PrepararFormularioNuevo();
    }

    public RRHHEmpleadoFormWindow(EmpleadoRRHH empleado)
    {
        InitializeComponent();
        _existingEmployeeCodes = Array.Empty<string>();

        // Must run before CargarEmpleado, because the department and position selections there
        // need these items to already exist.
        CargarCombos();
        CargarEmpleado(empleado);
    }

    private void CargarCombos()
    {
        CmbDepartamento.ItemsSource = new[]
        {
            "Dirección Académica",
            "Administración",
            "Orientación",
            "Tecnología",
            "Servicios Generales",
            "Recursos Humanos",
            "Finanzas",
            "Biblioteca",
            "Enfermería",
            "Transporte"
        };

        CmbCargo.ItemsSource = new[]
        {
            "Director",
            "Coordinador",
            "Docente",
            "Asistente",
            "Secretaria",
            "Soporte Técnico",
            "Auxiliar",
            "Contador",
            "Bibliotecario",
            "Enfermera",
            "Chofer",
            "Seguridad"
        };
    }

    private void PrepararFormularioNuevo()
    {
        TxtTitulo.Text = "Registro de Empleado";
        BtnGuardar.Content = "Guardar";

        // Read-only so the generated code, built from the existing ones, is kept as-is on save.
        TxtCodigo.Text = GenerarCodigoEmpleado(_existingEmployeeCodes);
        TxtCodigo.IsReadOnly = true;

        CmbSexo.SelectedIndex = 0;
        CmbDepartamento.SelectedIndex = 0;
        CmbCargo.SelectedIndex = 0;
        CmbEstado.SelectedIndex = 0;

        DpFechaIngreso.SelectedDate = DateTime.Today;
        // Default birth date is 25 years before today.
        DpFechaNacimiento.SelectedDate = DateTime.Today.AddYears(-25);

        TxtNombres.Focus();
    }

    private void CargarEmpleado(EmpleadoRRHH empleado)
    {
        TxtTitulo.Text = "Editar Empleado";
        BtnGuardar.Content = "Actualizar";

        // Until save replaces it, Empleado still points to the passed-in record, so after a cancel
        // callers should check DialogResult rather than this property.
        Empleado = empleado;

        TxtCodigo.Text = empleado.Codigo;
        TxtCodigo.IsReadOnly = true;

        SepararNombreCompleto(empleado.Nombre, out string nombres, out string apellidos);

        TxtNombres.Text = nombres;
        TxtApellidos.Text = apellidos;
        TxtTelefono.Text = empleado.Telefono;
        TxtCorreo.Text = empleado.Correo;
        // N2 adds group separators, so 1234.5 shows as "1,234.50", which is why the parsing on
        // save strips commas.
        TxtSalario.Text = empleado.SalarioBase.ToString("N2", CultureInfo.InvariantCulture);

        // A stored value that is not one of the listed strings leaves nothing selected, and
        // validation then asks the user to choose one.
        CmbDepartamento.SelectedItem = empleado.Departamento;
        CmbCargo.SelectedItem = empleado.Cargo;
        SeleccionarComboPorTexto(CmbEstado, empleado.Estado);
        // Sex and both dates are reset to the new-record defaults, because the object built on
        // save does not carry them.
        CmbSexo.SelectedIndex = 0;
        DpFechaIngreso.SelectedDate = DateTime.Today;
        DpFechaNacimiento.SelectedDate = DateTime.Today.AddYears(-25);
    }

    /// <summary>
    /// Delegates to the shared generator with the "EMP-" prefix and a width of 4.
    /// </summary>
    internal static string GenerarCodigoEmpleado(IEnumerable<string> existingEmployeeCodes)
        => EntityCodeGenerator.NextSequentialCode("EMP-", existingEmployeeCodes, 4);

    private void BtnGuardar_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarFormulario())
            return;

        Empleado = new EmpleadoRRHH
        {
            Codigo = TxtCodigo.Text.Trim(),
            Nombre = $"{TxtNombres.Text.Trim()} {TxtApellidos.Text.Trim()}",
            Departamento = CmbDepartamento.SelectedItem?.ToString() ?? string.Empty,
            Cargo = CmbCargo.SelectedItem?.ToString() ?? string.Empty,
            Telefono = TxtTelefono.Text.Trim(),
            Correo = TxtCorreo.Text.Trim(),
            SalarioBase = decimal.TryParse(TxtSalario.Text.Trim().Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var salario) ? salario : 0m,
            Estado = ObtenerComboTexto(CmbEstado)
        };

        DialogResult = true;
        Close();
    }

    private bool ValidarFormulario()
    {
        if (string.IsNullOrWhiteSpace(TxtCodigo.Text))
        {
            MostrarAdvertencia("Debe ingresar el código del empleado.", TxtCodigo);
            return false;
        }

        if (string.IsNullOrWhiteSpace(TxtNombres.Text))
        {
            MostrarAdvertencia("Debe ingresar los nombres del empleado.", TxtNombres);
            return false;
        }

        if (string.IsNullOrWhiteSpace(TxtApellidos.Text))
        {
            MostrarAdvertencia("Debe ingresar los apellidos del empleado.", TxtApellidos);
            return false;
        }

        if (CmbDepartamento.SelectedItem is null)
        {
            MostrarAdvertencia("Debe seleccionar un departamento.", CmbDepartamento);
            return false;
        }

        if (CmbCargo.SelectedItem is null)
        {
            MostrarAdvertencia("Debe seleccionar un cargo.", CmbCargo);
            return false;
        }

        // Applies the same comma-stripping invariant parse as the save step, so any text accepted
        // here also parses there.
        if (!string.IsNullOrWhiteSpace(TxtSalario.Text) &&
            !decimal.TryParse(TxtSalario.Text.Trim().Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out _))
        {
            MostrarAdvertencia("Debe ingresar un salario válido.", TxtSalario);
            return false;
        }

        return true;
    }

    private static void MostrarAdvertencia(string mensaje, Control control)
    {
        MessageBox.Show(
            mensaje,
            "PRIBEREN Enterprise",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);

        // Moves focus to the offending control once the message box is dismissed.
        control.Focus();
    }

    private void BtnCancelar_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Handles both ComboBoxItem entries, using their content text, and plain items such as
    /// strings.
    /// </summary>
    private static string ObtenerComboTexto(ComboBox comboBox)
    {
        if (comboBox.SelectedItem is ComboBoxItem item)
            return item.Content?.ToString() ?? string.Empty;

        return comboBox.SelectedItem?.ToString() ?? string.Empty;
    }

    private static void SeleccionarComboPorTexto(ComboBox comboBox, string texto)
    {
        foreach (var item in comboBox.Items)
        {
            if (item is ComboBoxItem cbItem)
            {
                if (cbItem.Content?.ToString() == texto)
                {
                    comboBox.SelectedItem = cbItem;
                    return;
                }
            }

            if (item?.ToString() == texto)
            {
                comboBox.SelectedItem = item;
                return;
            }
        }

        // With no match, the first item is selected rather than leaving the status empty.
        if (comboBox.Items.Count > 0)
            comboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Splits on spaces: one word goes to given names only, two give one each, and three or more
    /// put the first two in given names and the rest in surnames, so "Ana Luisa Rojas Vega" yields
    /// "Ana Luisa" and "Rojas Vega". Blank input is returned unchanged with empty surnames.
    /// </summary>
    private static void SepararNombreCompleto(string nombreCompleto, out string nombres, out string apellidos)
    {
        nombres = nombreCompleto;
        apellidos = string.Empty;

        if (string.IsNullOrWhiteSpace(nombreCompleto))
            return;

        string[] partes = nombreCompleto.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);

        if (partes.Length == 1)
        {
            nombres = partes[0];
            apellidos = string.Empty;
        }
        else if (partes.Length == 2)
        {
            nombres = partes[0];
            apellidos = partes[1];
        }
        else
        {
            nombres = $"{partes[0]} {partes[1]}";
            apellidos = string.Join(" ", partes.Skip(2));
        }
    }
}
