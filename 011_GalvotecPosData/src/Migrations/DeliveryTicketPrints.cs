using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PosDbContext))]
    [Migration("20261101120913_DeliveryTicketPrints")]
    public partial class DeliveryTicketPrints : Migration
    {
    }
}
