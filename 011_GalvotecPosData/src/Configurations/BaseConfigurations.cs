using Galvotec.Pos.Core.Entities;
using Galvotec.Pos.Core.Menu;
using Galvotec.Pos.Core.QrMenu;
using Galvotec.Pos.Core.Reporting;
using Galvotec.Pos.Core.Settings;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Galvotec.Pos.Data.Configurations;

// Keys and stored members that the conventions cannot find on their own.

internal sealed class ProductModifierGroupConfiguration : IEntityTypeConfiguration<ProductModifierGroup>
{
    public void Configure(EntityTypeBuilder<ProductModifierGroup> b) => b.HasKey(x => new { x.ProductId, x.ModifierGroupId });
}

internal sealed class QrMenuStatConfiguration : IEntityTypeConfiguration<QrMenuStat>
{
    public void Configure(EntityTypeBuilder<QrMenuStat> b) => b.HasKey(x => new { x.Day, x.Hour, x.ItemType, x.ItemId });
}

internal sealed class IntegrationSettingConfiguration : IEntityTypeConfiguration<IntegrationSetting>
{
    public void Configure(EntityTypeBuilder<IntegrationSetting> b) => b.HasKey(x => x.Key);
}

internal sealed class BusinessDayConfiguration : IEntityTypeConfiguration<BusinessDay>
{
    public void Configure(EntityTypeBuilder<BusinessDay> b) => b.HasKey(x => x.Date);
}

/// <summary>İzin kümesi, SecuritySql'in okuduğu Permissions sütununda CSV olarak durur.</summary>
internal sealed class RoleConfiguration : IEntityTypeConfiguration<Role>
{
    public void Configure(EntityTypeBuilder<Role> b) => b.Property<string>("PermissionsCsv").HasColumnName("Permissions");
}

/// <summary>Onay gerektiren izinler ApprovalRequired sütununda CSV olarak durur.</summary>
internal sealed class RestaurantSettingsConfiguration : IEntityTypeConfiguration<RestaurantSettings>
{
    public void Configure(EntityTypeBuilder<RestaurantSettings> b) => b.Property<string>("ApprovalRequiredCsv").HasColumnName("ApprovalRequired");
}
