namespace RENTATRO.Licensing.Core;

/// <summary>
/// Only Activation makes Validate reject a serial past its expiry date.
/// </summary>
public enum LicenseValidationMode
{
    /// <summary>
    /// El serial solo puede activarse mientras se encuentre dentro del plazo de activación oficial.
    /// </summary>
    Activation,

    /// <summary>
    /// El serial ya activado se revalida y conserva su fecha de vencimiento embebida y firmada.
    /// </summary>
    InstalledLicense
}
