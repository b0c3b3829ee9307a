/*
 * Maps SkladovyPohyb to SkladovePohyby, each row tied to one Produkt by ProduktId.
 */
using GalmeRel.Core.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace GalmeRel.Data.Configuration;

public class SkladovyPohybConfiguration : IEntityTypeConfiguration<SkladovyPohyb>
{
    public void Configure(EntityTypeBuilder<SkladovyPohyb> builder)
    {
        builder.ToTable("SkladovePohyby");
        builder.HasKey(e => e.Id);

        // TypPohybu is required, at most 20 characters.
        builder.Property(e => e.TypPohybu).IsRequired().HasMaxLength(20);
        builder.Property(e => e.Mnozstvi).HasPrecision(18, 3);
        builder.Property(e => e.CenaZaJednotku).HasPrecision(18, 2);
        builder.Property(e => e.Poznamka).HasMaxLength(500);

        // Deleting a Produkt removes all of its SkladovyPohyb rows with it.
        builder.HasOne(e => e.Produkt)
            .WithMany()
            .HasForeignKey(e => e.ProduktId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
