/*
 * Maps Produkt to Produkty. It sets text limits, two-decimal prices, three-decimal stock
 * quantities and an integer-stored Typ. Four properties stay unmapped, and the links to Kategorie
 * and Dodavatel are optional.
 */
using GalmeRel.Core.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace GalmeRel.Data.Configuration;

public class ProduktConfiguration : IEntityTypeConfiguration<Produkt>
{
    public void Configure(EntityTypeBuilder<Produkt> builder)
    {
        builder.ToTable("Produkty");
        builder.HasKey(e => e.Id);

        builder.Property(e => e.Nazev).IsRequired().HasMaxLength(500);
        builder.Property(e => e.Popis).HasMaxLength(2000);
        builder.Property(e => e.Kod).HasMaxLength(100);
        builder.Property(e => e.Ean).HasMaxLength(50);
        // A null MjTyp on insert is left to the database default "ks".
        builder.Property(e => e.MjTyp).HasMaxLength(20).HasDefaultValue("ks");
        builder.Property(e => e.CenaBezDph).HasPrecision(18, 2);
        builder.Property(e => e.CenaSDph).HasPrecision(18, 2);
        builder.Property(e => e.NakupniCena).HasPrecision(18, 2);
        // Quantities keep three decimals, e.g. 2.125, while prices keep two.
        builder.Property(e => e.SkladoveMnozstvi).HasPrecision(18, 3);
        builder.Property(e => e.MinimalniMnozstvi).HasPrecision(18, 3);
        builder.Property(e => e.Poznamka).HasMaxLength(2000);
        builder.Property(e => e.Typ).HasConversion<int>();

        // These four get no columns and cannot appear in queries translated to SQL.
        builder.Ignore(e => e.Marze);
        builder.Ignore(e => e.MarzeProc);
        builder.Ignore(e => e.SkladovaHodnota);
        builder.Ignore(e => e.JePodMinimem);

        // Deleting a Kategorie or Dodavatel clears the reference and keeps the product; neither of
        // them has a collection pointing back.
        builder.HasOne(e => e.Kategorie)
            .WithMany()
            .HasForeignKey(e => e.KategorieId)
            .OnDelete(DeleteBehavior.SetNull);

        builder.HasOne(e => e.Dodavatel)
            .WithMany()
            .HasForeignKey(e => e.DodavatelId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
