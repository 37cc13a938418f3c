using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galvotec.Pos.Data.Migrations {
    [DbContext(typeof(PosDbContext))]
    [Migration("20261016204946_V1171_PaymentPartReceipt")]
    public partial class V1171_PaymentPartReceipt : Migration {
    }
}
