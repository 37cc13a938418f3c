using Galvotec.Pos.Core.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Galvotec.Pos.Data.Configurations;

/// <summary>The last client version and capabilities seen per device; one row per device.</summary>
internal sealed class DeviceClientCapabilityConfiguration : IEntityTypeConfiguration<DeviceClientCapability>
{
    public void Configure(EntityTypeBuilder<DeviceClientCapability> b)
    {
        b.ToTable("DeviceClientCapabilities");
        b.HasKey(x => x.DeviceId);
        b.Property(x => x.ClientVersion).HasMaxLength(40);
    }
}
