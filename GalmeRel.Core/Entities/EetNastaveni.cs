/*
 * Per-FirmaInfo EET settings: a Zapnuto switch and an environment that is Produkce unless changed.
 * It also holds register identifiers, a certificate path with its password stored in encrypted
 * form, and an OverovaciMod flag.
 */
using GalmeRel.Core.Eet;

namespace GalmeRel.Core.Entities;

public class EetNastaveni
{
    public int Id { get; set; }
    public int FirmaInfoId { get; set; }
    public bool Zapnuto { get; set; }
    public EetProstredi Prostredi { get; set; } = EetProstredi.Produkce;
    public string? Eic { get; set; }
    public string? IdJednotky { get; set; }
    public string? IdPokl { get; set; }
    public string? CestaCertifikatu { get; set; }
    /// <summary>Heslo k certifikatu v sifrovane podobe.</summary>
    public string? HesloCertifikatuSifrovane { get; set; }
    public bool OverovaciMod { get; set; }
}
