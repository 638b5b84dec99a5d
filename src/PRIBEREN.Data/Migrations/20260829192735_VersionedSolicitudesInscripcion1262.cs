/*
 * Creates the SolicitudesInscripcion table, with foreign keys to Estudiantes and PeriodosEscolares
 * and a composite lookup index, but only when no user table of that name exists. Down drops it
 * only if present. Both steps run as raw SQL behind OBJECT_ID checks, so either one can run
 * against a database that already has, or already lacks, the table.
 */
using PRIBEREN.Data.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PRIBEREN.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PriberenDbContext))]
    [Migration("20260829192735_VersionedSolicitudesInscripcion1262")]
    public partial class VersionedSolicitudesInscripcion1262 : Migration
    {
        /// <summary>
        /// Key columns of the composite index, in order. They are joined with ", " into the CREATE
        /// INDEX text, giving "EstudianteId, PeriodoEscolarId, TipoSolicitud". The order matters
        /// because EstudianteId leads the index.
        /// </summary>
        private static readonly string[] SolicitudLookupColumns =
        {
            "EstudianteId",
            "PeriodoEscolarId",
            "TipoSolicitud"
        };

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The index is created in the same BEGIN block as the table. When the table already
            // exists, both are skipped, even if the index is missing.
            migrationBuilder.Sql(@"IF OBJECT_ID(N'dbo.SolicitudesInscripcion', N'U') IS NULL
BEGIN
    CREATE TABLE dbo.SolicitudesInscripcion
    (
        SolicitudInscripcionId INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SolicitudesInscripcion PRIMARY KEY,
        EstudianteId INT NOT NULL CONSTRAINT FK_SolicitudesInscripcion_Estudiantes_EstudianteId REFERENCES dbo.Estudiantes(EstudianteId),
        PeriodoEscolarId INT NOT NULL CONSTRAINT FK_SolicitudesInscripcion_PeriodosEscolares_PeriodoEscolarId REFERENCES dbo.PeriodosEscolares(PeriodoEscolarId),
        FechaSolicitud DATETIME2 NOT NULL,
        TipoSolicitud NVARCHAR(50) NOT NULL,
        Estado NVARCHAR(50) NOT NULL,
        Observacion NVARCHAR(500) NULL,
        FechaCreacion DATETIME2 NOT NULL,
        FechaActualizacion DATETIME2 NULL
    );

    CREATE INDEX IX_SolicitudesInscripcion_Estudiante_Periodo_Tipo
        ON dbo.SolicitudesInscripcion(" + string.Join(", ", SolicitudLookupColumns) + @");
END;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its index, its foreign keys and all its rows.
            migrationBuilder.Sql(@"IF OBJECT_ID(N'dbo.SolicitudesInscripcion', N'U') IS NOT NULL
    DROP TABLE dbo.SolicitudesInscripcion;");
        }
    }
}
