using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PRIBEREN.Data.Context;

#nullable disable

namespace PRIBEREN.Data.Migrations;

[DbContext(typeof(PriberenDbContext))]
[Migration("20260722221651_InitialPriberenSchema_1262")]
public partial class InitialPriberenSchema_1262 : Migration
{
}
