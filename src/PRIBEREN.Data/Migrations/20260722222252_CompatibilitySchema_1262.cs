/*
 * An EF Core migration for PriberenDbContext whose Up sends only an SQL comment, so applying it
 * records the migration without altering the schema.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PRIBEREN.Data.Context;

#nullable disable

namespace PRIBEREN.Data.Migrations;

[DbContext(typeof(PriberenDbContext))]
[Migration("20260722222252_CompatibilitySchema_1262")]
public partial class CompatibilitySchema1262 : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("/* CompatibilitySchema_1262 retained as a versioned EF Core migration for legacy PRIBEREN_DB upgrade tracking. */");
    }

    /// <summary>
    /// Left empty because Up changes no schema, so reverting has nothing to undo.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
