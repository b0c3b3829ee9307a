/*
 * Maps LicenseInfo to the License table, storing LicenseType as an integer, so its stored numbers
 * must stay stable for existing rows.
 */
using GalmeRel.Core.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace GalmeRel.Data.Configuration;

public class LicenseInfoConfiguration : IEntityTypeConfiguration<LicenseInfo>
{
    public void Configure(EntityTypeBuilder<LicenseInfo> builder)
    {
        builder.ToTable("License");
        builder.HasKey(e => e.Id);

        builder.Property(e => e.LicenseKey).HasMaxLength(5000);
        builder.Property(e => e.CustomerName).HasMaxLength(200);
        builder.Property(e => e.LicenseType).HasConversion<int>();
        builder.Property(e => e.MachineId).HasMaxLength(200);

        // IsExpired, DaysRemaining and IsTrial get no columns, so they are never persisted and
        // cannot be filtered on in translated queries.
        builder.Ignore(e => e.IsExpired);
        builder.Ignore(e => e.DaysRemaining);
        builder.Ignore(e => e.IsTrial);
    }
}
