/*
 * Defines the string codes used as permissions, plus a catalog that maps each code to a module
 * name and a description. These are the strings that CurrentUserSession.HasPermission and
 * PermissionService.Demand compare. The values are upper case with underscores, and the catalog
 * looks them up without regard to case, just as the session does.
 */
namespace PRIBEREN.Security;

public static class PermissionCodes
{
    /// <summary>
    /// Checks compare the string values, not the member names, so changing a value changes which
    /// granted permissions match it.
    /// </summary>
    public const string DashboardView = "DASHBOARD_VER";
    public const string StudentsManage = "ESTUDIANTES_ADMIN";
    public const string TutorsManage = "TUTORES_ADMIN";
    public const string TeachersManage = "DOCENTES_ADMIN";
    /// <summary>
    /// This code and the next share the module name "Académico", with configuration kept apart from
    /// day-to-day management.
    /// </summary>
    public const string AcademicConfigurationManage = "ACADEMICO_CONFIG_ADMIN";
    public const string AcademicManagementManage = "ACADEMICO_GESTION_ADMIN";
    public const string EnrollmentManage = "INSCRIPCIONES_ADMIN";
    public const string AttendanceManage = "ASISTENCIA_ADMIN";
    public const string GradesManage = "CALIFICACIONES_ADMIN";
    public const string FinanceManage = "FINANZAS_ADMIN";
    public const string LibraryManage = "BIBLIOTECA_ADMIN";
    public const string NursingManage = "ENFERMERIA_ADMIN";
    public const string TransportManage = "TRANSPORTE_ADMIN";
    public const string HumanResourcesManage = "RRHH_ADMIN";
    public const string ReportsView = "REPORTES_VER";
    public const string PayrollManage = "NOMINA_ADMIN";
    public const string SecurityManage = "SEGURIDAD_ADMIN";
    public const string ConfigurationManage = "CONFIGURACION_ADMIN";

    /// <summary>
    /// Holds one entry for each of the 18 constants. A constant left out of this dictionary has no
    /// module name or description here. The indexer syntax means a repeated key, including one
    /// differing only by case, overwrites the earlier entry instead of throwing.
    /// </summary>
    public static IReadOnlyDictionary<string, (string ModuleName, string Description)> Catalog { get; } =
        new Dictionary<string, (string ModuleName, string Description)>(StringComparer.OrdinalIgnoreCase)
        {
            [DashboardView] = ("Dashboard", "Ver dashboard"),
            [StudentsManage] = ("Estudiantes", "Administrar estudiantes"),
            [TutorsManage] = ("Tutores", "Administrar tutores"),
            [TeachersManage] = ("Docentes", "Administrar docentes"),
            [AcademicConfigurationManage] = ("Académico", "Administrar configuración académica"),
            [AcademicManagementManage] = ("Académico", "Administrar gestión académica"),
            [EnrollmentManage] = ("Inscripciones", "Administrar inscripciones"),
            [AttendanceManage] = ("Asistencia", "Administrar asistencia"),
            [GradesManage] = ("Calificaciones", "Administrar calificaciones"),
            [FinanceManage] = ("Finanzas", "Administrar finanzas"),
            [LibraryManage] = ("Biblioteca", "Administrar biblioteca"),
            [NursingManage] = ("Enfermería", "Administrar enfermería"),
            [TransportManage] = ("Transporte", "Administrar transporte"),
            [HumanResourcesManage] = ("RRHH", "Administrar recursos humanos"),
            [ReportsView] = ("Reportes", "Ver reportes"),
            [PayrollManage] = ("Nómina", "Administrar nómina"),
            [SecurityManage] = ("Seguridad", "Administrar seguridad"),
            [ConfigurationManage] = ("Configuración", "Administrar configuración")
        };
}
