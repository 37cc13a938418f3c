using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20261003213432_LoyaltyCounterTopUp")]
    public partial class LoyaltyCounterTopUp : Migration
    {
    }
}
