/*
 * Maps EET sales records to the EetTrzby table, with indexes for lookup by code, payment, invoice
 * and state, enums saved as integers, and length limits on the identifier fields, five of them
 * required.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Eet;

namespace GalmeRel.Data.Configuration;

public class EetTrzbaZaznamConfiguration : IEntityTypeConfiguration<EetTrzbaZaznam>
{
    public void Configure(EntityTypeBuilder<EetTrzbaZaznam> builder)
    {
        builder.ToTable("EetTrzby");
        builder.HasKey(e => e.Id);

        // The sales code and the issued-invoice payment id are each unique, so one payment can
        // have at most one record; invoice and state get plain indexes because many records may
        // share them.
        builder.HasIndex(e => e.KodTrzby).IsUnique();
        builder.HasIndex(e => e.FakturaVydanaPlatbaId).IsUnique();
        builder.HasIndex(e => e.FakturaVydanaId);
        builder.HasIndex(e => e.Stav);

        builder.Property(e => e.Stav).HasConversion<int>();
        builder.Property(e => e.Prostredi).HasConversion<int>();

        builder.Property(e => e.EicPopl).HasMaxLength(12).IsRequired();
        builder.Property(e => e.IdJednotky).HasMaxLength(9).IsRequired();
        builder.Property(e => e.IdPokl).HasMaxLength(20).IsRequired();
        builder.Property(e => e.PoradCis).HasMaxLength(25).IsRequired();
        builder.Property(e => e.KodTrzby).HasMaxLength(200).IsRequired();
        builder.Property(e => e.CisloDokladu).HasMaxLength(100);
        builder.Property(e => e.UuidZpravy).HasMaxLength(36);
        builder.Property(e => e.Pok).HasMaxLength(39);
        builder.Property(e => e.GlobalTransactionId).HasMaxLength(64);
    }
}
