/*
 * Maps the SkladZboziPrijata entity to a table of the same name keyed by Id. It caps the lengths
 * of its three text columns and fixes the precision of its seven decimal quantity and price
 * columns.
 */
using GalmeRel.Core.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace GalmeRel.Data.Configuration
{
    public class SkladZboziPrijataConfiguration : IEntityTypeConfiguration<SkladZboziPrijata>
    {
        public void Configure(EntityTypeBuilder<SkladZboziPrijata> builder)
        {
            builder.ToTable("SkladZboziPrijata");
            builder.HasKey(e => e.Id);
            
            builder.Property(e => e.NazevZbozi).HasMaxLength(500);
            builder.Property(e => e.Kategorie).HasMaxLength(200);
            builder.Property(e => e.MjTyp).HasMaxLength(50);
            // Precision 18 with scale 2 holds up to 18 digits, two of them after the decimal
            // point.
            builder.Property(e => e.MjMnozstvi).HasPrecision(18, 2);
            builder.Property(e => e.MjCenaBez).HasPrecision(18, 2);
            builder.Property(e => e.MjCenaDph).HasPrecision(18, 2);
            builder.Property(e => e.MjCenaS).HasPrecision(18, 2);
            builder.Property(e => e.CelkemBez).HasPrecision(18, 2);
            builder.Property(e => e.CelkemDph).HasPrecision(18, 2);
            builder.Property(e => e.CelkemS).HasPrecision(18, 2);
        }
    }
}
