using PRIBEREN.Data.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PRIBEREN.Data.Migrations
{
    /// <inheritdoc />
    public partial class VersionedSolicitudesInscripcion1262 : Migration
    {
        private static readonly string[] SolicitudLookupColumns =
        {
            "EstudianteId",
            "PeriodoEscolarId",
            "TipoSolicitud"
        };
    }
}
