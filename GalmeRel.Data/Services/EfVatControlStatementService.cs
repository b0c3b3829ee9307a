using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using GalmeRel.Core.Models;
using GalmeRel.Core.Services;
using GalmeRel.Core.Entities;
using Microsoft.EntityFrameworkCore;

namespace GalmeRel.Data.Services;

/// <summary>
/// Implementace generátoru kontrolního hlášení k DPH (§101 zákona o DPH, č.235/2004 Sb.).
///
/// Algoritmus:
/// 1. Načti firmu; není-li plátce DPH nebo chybí DIČ či finanční úřad, přidej do výkazu varování.
/// 2. Spočítej časové okno pro obdobi (od–do).
/// 3. Vytáhni všechny <see cref="FakturaVydana"/> firmy ve zdanitelném stavu s DUZP (nebo datem
///    vystavení) v období a zařaď je do A.1 (přenesená daňová povinnost), A.4 (nad 10 000 Kč
///    vč. DPH s DIČ odběratele) nebo A.5 (souhrn).
/// 4. To samé pro <see cref="FakturaPrijata"/> → B.1/B.2/B.3.
///
/// PŘENESENÁ DAŇOVÁ POVINNOST
/// ==================================================================================
/// Faktura je vystavena BEZ DPH a nese kód předmětu plnění. Vydané jdou do oddílu A.1
/// (jen základ daně), přijaté do B.1 (daň se dopočítá ze sazeb položek).
///
/// Zaokrouhlování: všechny částky se nakonec zaokrouhlí na celé Kč. Částky v cizí měně se
/// přepočtou kurzem (na haléře) až po sečtení položek faktury.
/// </summary>
public class EfVatControlStatementService : IVatControlStatementService
{
    private readonly AppDbContext _db;

    /// <summary>
    /// Detailní řádek v A.4/B.2 jen nad tuto částku faktury včetně DPH (10 000 Kč).
    /// </summary>
    private const decimal DetailThreshold = 10_000m;

    public EfVatControlStatementService(AppDbContext db)
    {
        _db = db;
    }

    public async Task<VatControlStatementReport> GenerateAsync(int firmaInfoId,
        VatControlPeriod obdobi,
        VatControlFilingType typPodani = VatControlFilingType.Radne,
        CancellationToken ct = default)
    {
        var firma = await _db.FirmaInfo.FirstOrDefaultAsync(f => f.Id == firmaInfoId, ct);
        if (firma == null)
        {
            throw new InvalidOperationException($"Firma s ID {firmaInfoId} neexistuje.");
        }
        var report = new VatControlStatementReport
        {
            FirmaInfoId = firmaInfoId,
            NazevFirmy = firma.Nazev ?? string.Empty,
            Dic = firma.Dic ?? string.Empty,
            KodFinancnihoUradu = firma.KodFinancnihoUradu,
            // „F" = fyzická osoba, "P" = právnická. Rozlišujeme podle typu subjektu firmy.
            TypDs = firma.SubjektTyp == Core.Enums.SubjektTyp.Osvc
                || firma.SubjektTyp == Core.Enums.SubjektTyp.Obcan
                ? "F" : "P",
            Obdobi = obdobi,
            TypPodani = typPodani,
            DatumZpracovani = DateTime.Today
        };

        // Kontrolní hlášení se podává pouze plátci DPH. Pro neplátce výkaz
        // sice vygenerujeme (uživatel tak aspoň ověří, že žádné DPPD nespadá do období), ale
        // hned zobrazí varování, aby nikdo omylem neodeslal.
        if (firma.DphStatus != Core.Enums.DphStatus.PlatceDph
            && firma.DphStatus != Core.Enums.DphStatus.IdentifikovanaOsoba)
        {
            // This only adds a warning and does not stop the statement, so a non-payer still gets
            // a full report.
            report.Warnings.Add(new VatControlWarning(
                "NENI_PLATCE_DPH",
                $"Firma „{firma.Nazev}“ není plátce DPH. Kontrolní hlášení se podává pouze plátci DPH a identifikovaným osobám."));
        }
        if (string.IsNullOrWhiteSpace(firma.Dic))
        {
            report.Warnings.Add(new VatControlWarning(
                "CHYBI_DIC_FIRMY",
                "Firma nemá vyplněné DIČ. DIČ je povinné pole XML kontrolního hlášení."));
        }
        if (firma.KodFinancnihoUradu is null)
        {
            report.Warnings.Add(new VatControlWarning(
                "CHYBI_FINANCNI_URAD",
                "Firma nemá vybraný finanční úřad (Profil firmy → Finanční úřad). Je to povinný údaj XML kontrolního hlášení."));
        }

        var odDatum = obdobi.DatumOd;
        var doDatum = obdobi.DatumDo;

        // === VYDANÉ FAKTURY ===
        // Jen faktury, jejichž DPPD (nebo datum vystavení - fallback) spadá do období [od, do].
        // Faktury v jiném období do XML kontrolního hlášení nepatří.
        //
        // StavFaktury.JenZdanitelnaPlneni() — neberu rušené/zrušené (i když mají DPPD).
        var fakturyVydane = await StavFaktury.JenZdanitelnaPlneni(_db.FakturyVydane
                .Where(f => f.FirmaInfoId == firmaInfoId))
            .Where(f => (f.DatumUzdp.HasValue && f.DatumUzdp.Value >= odDatum && f.DatumUzdp.Value <= doDatum)
                        || (!f.DatumUzdp.HasValue && f.DatumVydani.HasValue && f.DatumVydani.Value >= odDatum && f.DatumVydani.Value <= doDatum))
            .Include(f => f.Adresar)
            .Include(f => f.Polozky)
            .ToListAsync(ct);

        int a4Counter = 0; // pořadová čísla řádků v A.4 (od 1)
        foreach (var f in fakturyVydane)
        {
            // Kurz do Kč pro cizí měny. Pro domácí CZK je 1.
            var kurz = KurzNaKc(report, f.MenaKod, f.Kurz, f.CisloFaktury);
            // An invoice without a rate is left out of every section. KurzNaKc has already added
            // the warning.
            if (kurz is null) continue; // chyba kurzu = nelze započítat

            if (f.PrenesenaDanPovinnost)
            {
                // Plnění s přenesenou daňovou povinností — patří do oddílu A.1. Daň odvede
                // odběratel, proto faktura nemá vypočtenou daň a uvádí se jen základ bez DPH.
                // Chybí-li DIČ odběratele nebo kód předmětu plnění, faktura se v hlášení
                // přeskočí a do reportu se přidá varování.
                var row = VytvorRadekPrenesene(
                    report,
                    oddil: "A1",
                    cisloFaktury: f.CisloFaktury,
                    dicProtistrany: f.Adresar?.Dic,
                    kodPlneni: f.KodPredmetuPlneni,
                    duzp: f.DatumUzdp ?? f.DatumVydani,
                    protistrana: "odběratele"
                );
                if (row != null)
                {
                    // The number is set only after the row was accepted, so invoices skipped for a
                    // missing DIČ or code leave no gaps in the A1 numbering.
                    row.CRadku = report.A1.Count + 1;
                    // The base is summed in the invoice currency and converted once at the end,
                    // with no rounding to haléře here. Whole-crown rounding happens at the end of
                    // GenerateAsync.
                    row.ZakladDane1 = f.Polozky.Sum(p => p.CelkemBez) * kurz.Value;
                    // V A.1 se uvádí jen základ daně (atribut dan1 zde neexistuje).
                    report.A1.Add(row);
                }
                continue;
            }

            var (z21, d21, z12, d12, z10, d10) = Prepocti(AgregujPolozkyVydane(f.Polozky), kurz.Value);
            // The check uses signed amounts, so an invoice whose positive and negative parts
            // cancel to exactly zero is skipped too. Items at rates outside 21/12/15/10 do not
            // count, so a fully exempt invoice lands here.
            if (z21 + d21 + z12 + d12 + z10 + d10 == 0m) continue; // nulové plnění (osvobozeno od DPH apod.)

            var celkem = z21 + d21 + z12 + d12 + z10 + d10;
            var dic = NormalizujDic(f.Adresar?.Dic);
            bool jeB2B = !string.IsNullOrEmpty(dic);
            // Hranice dle zákona — kontrolované plnění nad 10 000 Kč (§101 ZDPH)
            if (Math.Abs(celkem) > DetailThreshold && jeB2B)
            {
                report.A4.Add(new VatControlLineItem
                {
                    CRadku = ++a4Counter,
                    DicProtistrany = dic,
                    CEvidDd = OmezDelku(f.CisloFaktury, 60),
                    Dppd = (f.DatumUzdp ?? f.DatumVydani ?? DateTime.Today).Date,
                    ZakladDane1 = z21, Dan1 = d21,
                    ZakladDane2 = z12, Dan2 = d12,
                    ZakladDane3 = z10, Dan3 = d10
                });
            }
            else
            {
                if (Math.Abs(celkem) > DetailThreshold && !jeB2B)
                {
                    // Tržba nad 10 000 Kč pro odběratele bez DIČ (koncový zákazník/fyzická osoba).
                    // Bez DIČ nelze plnění uvést v A.4, proto zůstává v A.5.
                    report.Warnings.Add(new VatControlWarning(
                        "A4_BEZ_DIC",
                        $"Faktura {f.CisloFaktury} nad 10 000 Kč vč. DPH, ale odběratel nemá DIČ — zařazeno do A.5 (souhrn). Pokud jde o B2B, doplňte DIČ v adresáři.",
                        f.CisloFaktury));
                }
                // The summary keeps amounts in haléře across all invoices and is rounded to whole
                // crowns only once, after the loop. Rounding each invoice separately would change
                // the total.
                report.A5.ZakladDane1 += z21;
                report.A5.Dan1 += d21;
                report.A5.ZakladDane2 += z12;
                report.A5.Dan2 += d12;
                report.A5.ZakladDane3 += z10;
                report.A5.Dan3 += d10;
            }
        }

        // === PŘIJATÉ FAKTURY ===
        // Tady je filtr na FirmaInfoId povinný — jinak by se do KH1 nasypaly faktury ze všech
        // firem v databázi (multi-firma aplikace). Zrušené faktury do hlášení nepatří.
        var fakturyPrijate = await _db.FakturyPrijate
            .Where(f => f.Stav != StavFaktury.Zruseno)
            .Where(f => f.FirmaInfoId == firmaInfoId)
            .Where(f => (f.DatumUzdp.HasValue && f.DatumUzdp.Value >= odDatum && f.DatumUzdp.Value <= doDatum)
                        || (!f.DatumUzdp.HasValue && f.DatumVydani.HasValue && f.DatumVydani.Value >= odDatum && f.DatumVydani.Value <= doDatum))
            .Include(f => f.Adresar)
            .Include(f => f.Polozky)
            .ToListAsync(ct);

        int b2Counter = 0;
        foreach (var f in fakturyPrijate)
        {
            var kurz = KurzNaKc(report, f.MenaKod, f.Kurz, f.CisloFaktury);
            if (kurz is null) continue;

            if (f.PrenesenaDanPovinnost)
            {
                // Přijaté plnění s přenesenou daňovou povinností = B.1 s atributem kod_pred_pl
                // (= KodPredmetuPlneni faktury).
                var row = VytvorRadekPrenesene(
                    report,
                    oddil: "B1",
                    cisloFaktury: f.CisloFaktury,
                    dicProtistrany: f.Adresar?.Dic,
                    kodPlneni: f.KodPredmetuPlneni,
                    duzp: f.DatumUzdp ?? f.DatumVydani,
                    protistrana: "dodavatele"
                );
                if (row != null)
                {
                    // Daň dopočítáváme ze sazeb položek — položka bez sazby znamená,
                    // že fakturu nelze započítat a přeskočí se.
                    if (f.Polozky.Any(p => p.DphPr <= 0))
                    {
                        report.Warnings.Add(new VatControlWarning(
                            "B1_BEZ_SAZBY",
                            $"Přijatá faktura {f.CisloFaktury} (přenesená daňová povinnost) má položku bez sazby DPH. Doplňte sazbu, ze které daň přiznáváte. Přeskočeno.",
                            f.CisloFaktury));
                    }
                    else
                    {
                        foreach (var pol in f.Polozky)
                        {
                            // Each item's base is converted and rounded to haléře before its tax
                            // is computed, and the tax is taken from that rounded base. Example:
                            // 400 EUR at 25.1234 gives 10 049.36 Kč, and 21 % of that gives 2
                            // 110.37 Kč.
                            var z = VatCalculator.Haler(pol.CelkemBez * kurz.Value);
                            var d = VatCalculator.Haler(z * pol.DphPr / 100m);
                            // Only rates 21, 12, 15 and 10 add to the row. An item with any other
                            // positive rate is converted but counted nowhere, yet the row is still
                            // added. Rate 15 shares the second pair of amounts with 12.
                            switch (pol.DphPr)
                            {
                                case 21: row.ZakladDane1 += z; row.Dan1 += d; break;
                                case 12: case 15: row.ZakladDane2 += z; row.Dan2 += d; break;
                                case 10: row.ZakladDane3 += z; row.Dan3 += d; break;
                            }
                        }
                        // Row numbers follow the order in which rows are added, starting at 1,
                        // because skipped invoices never reach this line.
                        row.CRadku = report.B1.Count + 1;
                        report.B1.Add(row);
                    }
                }
                continue;
            }

            var (z21, d21, z12, d12, z10, d10) = Prepocti(AgregujPolozkyPrijate(f.Polozky), kurz.Value);
            if (z21 + d21 + z12 + d12 + z10 + d10 == 0m) continue;

            var celkem = z21 + d21 + z12 + d12 + z10 + d10;
            var dic = NormalizujDic(f.Adresar?.Dic);
            bool jeB2B = !string.IsNullOrEmpty(dic);
            if (Math.Abs(celkem) > DetailThreshold && jeB2B)
            {
                report.B2.Add(new VatControlLineItem
                {
                    CRadku = ++b2Counter,
                    DicProtistrany = dic,
                    CEvidDd = OmezDelku(f.CisloFaktury, 60),
                    Dppd = (f.DatumUzdp ?? f.DatumVydani ?? DateTime.Today).Date,
                    ZakladDane1 = z21, Dan1 = d21,
                    ZakladDane2 = z12, Dan2 = d12,
                    ZakladDane3 = z10, Dan3 = d10
                });
            }
            else
            {
                if (Math.Abs(celkem) > DetailThreshold && !jeB2B)
                {
                    // Pro příjem: přijatá faktura nad 10 000 Kč, ale bez DIČ dodavatele.
                    // Stejně jako u vydaných — zařazeno do B.3 (souhrn).
                    report.Warnings.Add(new VatControlWarning(
                        "B2_BEZ_DIC",
                        $"Přijatá faktura {f.CisloFaktury} nad 10 000 Kč vč. DPH, ale dodavatel nemá DIČ — zařazeno do B.3. Pokud jde o B2B, doplňte DIČ v adresáři.",
                        f.CisloFaktury));
                }
                report.B3.ZakladDane1 += z21;
                report.B3.Dan1 += d21;
                report.B3.ZakladDane2 += z12;
                report.B3.Dan2 += d12;
                report.B3.ZakladDane3 += z10;
                report.B3.Dan3 += d10;
            }
        }

        // Finální zaokrouhlení na celé Kč. Aplikace se přiklání k matematickému
        // zaokrouhlování dle AwayFromZero (DPH 13,5 = 14, ne 13).
        foreach (var r in report.A1) Zaokrouhli(r);
        foreach (var r in report.B1) Zaokrouhli(r);
        foreach (var r in report.A4) Zaokrouhli(r);
        foreach (var r in report.B2) Zaokrouhli(r);
        Zaokrouhli(report.A5);
        Zaokrouhli(report.B3);

        return report;
    }

    public string SerializeToXml(VatControlStatementReport report)
    {
        var dphkh1 = new XElement(
            "DPHKH1",
            new XAttribute("verzePis", "03.01")
        );

        // VetaD
        var vetaD = new XElement("VetaD",
            new XAttribute("dokument", "KH1"),
            new XAttribute("k_uladis", "DPH"),
            new XAttribute("rok", report.Obdobi.Rok),
            new XAttribute("khdph_forma", MapFilingType(report.TypPodani)),
            new XAttribute("d_poddp", Datum(report.DatumZpracovani))
        );
        // A period is either monthly or quarterly. If it is neither, VetaD gets no month or
        // quarter attribute.
        if (report.Obdobi.IsMesicni) vetaD.Add(new XAttribute("mesic", report.Obdobi.Mesic!.Value));
        else if (report.Obdobi.IsCtvrtletni) vetaD.Add(new XAttribute("ctvrt", report.Obdobi.Ctvrtleti!.Value));
        dphkh1.Add(vetaD);

        // VetaP (poplatník)
        var vetaP = new XElement("VetaP",
            new XAttribute("c_ufo", report.KodFinancnihoUradu ?? 0),
            new XAttribute("dic", OdstranPrefixCz(report.Dic)),
            new XAttribute("typ_ds", report.TypDs)
        );
        // Název firmy patří do VetaP (`jmeno`, `prijmeni` pro FO nebo `zkrobchjm` pro PO).
        // Pro FO je poslední slovo příjmení, zbytek jméno. Pro právnickou osobu jde vždy do `zkrobchjm`.
        PridejJmeno(vetaP, report);
        dphkh1.Add(vetaP);

        // A.1
        foreach (var r in report.A1)
        {
            dphkh1.Add(new XElement("VetaA1",
                new XAttribute("c_radku", r.CRadku),
                new XAttribute("dic_odb", OdstranPrefixCz(r.DicProtistrany)),
                new XAttribute("c_evid_dd", r.CEvidDd),
                new XAttribute("duzp", Datum(r.Dppd)),
                new XAttribute("zakl_dane1", FormatKc(r.ZakladDane1)),
                new XAttribute("kod_pred_pl", r.KodPredmetuPlneni ?? string.Empty)
            ));
        }

        // A.4
        foreach (var r in report.A4)
        {
            var veta = new XElement("VetaA4",
                new XAttribute("c_radku", r.CRadku),
                new XAttribute("dic_odb", OdstranPrefixCz(r.DicProtistrany)),
                new XAttribute("c_evid_dd", r.CEvidDd),
                new XAttribute("dppd", Datum(r.Dppd))
            );
            PridejCastky(veta, r.ZakladDane1, r.Dan1, r.ZakladDane2, r.Dan2, r.ZakladDane3, r.Dan3);
            veta.Add(new XAttribute("kod_rezim_pl", r.KodRezimuPl ?? 0));
            veta.Add(new XAttribute("zdph_44", r.Zdph44));
            dphkh1.Add(veta);
        }

        // A.5 (souhrn) — vyloučíme pokud je prázdný
        if (!report.A5.IsEmpty)
        {
            var souhrn = new XElement("VetaA5");
            PridejCastky(souhrn, report.A5.ZakladDane1, report.A5.Dan1,
                report.A5.ZakladDane2, report.A5.Dan2, report.A5.ZakladDane3, report.A5.Dan3);
            dphkh1.Add(souhrn);
        }

        // B.1 — přijatá tuzemská plnění s přenesenou daňovou povinností.
        foreach (var r in report.B1)
        {
            var veta = new XElement("VetaB1",
                new XAttribute("c_radku", r.CRadku),
                new XAttribute("dic_dod", OdstranPrefixCz(r.DicProtistrany)),
                new XAttribute("c_evid_dd", r.CEvidDd),
                new XAttribute("duzp", Datum(r.Dppd))
            );
            PridejCastky(veta, r.ZakladDane1, r.Dan1, r.ZakladDane2, r.Dan2, r.ZakladDane3, r.Dan3);
            veta.Add(new XAttribute("kod_pred_pl", r.KodPredmetuPlneni ?? string.Empty));
            dphkh1.Add(veta);
        }

        // B.2
        foreach (var r in report.B2)
        {
            var veta = new XElement("VetaB2",
                new XAttribute("c_radku", r.CRadku),
                new XAttribute("dic_dod", OdstranPrefixCz(r.DicProtistrany)),
                new XAttribute("c_evid_dd", r.CEvidDd),
                new XAttribute("dppd", Datum(r.Dppd))
            );
            PridejCastky(veta, r.ZakladDane1, r.Dan1, r.ZakladDane2, r.Dan2, r.ZakladDane3, r.Dan3);
            veta.Add(new XAttribute("pomer", r.Pomer));
            veta.Add(new XAttribute("zdph_44", r.Zdph44));
            dphkh1.Add(veta);
        }

        // B.3
        if (!report.B3.IsEmpty)
        {
            var souhrn = new XElement("VetaB3");
            PridejCastky(souhrn, report.B3.ZakladDane1, report.B3.Dan1,
                report.B3.ZakladDane2, report.B3.Dan2, report.B3.ZakladDane3, report.B3.Dan3);
            dphkh1.Add(souhrn);
        }

        var pisemnost = new XElement("Pisemnost",
            new XAttribute("nazevSW", "Zaucto"),
            new XAttribute("verzeSW", "1.0"),
            dphkh1
        );

        var doc = new XDocument(
            new XDeclaration("1.0", "utf-8", "yes"),
            pisemnost
        );

        using var sw = new Utf8StringWriter();
        using (var xw = XmlWriter.Create(sw, new XmlWriterSettings
        {
            Indent = true,
            IndentChars = "  ",
            OmitXmlDeclaration = false,
            Encoding = Encoding.UTF8
        }))
        {
            // Flush comes before ToString so that everything the XmlWriter buffered is in the
            // StringWriter when the string is read.
            doc.WriteTo(xw);
            xw.Flush();
            return sw.ToString();
        }
    }

    // ================= Helpery =================

    /// <summary>
    /// Kurz (Kč za 1 jednotku cizí měny). Pro domácí měnu (dle <see cref="MenaPrepocet.JeCiziMena"/>) vrací 1.
    /// Pokud faktura je v cizí měně a nemá kurz, je daňově neplatná — varování a null (= přeskočit).
    /// </summary>
    private static decimal? KurzNaKc(VatControlStatementReport report, string? mena, decimal? kurz, string cisloFaktury)
    {
        // Home currency returns 1 without looking at the stored rate, so a rate saved on a CZK
        // invoice is ignored.
        if (!MenaPrepocet.JeCiziMena(mena)) return 1m;
        // A zero or negative rate counts as missing: the invoice is warned about and skipped.
        if (kurz.HasValue && kurz.Value > 0m) return kurz.Value;
        report.Warnings.Add(new VatControlWarning(
            "CHYBI_KURZ",
            $"Faktura {cisloFaktury} je v měně {mena} a nemá kurz ČNB. Doplňte kurz v editoru faktury. Přeskočeno.",
            cisloFaktury));
        return null;
    }

    /// <summary>
    /// Přepočítá agregáty všech sazeb (DPH 21/12/10 a DPH 15) na Kč zaokrouhleně na haléře.
    /// Pokud je kurz roven 1 (CZK), nedělá nic.
    /// </summary>
    private static (decimal z21, decimal d21, decimal z12, decimal d12, decimal z10, decimal d10) Prepocti(
        (decimal z21, decimal d21, decimal z12, decimal d12, decimal z10, decimal d10) c, decimal k)
    {
        if (k == 1m) return c;
        // Each of the six sums is multiplied by the rate and rounded to haléře separately, so base
        // plus tax in crowns can differ by a haléř from the converted invoice total. Example: base
        // 1 000.00 at rate 24.537 gives 24 537.00 Kč.
        return (
            VatCalculator.Haler(c.z21 * k), VatCalculator.Haler(c.d21 * k),
            VatCalculator.Haler(c.z12 * k), VatCalculator.Haler(c.d12 * k),
            VatCalculator.Haler(c.z10 * k), VatCalculator.Haler(c.d10 * k)
        );
    }

    /// <summary>
    /// Vytvoří řádek přenesené daňové povinnosti (A.1 / B.1) — sdílený pro vydané (A.1 na odběratele)
    /// i přijaté (B.1 od dodavatele). Chybí-li DIČ protistrany nebo kód předmětu plnění,
    /// fakturu nelze do hlášení uvést (vrací null a varuje).
    /// </summary>
    private static VatControlLineItem? VytvorRadekPrenesene(
        VatControlStatementReport report,
        string oddil, string cisloFaktury, string? dicProtistrany, string? kodPlneni,
        DateTime? duzp, string protistrana)
    {
        var dic = NormalizujDic(dicProtistrany);
        // The code is looked up before the DIČ check, but only the DIČ warning is reported when
        // both are missing, because the method returns after the first failure.
        var kod = KodPredmetuPlneni.Najdi(kodPlneni);
        if (string.IsNullOrEmpty(dic))
        {
            report.Warnings.Add(new VatControlWarning(
                oddil + "_BEZ_DIC",
                $"Faktura {cisloFaktury} (přenesená daňová povinnost) nemá DIČ {protistrana}. Do oddílu {oddil[0]}.{oddil[1]} ji nelze uvést. Přeskočeno.",
                cisloFaktury));
            return null;
        }
        if (kod is null)
        {
            report.Warnings.Add(new VatControlWarning(
                oddil + "_BEZ_KODU",
                $"Faktura {cisloFaktury} (přenesená daňová povinnost) nemá kód předmětu plnění. Doplňte ho v editoru faktury. Přeskočeno.",
                cisloFaktury));
            return null;
        }

        return new VatControlLineItem
        {
            DicProtistrany = dic,
            CEvidDd = OmezDelku(cisloFaktury ?? string.Empty, 60),
            Dppd = (duzp ?? DateTime.Today).Date,
            KodPredmetuPlneni = kod.Kod
        };
    }

    /// <summary>Souhrn základu/DPH vydaných položek ve třech sazbách DPH (21/12/10).</summary>
    private static (decimal z21, decimal d21, decimal z12, decimal d12, decimal z10, decimal d10) AgregujPolozkyVydane(IEnumerable<SkladZbozi> polozky)
    {
        decimal z21 = 0, d21 = 0, z12 = 0, d12 = 0, z10 = 0, d10 = 0;
        foreach (var p in polozky)
        {
            switch (p.DphPr)
            {
                case 21: z21 += p.CelkemBez; d21 += p.CelkemDph; break;
                case 12: z12 += p.CelkemBez; d12 += p.CelkemDph; break;
                case 15: z12 += p.CelkemBez; d12 += p.CelkemDph; break;
                case 10: z10 += p.CelkemBez; d10 += p.CelkemDph; break;
                default: break;
            }
        }
        return (z21, d21, z12, d12, z10, d10);
    }

    private static (decimal z21, decimal d21, decimal z12, decimal d12, decimal z10, decimal d10) AgregujPolozkyPrijate(IEnumerable<SkladZboziPrijata> polozky)
    {
        decimal z21 = 0, d21 = 0, z12 = 0, d12 = 0, z10 = 0, d10 = 0;
        foreach (var p in polozky)
        {
            switch (p.DphPr)
            {
                case 21: z21 += p.CelkemBez; d21 += p.CelkemDph; break;
                case 12: z12 += p.CelkemBez; d12 += p.CelkemDph; break;
                case 15: z12 += p.CelkemBez; d12 += p.CelkemDph; break;
                case 10: z10 += p.CelkemBez; d10 += p.CelkemDph; break;
                default: break;
            }
        }
        return (z21, d21, z12, d12, z10, d10);
    }

    /// Zaokrouhlí všechny hodnoty daného řádku na celé Kč pomocí AwayFromZero.
    private static void Zaokrouhli(VatControlLineItem r)
    {
        r.ZakladDane1 = Math.Round(r.ZakladDane1, 0, MidpointRounding.AwayFromZero);
        r.Dan1        = Math.Round(r.Dan1,        0, MidpointRounding.AwayFromZero);
        r.ZakladDane2 = Math.Round(r.ZakladDane2, 0, MidpointRounding.AwayFromZero);
        r.Dan2        = Math.Round(r.Dan2,        0, MidpointRounding.AwayFromZero);
        r.ZakladDane3 = Math.Round(r.ZakladDane3, 0, MidpointRounding.AwayFromZero);
        r.Dan3        = Math.Round(r.Dan3,        0, MidpointRounding.AwayFromZero);
    }

    private static void Zaokrouhli(VatControlSummaryLine r)
    {
        r.ZakladDane1 = Math.Round(r.ZakladDane1, 0, MidpointRounding.AwayFromZero);
        r.Dan1        = Math.Round(r.Dan1,        0, MidpointRounding.AwayFromZero);
        r.ZakladDane2 = Math.Round(r.ZakladDane2, 0, MidpointRounding.AwayFromZero);
        r.Dan2        = Math.Round(r.Dan2,        0, MidpointRounding.AwayFromZero);
        r.ZakladDane3 = Math.Round(r.ZakladDane3, 0, MidpointRounding.AwayFromZero);
        r.Dan3        = Math.Round(r.Dan3,        0, MidpointRounding.AwayFromZero);
    }

    /// Odstraní whitespace a uppercases — DŮLEŽITÉ: faktury mívají DIČ "CZ 1234567",
    /// ale validace očekává "CZ1234567" (bez mezery). Stejně tak DIČ z adresáře
    /// někdy obsahují mezery uvnitř. Cizí DIČ z EU (DE/SK/PL) se normalizuje na uppercase bez mezer.
    private static string NormalizujDic(string? dic)
    {
        // Null or blank input gives an empty string, and callers treat that as "no DIČ", which
        // sends the invoice to a summary section or skips it.
        if (string.IsNullOrWhiteSpace(dic)) return string.Empty;
        var d = dic.Trim().Replace(" ", "").ToUpperInvariant();
        // Pokud začíná číslicí, doplní se prefix "CZ"
        if (d.Length > 0 && char.IsDigit(d[0])) d = "CZ" + d;
        return d;
    }

    /// Formulář KH1 očekává DIČ bez prefixu "CZ" (např. "CZ1234567000" → "1234567000").
    /// Při serializaci se proto CZ prefix odstraní.
    private static string OdstranPrefixCz(string? dic)
    {
        if (string.IsNullOrEmpty(dic)) return string.Empty;
        // The prefix is matched ignoring case, but only a leading "CZ" is removed, so other
        // country prefixes stay in the attribute.
        return dic.StartsWith("CZ", StringComparison.OrdinalIgnoreCase) ? dic[2..] : dic;
    }

    /// Mapování typu podání na kód formy v XML (B, O, N).
    private static string MapFilingType(VatControlFilingType t) => t switch
    {
        VatControlFilingType.Radne => "B",
        VatControlFilingType.Opravne => "O",
        VatControlFilingType.Nasledne => "N",
        _ => "B"
    };

    /// Je-li řetězec delší než `max`, zkrátí ho na prvních `max` znaků.
    private static string OmezDelku(string? s, int max)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        return s.Length <= max ? s : s[..max];
    }

    /// Přidá do elementu atributy zakl_dane1…dan3 v pořadí (zakl_dane1, dan1, zakl_dane2, ...)
    /// jen tam, kde je hodnota nenulová. Nulové atributy neserializujeme.
    private static void PridejCastky(XElement e, decimal z1, decimal d1, decimal z2, decimal d2, decimal z3, decimal d3)
    {
        // A zero amount leaves its attribute out entirely, so a row with every amount at zero gets
        // no amount attributes.
        if (z1 != 0m) e.Add(new XAttribute("zakl_dane1", FormatKc(z1)));
        if (d1 != 0m) e.Add(new XAttribute("dan1", FormatKc(d1)));
        if (z2 != 0m) e.Add(new XAttribute("zakl_dane2", FormatKc(z2)));
        if (d2 != 0m) e.Add(new XAttribute("dan2", FormatKc(d2)));
        if (z3 != 0m) e.Add(new XAttribute("zakl_dane3", FormatKc(z3)));
        if (d3 != 0m) e.Add(new XAttribute("dan3", FormatKc(d3)));
    }

    private static string Datum(DateTime d) => d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

    /// Rozloží celý název firmy do atributů `jmeno` / `prijmeni` pro VetaP, nebo do `zkrobchjm`
    /// pro právnickou osobu. FO `jmeno` max 30 znaků + `prijmeni` max 36 znaků, PO `zkrobchjm` max 255.
    /// Heuristika: poslední slovo = příjmení, všechna ostatní dohromady = jméno.
    private static void PridejJmeno(XElement vetaP, VatControlStatementReport report)
    {
        var plnyNazev = (report.NazevFirmy ?? string.Empty).Trim();
        // An empty name adds no name attribute at all.
        if (plnyNazev.Length == 0) return;

        // Pro právnickou osobu dáváme název do `zkrobchjm`.
        if (report.TypDs == "P")
        {
            vetaP.Add(new XAttribute("zkrobchjm", OmezDelku(plnyNazev, 255)));
            return;
        }

        // The split is at the last space: "Jan Karel Novák" gives jmeno "Jan Karel" and prijmeni
        // "Novák". A name with no space goes whole into prijmeni and jmeno is left out.
        var posledniMezeraPozice = plnyNazev.LastIndexOf(' ');
        var prijmeni = posledniMezeraPozice > 0 ? plnyNazev[(posledniMezeraPozice + 1)..] : plnyNazev;
        var jmeno = posledniMezeraPozice > 0 ? plnyNazev[..posledniMezeraPozice] : string.Empty;

        if (jmeno.Length > 0)
            vetaP.Add(new XAttribute("jmeno", OmezDelku(jmeno, 30)));
        vetaP.Add(new XAttribute("prijmeni", OmezDelku(prijmeni, 36)));
    }

    /// <summary>
    /// The cast to long assumes whole-crown amounts fit into long. Rounding again keeps the output
    /// whole even for values that were not rounded earlier.
    /// </summary>
    private static string FormatKc(decimal kc) => ((long)Math.Round(kc, 0, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// StringWriter reports UTF-16 by default. Overriding it makes the written declaration say
    /// utf-8, in line with XmlWriterSettings.
    /// </summary>
    private sealed class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
    }
}
