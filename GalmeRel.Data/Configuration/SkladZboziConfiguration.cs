/*
 * Maps SkladZbozi to its table. The key and FakturaVydanaId get hyphenated column names, text
 * fields get length limits, and unit and total amounts get two-decimal precision.
 */
using GalmeRel.Core.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace GalmeRel.Data.Configuration;

public class SkladZboziConfiguration : IEntityTypeConfiguration<SkladZbozi>
{
    public void Configure(EntityTypeBuilder<SkladZbozi> builder)
    {
        builder.ToTable("SkladZbozi");
        builder.HasKey(e => e.Id);
        builder.Property(e => e.Id).HasColumnName("ID-Sklad");
        // FakturaVydanaId is stored in column ID-Sklad1, not under its property name, and no
        // relationship is configured for it here.
        builder.Property(e => e.FakturaVydanaId).HasColumnName("ID-Sklad1");
        builder.Property(e => e.NazevZbozi).HasMaxLength(500);
        builder.Property(e => e.Kategorie).HasMaxLength(200);
        builder.Property(e => e.MjTyp).HasMaxLength(50);
        // MjMnozstvi keeps two decimals, unlike the three used for quantities on Produkt.
        builder.Property(e => e.MjMnozstvi).HasPrecision(18, 2);
        builder.Property(e => e.MjCenaBez).HasPrecision(18, 2);
        builder.Property(e => e.MjCenaDph).HasPrecision(18, 2);
        builder.Property(e => e.MjCenaS).HasPrecision(18, 2);
        builder.Property(e => e.CelkemBez).HasPrecision(18, 2);
        builder.Property(e => e.CelkemDph).HasPrecision(18, 2);
        builder.Property(e => e.CelkemS).HasPrecision(18, 2);
    }
}
