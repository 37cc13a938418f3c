using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Galvotec.Pos.Data;
#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20261004222319_PreOrderDepositAndKitchenRevision")]
    public partial class PreOrderDepositAndKitchenRevision : Migration
    {
    }
}
