using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Galvotec.Pos.Data;

namespace Galvotec.Pos.Data.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20261102054326_PaketFisiTutari")]
    public partial class PaketFisiTutari : Migration
    {
    }
}
