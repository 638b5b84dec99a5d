using System.Globalization;
using System.IO.Compression;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using PRIBEREN.Data;
using PRIBEREN.Notifications;
using PRIBEREN.Security;
using RENTATRO.Licensing.Core;
using Microsoft.EntityFrameworkCore;

namespace PRIBEREN.Services;

/// <summary>
/// Resultado técnico de una prueba operativa ejecutada sobre la aplicación vigente.
/// </summary>
/// <param name="Code">Código técnico estable de la prueba.</param>
/// <param name="Category">Categoría operativa observable por el usuario.</param>
/// <param name="Name">Nombre visible de la prueba.</param>
/// <param name="Status">Resultado final de la prueba.</param>
/// <param name="Required">Determina si el fallo bloquea el candidato técnico.</param>
/// <param name="Detail">Evidencia técnica resumida y sin secretos.</param>
/// <param name="DurationMilliseconds">Duración aproximada en milésimas de segundo.</param>
public sealed record ProductionAcceptanceCheck(
    string Code,
    string Category,
    string Name,
    ProductionAcceptanceStatus Status,
    bool Required,
    string Detail,
    long DurationMilliseconds)
{
    /// <summary>
    /// Indica si la prueba cumplió su resultado esperado.
    /// </summary>
    public bool Passed => Status == ProductionAcceptanceStatus.Passed;

    /// <summary>
    /// Estado legible para interfaz y exportación.
    /// </summary>
    public string StatusText => Status switch
    {
        ProductionAcceptanceStatus.Passed => "APROBADO",
        ProductionAcceptanceStatus.Warning => "ADVERTENCIA",
        _ => "FALLÓ"
    };

    /// <summary>
    /// Importancia operativa de la prueba.
    /// </summary>
    public string RequiredText => Required ? "Sí" : "No";

    /// <summary>
    /// Tiempo de ejecución en formato compacto.
    /// </summary>
    public string DurationText
        => DurationMilliseconds < 1
            ? "< 1 ms"
            : DurationMilliseconds.ToString(CultureInfo.CurrentCulture) + " ms";
}
