/*
 * Maps received invoices to the FakturyPrijate table, naming the key column, limiting text and
 * amount columns and setting database defaults. It links each invoice to a company and an address
 * book entry, both cleared to null when that parent is deleted, and owns its items and payments,
 * which are deleted together with it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using GalmeRel.Core.Entities;

namespace GalmeRel.Data.Configuration;

public class FakturaPrijataConfiguration : IEntityTypeConfiguration<FakturaPrijata>
{
    public void Configure(EntityTypeBuilder<FakturaPrijata> builder)
    {
        builder.ToTable("FakturyPrijate");
        builder.HasKey(e => e.Id);

        // Mapování primárního klíče na existující sloupec ID-FP
        builder.Property(e => e.Id).HasColumnName("ID-FP");

        builder.Property(e => e.CisloFaktury).IsRequired().HasMaxLength(100);
        builder.Property(e => e.UctujeFy).HasMaxLength(200);
        builder.Property(e => e.Text).HasMaxLength(2000);
        builder.Property(e => e.Stav).HasMaxLength(50);
        builder.Property(e => e.Platba).HasMaxLength(100);
        builder.Property(e => e.FakturaPred).HasMaxLength(50);
        builder.Property(e => e.FakturaPo).HasMaxLength(50);

        builder.Property(e => e.Ostatni1).HasMaxLength(500);
        builder.Property(e => e.Ostatni2).HasMaxLength(500);
        builder.Property(e => e.Ostatni3).HasMaxLength(500);

        // Totals are stored as decimal(18,2): up to 16 digits before the point and two after it.
        builder.Property(e => e.CenaCelBezDph).HasPrecision(18, 2);
        builder.Property(e => e.CenaCelDph).HasPrecision(18, 2);
        builder.Property(e => e.CenaCelSDph).HasPrecision(18, 2);

        builder.HasOne(e => e.FirmaInfo)
            .WithMany()
            .HasForeignKey(e => e.FirmaInfoId)
            .OnDelete(DeleteBehavior.SetNull);

        builder.HasOne(e => e.Adresar)
            .WithMany(a => a.FakturyPrijate)
            .HasForeignKey(e => e.KodAdresare)
            .OnDelete(DeleteBehavior.SetNull);

        // Cascade means deleting an invoice also deletes its items and, below, its payments;
        // FirmaInfo and Adresar use SetNull instead, so the invoice itself stays.
        builder.HasMany(e => e.Polozky)
            .WithOne(p => p.Faktura)
            .HasForeignKey(p => p.FakturaPrijataId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany(e => e.Platby)
            .WithOne(p => p.Faktura)
            .HasForeignKey(p => p.FakturaPrijataId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.Property(e => e.DokladTyp).HasMaxLength(200);
        builder.Property(e => e.FormaUhrady).HasMaxLength(100);
        builder.Property(e => e.TextZakonaZaklad).HasMaxLength(500);
        
        // Database defaults apply when EF Core sends no value on insert, which happens when the
        // property still holds its CLR default; for example, MenaKod left null is saved as CZK.
        builder.Property(e => e.PrenesenaDanPovinnost).HasDefaultValue(false);
        builder.Property(e => e.KodPredmetuPlneni).HasMaxLength(3);
        builder.Property(e => e.MenaKod).HasMaxLength(10).HasDefaultValue("CZK");
        builder.Property(e => e.KonstantniSymbol).HasMaxLength(10);
        builder.Property(e => e.VariabilniSymbol).HasMaxLength(20);
        builder.Property(e => e.SpecifickySymbol).HasMaxLength(20);
    }
}
