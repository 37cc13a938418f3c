using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Galvotec.Pos.Data;

#nullable disable

namespace Galvotec.Pos.Data.Migrations;

/// <inheritdoc />
public partial class ReservationPreOrders : Migration
{
}
