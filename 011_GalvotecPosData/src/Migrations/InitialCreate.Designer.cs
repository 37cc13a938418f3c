using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    [DbContext(typeof(PosDbContext))]
    [Migration("20261001214447_InitialCreate")]
    public partial class InitialCreate : Migration
    {

    }
}
