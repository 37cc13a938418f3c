namespace Galvotec.Pos.Data.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(PosDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261101121925_ParaCek_KasaTanimi_PatronCekimi")]
    public partial class ParaCek_KasaTanimi_PatronCekimi : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
