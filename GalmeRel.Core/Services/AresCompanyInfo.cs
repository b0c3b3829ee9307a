namespace GalmeRel.Core.Services;

/// <param name="Ico">IČO firmy (8 číslic)</param>
/// <param name="Nazev">Obchodní firma / název firmy</param>
/// <param name="Dic">Daňové identifikační číslo včetně prefixu CZ, null pokud není plátce DPH</param>
/// <param name="Ulice">Ulice a číslo popisné kde sídlí firma</param>
/// <param name="Mesto">Město sídla firmy</param>
/// <param name="Psc">Poštovní směrovací číslo (5 číslic bez mezery)</param>
/// <param name="PravniFormaKod">Kód právní formy ze strany ARES (např. "112" pro s.r.o.)</param>
/// <param name="PravniFormaNazev">Textový název právní formy (např. "Společnost s ručením omezeným")</param>
/// <param name="JePlatceDph">True, pokud firma je v ARES zapsána jako plátce DPH</param>
/// <param name="DphStavRaw">Surový stav DPH ze strany ARES (např. "registered", "nonRegistered")</param>
/// <param name="DatumVzniku">Datum vzniku subjektu v ARES (pokud je vyplněn)</param>
/// <param name="SpisovaZnacka">Oddíl, vložka a soud rejstříku</param>
public record AresCompanyInfo(
    string Ico,
    string Nazev,
    string? Dic,
    string? Ulice,
    string? Mesto,
    string? Psc,
    string? PravniFormaKod,
    string? PravniFormaNazev,
    bool JePlatceDph,
    string? DphStavRaw,
    DateTime? DatumVzniku,
    string? SpisovaZnacka)
{
}
