#nullable disable

namespace PRIBEREN.Data.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PRIBEREN.Data.Context.PriberenDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260826193504_AddNivelAcademicoDescripcion_1262")]
    public partial class AddNivelAcademicoDescripcion1262 : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
