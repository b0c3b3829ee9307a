/*
 * Maps payments of received invoices to the FakturyPrijatePlatby table and names its key column;
 * the link to the invoice and its cascade delete are set in FakturaPrijataConfiguration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using GalmeRel.Core.Entities;

namespace GalmeRel.Data.Configuration;

public class FakturaPrijataPlatbaConfiguration : IEntityTypeConfiguration<FakturaPrijataPlatba>
{
    public void Configure(EntityTypeBuilder<FakturaPrijataPlatba> builder)
    {
        builder.ToTable("FakturyPrijatePlatby");
        builder.HasKey(e => e.Id);

        // Mapování primárního klíče na existující sloupec ID-FPP
        builder.Property(e => e.Id).HasColumnName("ID-FPP");

        builder.Property(e => e.Zaplaceno).HasPrecision(18, 2);
        builder.Property(e => e.Poznamka).HasMaxLength(2000);
    }
}
