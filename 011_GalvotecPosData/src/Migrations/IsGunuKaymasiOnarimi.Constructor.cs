using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Galvotec.Pos.Data;

namespace Galvotec.Pos.Data.Migrations;

/// <summary>
/// İş günü kayması fonksiyonu onarım migration'ı.
/// </summary>
#if false // repeats the attributes on IsGunuKaymasiOnarimi in IsGunuKaymasiOnarimi.cs, the copy built
[DbContext(typeof(PosDbContext))]
[Migration("20261113200000_IsGunuKaymasiOnarimi")]
#endif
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
