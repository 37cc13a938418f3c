using Microsoft.EntityFrameworkCore.Infrastructure;
using Galvotec.Pos.Data.Context;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
namespace Galvotec.Pos.Data.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20261016120516_V117_OrderFiscalDeviceRequired")]
    public partial class V117_OrderFiscalDeviceRequired : Migration
    {
    }
}
