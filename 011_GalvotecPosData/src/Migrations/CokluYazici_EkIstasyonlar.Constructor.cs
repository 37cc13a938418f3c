/*
 * Gives this Entity Framework Core migration class a public parameterless constructor.
 */
using Galvotec.Pos.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Galvotec.Pos.Data.Migrations
{
    public partial class CokluYazici_EkIstasyonlar : Migration
    {
        /// <summary>
        /// The body is empty, so construction only runs the base Migration constructor.
        /// </summary>
        public CokluYazici_EkIstasyonlar()
        {
        }
    }
}
