/*
 * Maps per-company EET settings to the EetNastaveni table, with identifier and certificate path
 * lengths and the environment stored as a number.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Eet;

namespace GalmeRel.Data.Configuration;

public class EetNastaveniConfiguration : IEntityTypeConfiguration<EetNastaveni>
{
    public void Configure(EntityTypeBuilder<EetNastaveni> builder)
    {
        builder.ToTable("EetNastaveni");
        builder.HasKey(e => e.Id);

        // Jedno nastavení pro jednu firmu
        builder.HasIndex(e => e.FirmaInfoId).IsUnique();

        // The enum is stored as its integer value, so renumbering its members would change the
        // meaning of saved rows.
        builder.Property(e => e.Prostredi).HasConversion<int>();

        builder.Property(e => e.Eic).HasMaxLength(12);
        builder.Property(e => e.IdJednotky).HasMaxLength(9);
        builder.Property(e => e.IdPokl).HasMaxLength(20);
        builder.Property(e => e.CestaCertifikatu).HasMaxLength(1000);
    }
}
