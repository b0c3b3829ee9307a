/*
 * Helpers that seed one company, issued invoice or address through a fresh context and save it at
 * once, returning the id or entity for tests to pass on to services. Because each helper disposes
 * its context, the returned entities are not tracked by any service. Polozka builds an unsaved
 * invoice line whose tax and total follow from the net amount and the rate.
 */
using GalmeRel.Core.Entities;
using GalmeRel.Core.Services;

namespace GalmeRel.Tests.Data;

static class Sestava
{
    /// <summary>
    /// A VAT-paying company with invoice prefix "FV", counter at cislo (0 by default), a VAT id of
    /// "CZ" plus the ICO, and tax office code 451.
    /// </summary>
    public static int Firma(TestApp app, string? ico = "12345678", string? pred = "FV", int cislo = 0)
    {
        using var db = app.NewDb();
        var f = new FirmaInfo
        {
            Nazev = "Firma " + ico, Ico = ico, Dic = "CZ" + ico, FakturaPred = pred, FakturaCislo = cislo,
            DphStatus = Core.Enums.DphStatus.PlatceDph, KodFinancnihoUradu = 451
        };
        db.FirmaInfo.Add(f);
        db.SaveChanges();
        return f.Id;
    }

    /// <summary>
    /// Stores an issued invoice directly, bypassing numbering; the issue date and taxable-supply
    /// date both default to today.
    /// </summary>
    public static FakturaVydana Vydana(TestApp app, int firmaId, string cislo, decimal sDph,
        DateTime? datum = null, string stav = StavFaktury.Nezaplaceno, int? adresar = null,
        string? vs = null, string? platba = null, params SkladZbozi[] polozky)
    {
        using var db = app.NewDb();
        var f = new FakturaVydana
        {
            FirmaInfoId = firmaId, CisloFaktury = cislo, CenaCelSDph = sDph, Stav = stav,
            DatumVydani = datum ?? DateTime.Today, DatumUzdp = datum ?? DateTime.Today, KodAdresare = adresar,
            VariabilniSymbol = vs, Platba = platba, Polozky = polozky.ToList()
        };
        db.FakturyVydane.Add(f);
        db.SaveChanges();
        return f;
    }

    /// <summary>
    /// Stores an address with a name and an optional VAT id.
    /// </summary>
    public static int Adresa(TestApp app, string nazev, string? dic = null)
    {
        using var db = app.NewDb();
        var a = new Adresar { Nazev = nazev, Dic = dic };
        db.Adresar.Add(a);
        db.SaveChanges();
        return a.Id;
    }

    /// <summary>An invoice line at one VAT rate: base and tax as the editor stores them.</summary>
    public static SkladZbozi Polozka(decimal bez, int sazba) => new()
    {
        NazevZbozi = "Zboží", MjMnozstvi = 1, MjCenaBez = bez, DphPr = sazba,
        CelkemBez = bez, CelkemDph = bez * sazba / 100m, CelkemS = bez + bez * sazba / 100m
    };
}
