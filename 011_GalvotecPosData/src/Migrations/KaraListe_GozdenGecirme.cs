using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    public partial class KaraListe_GozdenGecirme : Migration
    {
    }
}
