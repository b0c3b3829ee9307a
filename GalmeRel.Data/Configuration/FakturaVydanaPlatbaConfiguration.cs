/*
 * Maps FakturaVydanaPlatba to FakturyVydanePlatby with a hyphenated key column; its parent link
 * and cascade delete are set in FakturaVydanaConfiguration.
 */
using GalmeRel.Core.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace GalmeRel.Data.Configuration;

public class FakturaVydanaPlatbaConfiguration : IEntityTypeConfiguration<FakturaVydanaPlatba>
{
    public void Configure(EntityTypeBuilder<FakturaVydanaPlatba> builder)
    {
        builder.ToTable("FakturyVydanePlatby");
        builder.HasKey(e => e.Id);
        builder.Property(e => e.Id).HasColumnName("ID-FVP");

        // Zaplaceno keeps two decimal places.
        builder.Property(e => e.Zaplaceno).HasPrecision(18, 2);
        builder.Property(e => e.Poznamka).HasMaxLength(2000);
    }
}
