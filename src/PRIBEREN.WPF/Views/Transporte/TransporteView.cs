/*
 * Display models for transport routes and vehicle maintenance records, meant for binding in the
 * transport views.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using PRIBEREN.Data;
using Microsoft.EntityFrameworkCore;

namespace PRIBEREN.WPF.Views.Transporte
{
/// <summary>
/// Departure and return times are held as strings, and Estado reads "Activa" unless it is set
/// otherwise.
/// </summary>
public class RutaView { public int RutaId {get;set;} public string Codigo {get;set;} = string.Empty; public string NombreRuta {get;set;} = string.Empty; public string Chofer {get;set;} = string.Empty; public string Vehiculo {get;set;} = string.Empty; public string Placa {get;set;} = string.Empty; public string HoraSalida {get;set;} = string.Empty; public string HoraRegreso {get;set;} = string.Empty; public int EstudiantesAsignados {get;set;} public string Estado {get;set;} = "Activa"; }
/// <summary>
/// FechaTexto is recomputed from Fecha on every read, as day/month/year in the current culture, so
/// it always matches Fecha.
/// </summary>
public class MantenimientoTransporteItem { public int TransporteMantenimientoId {get;set;} public string Codigo {get;set;} = string.Empty; public string Vehiculo {get;set;} = string.Empty; public System.DateTime Fecha {get;set;} public string FechaTexto => Fecha.ToString("dd/MM/yyyy", CultureInfo.CurrentCulture); public string Descripcion {get;set;} = string.Empty; public string Estado {get;set;} = string.Empty; }
}
