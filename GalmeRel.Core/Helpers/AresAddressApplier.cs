/*
 * Copies company data from an AresCompanyInfo onto an Adresar or a FirmaInfo, overwriting target
 * fields in place. Both overloads replace Ico every time, replace name and address only when ARES
 * supplies non-blank text, and set Dic from JePlatceDph. The FirmaInfo overload also sets
 * DphStatus and maps the legal-form code through MapPravniForma.
 */
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Services;

namespace GalmeRel.Core.Helpers;

/// <summary>
/// Pomocné přetížení pro aplikaci dat z <see cref="AresCompanyInfo"/> na běžný
/// <see cref="Adresar"/> (odběratel/dodavatel) nebo <see cref="FirmaInfo"/> (vlastní
/// firma).
/// </summary>
public static class AresAddressApplier
{
    public static void Apply(AresCompanyInfo ares, Adresar target)
    {
        // Ico is taken as it is, even when blank, while the next four fields keep their old values
        // if ARES returns blank text.
        target.Ico = ares.Ico;
        if (!string.IsNullOrWhiteSpace(ares.Nazev)) target.Nazev = ares.Nazev;
        if (!string.IsNullOrWhiteSpace(ares.Ulice)) target.Adresa = ares.Ulice;
        if (!string.IsNullOrWhiteSpace(ares.Mesto)) target.Mesto = ares.Mesto;
        if (!string.IsNullOrWhiteSpace(ares.Psc)) target.Psc = ares.Psc;
        // A VAT payer without Dic gets CZ plus Ico; for example, Ico 12345678 gives CZ12345678. A
        // non-payer has Dic cleared to null.
        target.Dic = ares.JePlatceDph ? (ares.Dic ?? "CZ" + ares.Ico) : null;
    }

    public static void Apply(AresCompanyInfo ares, FirmaInfo target)
    {
        target.Ico = ares.Ico;
        if (!string.IsNullOrWhiteSpace(ares.Nazev)) target.Nazev = ares.Nazev;
        if (!string.IsNullOrWhiteSpace(ares.Ulice)) target.Ulice = ares.Ulice;
        if (!string.IsNullOrWhiteSpace(ares.Mesto)) target.Mesto = ares.Mesto;
        if (!string.IsNullOrWhiteSpace(ares.Psc)) target.Psc = ares.Psc;

        if (ares.JePlatceDph)
        {
            target.Dic = ares.Dic ?? "CZ" + ares.Ico;
            target.DphStatus = DphStatus.PlatceDph;
        }
        else
        {
            target.Dic = null;
            target.DphStatus = DphStatus.NePlatceDph;
        }

        if (!string.IsNullOrWhiteSpace(ares.PravniFormaKod))
        {
            var subjekt = MapPravniForma(ares.PravniFormaKod);
            // An unrecognised code maps to null, so the existing SubjektTyp is left unchanged.
            if (subjekt != null) target.SubjektTyp = subjekt.Value;
        }

        if (!string.IsNullOrWhiteSpace(ares.SpisovaZnacka))
        {
            // A blank SpisovaZnacka never clears the stored one.
            target.SpisovaZnacka = ares.SpisovaZnacka;
        }
    }

    /// <summary>
    /// Mapování kódu právní formy ARES do <see cref="SubjektTyp"/>.
    /// </summary>
    public static SubjektTyp? MapPravniForma(string kod) => kod switch
    {
        "101" or "102" => SubjektTyp.Osvc,           // FO podnikající
        "111"          => SubjektTyp.Vos,            // v.o.s.
        "112"          => SubjektTyp.Sro,            // s.r.o.
        "113"          => SubjektTyp.Ks,             // k.s.
        "121"          => SubjektTyp.As,             // a.s.
        "205"          => SubjektTyp.Druzstvo,       // družstvo
        "301" or "325" or "801" or "804" => SubjektTyp.PrispevkovaOrganizace,
        "701" or "706" or "751" => SubjektTyp.Spolek,  // spolek
        _              => null
    };
}
