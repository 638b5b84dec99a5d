using PRIBEREN.Data.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PRIBEREN.Data.Migrations
{
    [DbContext(typeof(PriberenDbContext))]
    [Migration("20260829103854_VersionedRrhhOperationalTables1262")]
    public partial class VersionedRrhhOperationalTables1262 : Migration
    {
    }
}
