using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PRIBEREN.Services;

/// <summary>
/// Reglas puras de aceptación candidata; no tienen efectos sobre base de datos, red ni archivos.
/// </summary>
public static class ProductionAcceptanceRules
{
    /// <summary>
    /// Nombre comercial exacto de la aplicación candidata.
    /// </summary>
    public const string ProductName = "PRIBEREN Enterprise";

    /// <summary>
    /// Versión técnica vigente de la aplicación.
    /// </summary>
    public const string ApplicationVersion = "1.26.2";

    /// <summary>
    /// Determina si todas las pruebas obligatorias aprobaron sin advertencias ni fallos.
    /// </summary>
    /// <param name="checks">Resultados informados.</param>
    public static bool IsCandidateReady(IEnumerable<ProductionAcceptanceCheck> checks)
    {
        ArgumentNullException.ThrowIfNull(checks);

        // Materialized once so the count check and All do not enumerate the source twice.
        var checkArray = checks.ToArray();
        // An empty list is never ready. A required check must be Passed, so a required Warning
        // also rejects, while optional checks never block whatever their status.
        return checkArray.Length > 0 && checkArray.All(check
            => !check.Required || check.Status == ProductionAcceptanceStatus.Passed);
    }

    /// <summary>
    /// Normaliza la ruta final de exportación e impone extensión JSON cuando se omite.
    /// </summary>
    /// <param name="path">Ruta indicada por el usuario.</param>
    public static string NormalizeExportPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Debe indicar una ruta para el informe de aceptación.", nameof(path));
        }

        var fullPath = Path.GetFullPath(path.Trim());
        // The extension match ignores case, so "a.JSON" is kept and "a.txt" becomes "a.txt.json".
        return string.Equals(Path.GetExtension(fullPath), ".json", StringComparison.OrdinalIgnoreCase)
            ? fullPath
            : fullPath + ".json";
    }

    /// <summary>
    /// Crea una huella corta de un dato interno sin exponer su valor original.
    /// </summary>
    /// <param name="value">Valor técnico sensible.</param>
    public static string CreateFingerprint(string? value)
    {
        // Null and whitespace-only input share one marker, and trimming makes " x " and "x" hash
        // alike.
        var normalized = value?.Trim() ?? string.Empty;
        if (normalized.Length == 0)
        {
            return "NO-DISPONIBLE";
        }

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        // Keeps the first 16 hex characters, which are the first 8 bytes of the SHA-256 digest.
        return Convert.ToHexString(hash)[..16];
    }
}
