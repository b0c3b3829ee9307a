/*
 * Maps the Adresar entity to the Adresar table for Entity Framework Core, setting column sizes,
 * the required name and the key column name. It also makes the address book the one side of two
 * one-to-many links, to issued and to received invoices, both joined through each invoice's
 * KodAdresare.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using GalmeRel.Core.Entities;

namespace GalmeRel.Data.Configuration;

public class AdresarConfiguration : IEntityTypeConfiguration<Adresar>
{
    public void Configure(EntityTypeBuilder<Adresar> builder)
    {
        builder.ToTable("Adresar");
        builder.HasKey(e => e.Id);

        // Mapování primárního klíče na existující sloupec ID-Adresare
        builder.Property(e => e.Id).HasColumnName("ID-Adresare");

        // Nazev is the only required column here; every other text column may be null, and each
        // limit becomes the column size in migrations.
        builder.Property(e => e.Nazev).IsRequired().HasMaxLength(200);
        builder.Property(e => e.Provozovna).HasMaxLength(200);
        builder.Property(e => e.Adresa).HasMaxLength(200);
        builder.Property(e => e.Mesto).HasMaxLength(200);
        builder.Property(e => e.Psc).HasMaxLength(20);
        builder.Property(e => e.Ico).HasMaxLength(50);
        builder.Property(e => e.Dic).HasMaxLength(50);
        builder.Property(e => e.Email).HasMaxLength(200);
        builder.Property(e => e.Telefon).HasMaxLength(200);
        builder.Property(e => e.Www).HasMaxLength(200);
        builder.Property(e => e.Banka).HasMaxLength(200);
        builder.Property(e => e.CisloUctu).HasMaxLength(200);
        builder.Property(e => e.KodBanky).HasMaxLength(200);
        builder.Property(e => e.Poznamka).HasMaxLength(2000);
        
        builder.Property(e => e.Nazev2).HasMaxLength(200);
        builder.Property(e => e.Adresa2).HasMaxLength(200);
        builder.Property(e => e.Mesto2).HasMaxLength(200);
        builder.Property(e => e.Psc2).HasMaxLength(20);

        builder.HasMany(e => e.FakturyVydane)
            .WithOne(f => f.Adresar)
            .HasForeignKey(f => f.KodAdresare);

        // FakturaPrijataConfiguration configures this same received-invoice link again and adds
        // its delete rule, so the two definitions must stay in step.
        builder.HasMany(e => e.FakturyPrijate)
            .WithOne(f => f.Adresar)
            .HasForeignKey(f => f.KodAdresare);
    }
}
