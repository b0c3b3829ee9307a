/*
 * Company profile entity holding address and identifiers, bank details, invoice and
 * variable-symbol numbering, VAT and registration data, and logo, signature and stamp images
 * stored as byte arrays. PopisVSeznamu builds a one-line label for lists from the city and IČO
 * each time it is read.
 */
using GalmeRel.Core.Enums;

namespace GalmeRel.Core.Entities;

public class FirmaInfo
{
    public int Id { get; set; }

    public string? Nazev { get; set; }
    public string? Provozovna { get; set; }
    public string? Ulice { get; set; }
    public string? Mesto { get; set; }
    public string? Psc { get; set; }
    /// <summary>
    /// PopisVSeznamu below trims Mesto and Ico and drops any that are blank. For example, Mesto "
    /// Brno " with an empty Ico gives "Brno", both set gives "Brno · IČO 12345678", and both blank
    /// give an empty string.
    /// </summary>
    public string? Ico { get; set; }

    /// <summary>
    /// Město · IČO pro zobrazení subjektu v seznamu; prázdné části se vynechají.
    /// </summary>
    public string PopisVSeznamu => string.Join(
        " · ",
        new[]
        {
            string.IsNullOrWhiteSpace(Mesto) ? null : Mesto.Trim(),
            string.IsNullOrWhiteSpace(Ico) ? null : "IČO " + Ico.Trim()
        }.Where(c => c != null));
    public string? Dic { get; set; }
    public string? Email { get; set; }
    public string? Telefon { get; set; }
    public string? Web { get; set; }
    public string? Banka { get; set; }
    public string? Ucet { get; set; }
    public string? KodBanky { get; set; }
    public string? Iban { get; set; }

    // Faktura – číslování dokladů
    public string? FakturaPred { get; set; }
    /// <summary>
    /// FakturaPred, FakturaCislo and FakturaPo share their names and types with the fields of the
    /// same name on both invoice entities.
    /// </summary>
    public int? FakturaCislo { get; set; }
    public string? FakturaPo { get; set; }

    // Symboly
    public string? VsTyp { get; set; }
    public string? VsPred { get; set; }
    public int? VsCislo { get; set; }
    public string? VychoziKs { get; set; }

    // DPH rozšíření
    public SubjektTyp SubjektTyp { get; set; }
    public DphStatus DphStatus { get; set; }
    public string? SpisovaZnacka { get; set; }
    public string? Rejstrik { get; set; }
    public int? KodFinancnihoUradu { get; set; }
    public DateTime? DatumRegistraceDph { get; set; }
    public decimal ObratProDph { get; set; }
    public ZpusobUcetnictvi ZpusobUcetnictvi { get; set; }

    /// <summary>Logo, podpis a razítko firmy.</summary>
    public byte[]? LogoData { get; set; }
    public byte[]? PodpisData { get; set; }
    public byte[]? RazitkoData { get; set; }
}
