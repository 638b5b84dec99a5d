/*
 * Registers a migration with PriberenDbContext whose Up sends the database a statement holding
 * only a comment and whose Down is empty, so applying or reverting it records history without
 * altering tables.
 */
using PRIBEREN.Data.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PRIBEREN.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PriberenDbContext))]
    [Migration("20260729113645_DecimalPrecisionSnapshot1262")]
    public partial class DecimalPrecisionSnapshot1262 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The text is a block comment alone, so the database executes no operation here.
            migrationBuilder.Sql("/* DecimalPrecisionSnapshot1262: decimal precision re-baseline; the schema does not change. */");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
