using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Galvotec.Pos.Data.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20261005191655_CupLabel")]
public partial class CupLabel : Migration
{
}
