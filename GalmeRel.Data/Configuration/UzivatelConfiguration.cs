/*
 * Maps the Uzivatel entity to the Uzivatele table. It makes first name, login and password hash
 * required, limits string lengths, keeps logins unique and stores the role as an integer.
 */
using GalmeRel.Core.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace GalmeRel.Data.Configuration
{
    public class UzivatelConfiguration : IEntityTypeConfiguration<Uzivatel>
    {
        public void Configure(EntityTypeBuilder<Uzivatel> builder)
        {
            builder.ToTable("Uzivatele");

            builder.HasKey(e => e.Id);

            builder.Property(e => e.Jmeno)
                .IsRequired()
                .HasMaxLength(100);

            builder.Property(e => e.Prijmeni)
                .HasMaxLength(100);

            builder.Property(e => e.Email)
                .HasMaxLength(200);

            builder.Property(e => e.Login)
                .IsRequired()
                .HasMaxLength(50);

            // The unique index makes the database reject a second user with an existing login when
            // changes are saved.
            builder.HasIndex(e => e.Login)
                .IsUnique();

            builder.Property(e => e.PasswordHash)
                .IsRequired()
                .HasMaxLength(200);

            // The role is stored as its integer value, so renumbering enum members changes what
            // existing rows mean.
            builder.Property(e => e.Role)
                .HasConversion<int>();

            builder.Property(e => e.PasswordResetToken)
                .HasMaxLength(200);

            // CeleJmeno and IsLocked get no columns, so they are never read from or written to the
            // database.
            builder.Ignore(e => e.CeleJmeno);
            builder.Ignore(e => e.IsLocked);
        }
    }
}
