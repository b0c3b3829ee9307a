/*
 * Maps FirmaInfo to one table, with length limits on its text fields, two-decimal precision for
 * ObratProDph and three byte-data columns. It defines no relationships itself; FakturaVydana
 * refers to it with a key that is cleared when a row here is deleted.
 */
using GalmeRel.Core.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace GalmeRel.Data.Configuration;

public class FirmaInfoConfiguration : IEntityTypeConfiguration<FirmaInfo>
{
    public void Configure(EntityTypeBuilder<FirmaInfo> builder)
    {
        builder.ToTable("FirmaInfo");
        builder.HasKey(e => e.Id);
        // The key column name has a hyphen, so raw SQL must quote it.
        builder.Property(e => e.Id).HasColumnName("ID-FirmaInfo");

        builder.Property(e => e.Nazev).HasMaxLength(200);
        builder.Property(e => e.Provozovna).HasMaxLength(200);
        builder.Property(e => e.Ulice).HasMaxLength(200);
        builder.Property(e => e.Mesto).HasMaxLength(200);
        builder.Property(e => e.Psc).HasMaxLength(20);
        builder.Property(e => e.Ico).HasMaxLength(50);
        builder.Property(e => e.Dic).HasMaxLength(50);
        builder.Property(e => e.Email).HasMaxLength(200);
        builder.Property(e => e.Telefon).HasMaxLength(200);
        builder.Property(e => e.Web).HasMaxLength(200);
        builder.Property(e => e.Banka).HasMaxLength(200);
        builder.Property(e => e.Ucet).HasMaxLength(200);
        builder.Property(e => e.KodBanky).HasMaxLength(200);
        // Same 50-character limit as FakturaPred and FakturaPo on FakturaVydana, so a value from
        // here fits those columns.
        builder.Property(e => e.FakturaPred).HasMaxLength(50);
        builder.Property(e => e.FakturaPo).HasMaxLength(50);
        builder.Property(e => e.SpisovaZnacka).HasMaxLength(200);
        builder.Property(e => e.Rejstrik).HasMaxLength(200);
        builder.Property(e => e.ObratProDph).HasPrecision(18, 2);
        // Sets the column type to BLOB explicitly for these three properties instead of the
        // provider's default mapping.
        builder.Property(e => e.LogoData).HasColumnType("BLOB");
        builder.Property(e => e.PodpisData).HasColumnType("BLOB");
        builder.Property(e => e.RazitkoData).HasColumnType("BLOB");
    }
}
