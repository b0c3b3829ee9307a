/*
 * Exposes every entity set of the application as a DbSet property and builds the EF Core model
 * from the configuration classes in this assembly. The services in this document query and save
 * through these properties on a shared context instance.
 */
using GalmeRel.Core.Entities;
using Microsoft.EntityFrameworkCore;

namespace GalmeRel.Data;

public class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on access, so there is no backing field. Unless a
    /// configuration class overrides it, EF names each table after its property, such as
    /// FakturyVydane.
    /// </summary>
    public DbSet<Adresar> Adresar => Set<Adresar>();
    public DbSet<FakturaVydana> FakturyVydane => Set<FakturaVydana>();
    public DbSet<FakturaPrijata> FakturyPrijate => Set<FakturaPrijata>();
    public DbSet<FakturaVydanaPlatba> FakturyVydanePlatby => Set<FakturaVydanaPlatba>();
    public DbSet<FakturaPrijataPlatba> FakturyPrijatePlatby => Set<FakturaPrijataPlatba>();
    public DbSet<SkladZbozi> SkladZbozi => Set<SkladZbozi>();
    public DbSet<SkladZboziPrijata> SkladZboziPrijata => Set<SkladZboziPrijata>();
    public DbSet<FirmaInfo> FirmaInfo => Set<FirmaInfo>();
    public DbSet<Nastaveni> Nastaveni => Set<Nastaveni>();
    public DbSet<DphSazba> DphSazby => Set<DphSazba>();
    public DbSet<DodaciList> DodaciListy => Set<DodaciList>();
    public DbSet<Kategorie> Kategorie => Set<Kategorie>();
    public DbSet<Produkt> Produkty => Set<Produkt>();
	public DbSet<AuditLog> AuditLog => Set<AuditLog>();
    public DbSet<SkladovyPohyb> SkladovePohyby => Set<SkladovyPohyb>();
    public DbSet<Uzivatel> Uzivatele => Set<Uzivatel>();
    public DbSet<LicenseInfo> License => Set<LicenseInfo>();
    public DbSet<EetNastaveni> EetNastaveni => Set<EetNastaveni>();
    public DbSet<EetTrzbaZaznam> EetTrzby => Set<EetTrzbaZaznam>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Every IEntityTypeConfiguration class in the data assembly is applied here, so a new
        // entity's mapping takes effect by adding such a class.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(AppDbContext).Assembly);
        base.OnModelCreating(modelBuilder);
    }
}
