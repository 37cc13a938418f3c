/*
 * Declares the partial Entity Framework Core model snapshot class for the POS database context and
 * gives it an empty public constructor, with nullable reference annotations turned off.
 */
using Galvotec.Pos.Data.Contexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Galvotec.Pos.Data.Migrations
{
    partial class PosDbContextModelSnapshot : ModelSnapshot
    {
        public PosDbContextModelSnapshot()
        {
        }
    }
}
