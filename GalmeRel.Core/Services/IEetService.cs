using GalmeRel.Core.Eet;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;

namespace GalmeRel.Core.Services;

/// <summary>
/// EvidenceTrzb (EET) sluzba - evidence trzeb.
/// </summary>
public interface IEetService
{
    /// <summary>
    /// Nastaveni EET pro firmu.
    /// </summary>
    Task<EetNastaveni> GetNastaveniAsync(int firmaInfoId);

    /// <summary>
    /// Ulozi nastaveni EET.
    /// </summary>
    Task UlozitNastaveniAsync(EetNastaveni nastaveni, string? noveHeslo);

    /// <summary>Overi spojeni.</summary>
    Task<EetVysledek> OveritSpojeniAsync(EetNastaveni nastaveni, string? heslo, CancellationToken ct = default);

    /// <summary>
    /// Zaradi platbu do fronty EET.
    /// </summary>
    Task<EetTrzbaZaznam?> ZaraditPlatbuAsync(int platbaId);

    /// <summary>Zrusi neodeslany zaznam platby.</summary>
    Task ZrusitNeodeslanouAsync(int platbaId);

    /// <summary>Odesle vsechny cekajici zaznamy.</summary>
    Task<int> OdeslatCekajiciAsync(CancellationToken ct = default);

    /// <summary>Opakovane odeslani zaznamu.</summary>
    Task<EetTrzbaZaznam?> OdeslatZnovuAsync(int zaznamId, CancellationToken ct = default);

    /// <summary>Zaznamy EET pro vydanou fakturu.</summary>
    Task<List<EetTrzbaZaznam>> GetZaznamyDokladuAsync(int fakturaVydanaId);

    /// <summary>Stavy EET dokladu.</summary>
    Task<Dictionary<int, EetStav>> GetStavyDokladuAsync(IReadOnlyCollection<int> fakturaVydanaIds);

    /// <summary>Zaznamy po lhute.</summary>
    Task<List<EetTrzbaZaznam>> GetPoLhuteAsync();
}
