using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    /// <inheritdoc />
    public partial class StokDuzeltmePinAyari : Migration
    {
    }
}
