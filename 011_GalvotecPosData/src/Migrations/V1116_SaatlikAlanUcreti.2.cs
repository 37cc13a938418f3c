#nullable disable
using Microsoft.EntityFrameworkCore.Migrations;

namespace Galvotec.Pos.Data.Migrations
{
    /// <inheritdoc />
    public partial class V1116_SaatlikAlanUcreti : Migration
    {
    }
}
