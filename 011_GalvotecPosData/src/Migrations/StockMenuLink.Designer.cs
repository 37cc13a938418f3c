#pragma warning disable 1591

namespace Galvotec.Pos.Data.Migrations
{
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::Galvotec.Pos.Data.PosDbContext))]
    [global::Microsoft.EntityFrameworkCore.Migrations.Migration("20261004083827_StockMenuLink")]
    public partial class StockMenuLink : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
