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
    }
}
