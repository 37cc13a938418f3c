using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;

#nullable disable

namespace Galvotec.Pos.Data.Migrations;

[DbContext(typeof(PosDbContext))]
[Migration("20261004122146_QrTableRequests")]
public partial class QrTableRequests : Migration
{
}
