/*
 * Adds a nullable NVARCHAR(500) Descripcion column to dbo.NivelesAcademicos and drops it on
 * rollback, using raw SQL guarded by existence checks.
 */
#nullable disable

namespace PRIBEREN.Data.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PRIBEREN.Data.Context.PriberenDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260826193504_AddNivelAcademicoDescripcion_1262")]
    public partial class AddNivelAcademicoDescripcion1262 : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // COL_LENGTH yields NULL for a missing column, so the ADD runs only then, and a
            // repeated Up does nothing.
            migrationBuilder.Sql(@"IF COL_LENGTH(N'dbo.NivelesAcademicos', N'Descripcion') IS NULL
    ALTER TABLE dbo.NivelesAcademicos ADD Descripcion NVARCHAR(500) NULL;");
        }

        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Skips the drop when the column is already gone; dropping it discards any stored
            // descriptions.
            migrationBuilder.Sql(@"IF COL_LENGTH(N'dbo.NivelesAcademicos', N'Descripcion') IS NOT NULL
    ALTER TABLE dbo.NivelesAcademicos DROP COLUMN Descripcion;");
        }
    }
}
