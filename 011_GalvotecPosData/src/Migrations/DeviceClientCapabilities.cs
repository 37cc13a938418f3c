using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20261005181835_DeviceClientCapabilities")]
    public partial class DeviceClientCapabilities : Migration
    {
    }
}
