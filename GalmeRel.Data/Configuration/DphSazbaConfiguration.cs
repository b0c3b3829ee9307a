/*
 * Maps VAT rates to the DPH table and seeds five rates through HasData, so migrations insert them
 * and keep them in step.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using GalmeRel.Core.Entities;

namespace GalmeRel.Data.Configuration;

public class DphSazbaConfiguration : IEntityTypeConfiguration<DphSazba>
{
    public void Configure(EntityTypeBuilder<DphSazba> builder)
    {
        builder.ToTable("DPH");
        builder.HasKey(e => e.Id);
        
        builder.Property(e => e.Popis).HasMaxLength(200);
        
        // Aktualizace sazeb dle legislativy k 1.1.2024
        builder.HasData(
            new DphSazba { Id = 1, Sazba = 21, Popis = "Základní sazba", IsDefault = true, IsActive = true },
            new DphSazba { Id = 2, Sazba = 15, Popis = "První snížená sazba (do 2023)", IsDefault = false, IsActive = false },
            new DphSazba { Id = 3, Sazba = 10, Popis = "Druhá snížená sazba (do 2023)", IsDefault = false, IsActive = false },
            new DphSazba { Id = 4, Sazba = 0, Popis = "Bez DPH", IsDefault = false, IsActive = true },
            new DphSazba { Id = 5, Sazba = 12, Popis = "Snížená sazba", IsDefault = false, IsActive = true }
        );
    }
}
