using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Galvotec.Pos.Data;

namespace Galvotec.Pos.Data.Migrations;

/// <summary>
/// İş günü kayması fonksiyonu onarım migration'ı.
/// </summary>
public partial class IsGunuKaymasiOnarimi : Migration
{
    /// <summary>
    /// EF Core creates migrations through a public parameterless constructor, so this one must stay
    /// public and take no arguments.
    /// </summary>
    public IsGunuKaymasiOnarimi()
    {
    }
}
