/*
 * Maps FakturaVydana to the FakturyVydane table for EF Core. It sets string lengths and money
 * precision, leaves EetStavText out of the schema, and links each row to FirmaInfo, Adresar, its
 * Polozky and Platby, and an earlier PuvodniDoklad. Changes take effect in the database only
 * through a new migration or a recreated schema.
 */
using GalmeRel.Core.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace GalmeRel.Data.Configuration;

public class FakturaVydanaConfiguration : IEntityTypeConfiguration<FakturaVydana>
{
    public void Configure(EntityTypeBuilder<FakturaVydana> builder)
    {
        builder.ToTable("FakturyVydane");
        builder.HasKey(e => e.Id);
        // The key column name contains a hyphen, so any raw SQL must quote it.
        builder.Property(e => e.Id).HasColumnName("ID-FV");

        builder.Property(e => e.CisloFaktury).IsRequired().HasMaxLength(100);
        builder.Property(e => e.UctujeFy).HasMaxLength(200);
        builder.Property(e => e.Text).HasMaxLength(2000);
        builder.Property(e => e.Stav).HasMaxLength(50);
        builder.Property(e => e.Platba).HasMaxLength(100);
        // EetStavText gets no column, so it cannot appear in a LINQ query translated to SQL.
        builder.Ignore(e => e.EetStavText);
        builder.Property(e => e.FakturaPred).HasMaxLength(50);
        builder.Property(e => e.FakturaPo).HasMaxLength(50);
        builder.Property(e => e.Ostatni1).HasMaxLength(500);
        builder.Property(e => e.Ostatni2).HasMaxLength(500);
        builder.Property(e => e.Ostatni3).HasMaxLength(500);
        // Totals keep 18 digits, two of them after the decimal point.
        builder.Property(e => e.CenaCelBezDph).HasPrecision(18, 2);
        builder.Property(e => e.CenaCelDph).HasPrecision(18, 2);
        builder.Property(e => e.CenaCelSDph).HasPrecision(18, 2);

        // Deleting a FirmaInfo or Adresar row keeps the FakturaVydana and only clears its foreign
        // key.
        builder.HasOne(e => e.FirmaInfo)
            .WithMany()
            .HasForeignKey(e => e.FirmaInfoId)
            .OnDelete(DeleteBehavior.SetNull);

        builder.HasOne(e => e.Adresar)
            .WithMany(a => a.FakturyVydane)
            .HasForeignKey(e => e.KodAdresare)
            .OnDelete(DeleteBehavior.SetNull);

        // Deleting a FakturaVydana also deletes every Polozky and Platby row pointing to it
        // through FakturaVydanaId.
        builder.HasMany(e => e.Polozky)
            .WithOne(p => p.Faktura)
            .HasForeignKey(p => p.FakturaVydanaId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany(e => e.Platby)
            .WithOne(p => p.Faktura)
            .HasForeignKey(p => p.FakturaVydanaId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.Property(e => e.DokladTyp).HasMaxLength(200);
        builder.Property(e => e.FormaUhrady).HasMaxLength(100);
        builder.Property(e => e.TextZakonaZaklad).HasMaxLength(500);
        builder.Property(e => e.PrenesenaDanPovinnost).HasDefaultValue(false);
        builder.Property(e => e.KodPredmetuPlneni).HasMaxLength(3);
        builder.Property(e => e.DuvodOpravy).HasMaxLength(500);
        // When MenaKod is null on insert, EF omits the column and the database supplies CZK.
        builder.Property(e => e.MenaKod).HasMaxLength(10).HasDefaultValue("CZK");
        builder.Property(e => e.KonstantniSymbol).HasMaxLength(10);
        builder.Property(e => e.VariabilniSymbol).HasMaxLength(20);
        builder.Property(e => e.SpecifickySymbol).HasMaxLength(20);

        // Self-reference: deleting the referenced document only clears PuvodniDokladId on the
        // documents pointing to it.
        builder.HasOne(e => e.PuvodniDoklad)
            .WithMany()
            .HasForeignKey(e => e.PuvodniDokladId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
