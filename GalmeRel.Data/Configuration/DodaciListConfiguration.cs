/*
 * Maps delivery notes to the DodaciListy table, caps the note number at 100 characters and links
 * each note optionally to one issued invoice, with no collection on the invoice side.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using GalmeRel.Core.Entities;

namespace GalmeRel.Data.Configuration;

public class DodaciListConfiguration : IEntityTypeConfiguration<DodaciList>
{
    public void Configure(EntityTypeBuilder<DodaciList> builder)
    {
        builder.ToTable("DodaciListy");
        builder.HasKey(e => e.Id);
        
        builder.Property(e => e.CisloDodacihoListu).HasMaxLength(100);

        // Vazba na fakturu - pokud se smaže faktura, vazba dodacích listů se zruší
        builder.HasOne(e => e.Faktura)
               .WithMany()
               .HasForeignKey(e => e.FakturaVydanaId)
               .OnDelete(DeleteBehavior.SetNull);
    }
}
