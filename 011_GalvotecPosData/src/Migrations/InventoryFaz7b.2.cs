using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20261001235920_InventoryFaz7b")]
    public partial class InventoryFaz7b : Migration
    {
    }
}
