/*
 * Maps Kategorie to its table with a required Nazev of up to 200 characters and an optional Popis;
 * the key keeps the default column name.
 */
using GalmeRel.Core.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace GalmeRel.Data.Configuration;

public class KategorieConfiguration : IEntityTypeConfiguration<Kategorie>
{
    public void Configure(EntityTypeBuilder<Kategorie> builder)
    {
        builder.ToTable("Kategorie");
        builder.HasKey(e => e.Id);
        builder.Property(e => e.Nazev).IsRequired().HasMaxLength(200);
        builder.Property(e => e.Popis).HasMaxLength(2000);
    }
}
