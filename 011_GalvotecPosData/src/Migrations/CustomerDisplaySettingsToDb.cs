using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20261004060109_CustomerDisplaySettingsToDb")]
    public partial class CustomerDisplaySettingsToDb : Migration
    {
    }
}
