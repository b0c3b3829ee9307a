/*
 * Maps Nastaveni and seeds one row with Id 1: DnuSplatnosti 14, MernaJednotka "ks" and Dph1 21.
 * Changing these values makes the next migration update that row.
 */
using GalmeRel.Core.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace GalmeRel.Data.Configuration;

public class NastaveniConfiguration : IEntityTypeConfiguration<Nastaveni>
{
    public void Configure(EntityTypeBuilder<Nastaveni> builder)
    {
        builder.ToTable("Nastaveni");
        builder.HasKey(e => e.Id);
        builder.Property(e => e.MernaJednotka).HasMaxLength(50);
        builder.HasData(new Nastaveni { Id = 1, DnuSplatnosti = 14, MernaJednotka = "ks", Dph1 = 21 });
    }
}
