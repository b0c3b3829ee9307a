using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Models;

namespace GalmeRel.Core.Services;

#region === IDocumentTitleService.cs ===
/// <summary>
/// Služba pro generování názvů dokumentů a legislativních textů dle zákona č. 235/2004 Sb., o DPH.
/// </summary>
public class DocumentTitleService : IDocumentTitleService
{
    /// <summary>
    /// Vrací správný název vystaveného dokladu na základě statutu dodavatele, typu dokladu
    /// a celkové sumy dokladu přepočtené na CZK. Řeší sjednocení typů (FA, R, ZAL, PF).
    /// </summary>
    public string GetDocumentTitle(
        DphStatus dphStatus, 
        DokladTyp? explicitType, 
        decimal totalAmount,
        bool isReverseCharge,
        string? mena = null,
        decimal? kurz = null)
    {
        // This check must come before the explicit-type switch. Otherwise a non-payer's credit
        // note would get the payer title "opravný daňový doklad". This title uses an en dash,
        // which DphStavDokladu.PriVystaveni matches literally.
        if (explicitType == DokladTyp.DobropisDanovyDoklad && dphStatus == DphStatus.NePlatceDph)
        {
            return "Dobropis – opravný doklad";
        }

        // An explicit type wins over the VAT status and amount (except the case above). An
        // unmapped enum value falls back to "Faktura".
        if (explicitType != null)
        {
            return explicitType switch
            {
                DokladTyp.FakturaDanovyDoklad => "Faktura - daňový doklad",
                DokladTyp.Doklad => "Doklad",
                DokladTyp.ZjednodusenyDanovyDoklad => "Zjednodušený daňový doklad",
                DokladTyp.DobropisDanovyDoklad => "Dobropis - opravný daňový doklad",
                DokladTyp.ZalohovaFaktura => "Zálohová faktura",
                DokladTyp.ProformaFaktura => "Proforma faktura",
                _ => "Faktura"
            };
        }

        // Neplátce DPH
        if (dphStatus == DphStatus.NePlatceDph)
        {
            return "Doklad";
        }

        // Identifikovaná osoba always issues a Faktura - daňový doklad
        if (isReverseCharge || dphStatus == DphStatus.IdentifikovanaOsoba)
        {
            return "Faktura - daňový doklad";
        }

        // Plátce DPH thresholds (Zjednodušený daňový doklad up to 10 000 CZK total invoice)
        var totalCzk = MenaPrepocet.NaKc(totalAmount, mena, kurz);
        // The limit is inclusive: exactly 10 000.00 CZK still gives a simplified document.
        if (totalCzk.HasValue && totalCzk.Value <= 10000m)
        {
            return "Zjednodušený daňový doklad";
        }
        
        return "Faktura - daňový doklad";
    }

    public string? GetCorrectionText(string? puvodniCislo, DateTime? puvodniDuzp, string? duvod)
    {
        // Without the original number there is no correction reference at all, even when a date or
        // reason is given.
        if (string.IsNullOrWhiteSpace(puvodniCislo)) return null;
        
        var result = $"Opravuje doklad č. {puvodniCislo}";
        if (puvodniDuzp.HasValue)
        {
            // Example: 5 March 2025 renders as "5. 3. 2025", with no leading zeros. The format has
            // no explicit culture.
            result += $" ze dne {puvodniDuzp.Value:d. M. yyyy}";
        }
        result += ".";
        
        if (!string.IsNullOrWhiteSpace(duvod))
        {
            result += " Důvod opravy: " + duvod.Trim();
        }
        
        return result;
    }

    public bool IsTaxDocument(DphStatus dphStatus)
    {
        return dphStatus == DphStatus.PlatceDph || dphStatus == DphStatus.IdentifikovanaOsoba;
    }

    public string? GetLegalRegistrationText(SubjektTyp type, string? rejstrik, string? spisovaZnacka)
    {
        // Both the register court and the file number are required. With only one of them, a
        // company falls to the switch below and gets null.
        if (!string.IsNullOrWhiteSpace(rejstrik) && !string.IsNullOrWhiteSpace(spisovaZnacka))
        {
            var registerType = type switch
            {
                SubjektTyp.Spolek => "ve spolkovém rejstříku",
                SubjektTyp.Nadace or SubjektTyp.NadacniFond => "ve veřejném rejstříku",
                _ => "v obchodním rejstříku"
            };
            return $"Zapsáno {registerType} vedeném {rejstrik}, sp. zn. {spisovaZnacka}";
        }

        return type switch
        {
            SubjektTyp.Osvc => "Fyzická osoba podnikající dle živnostenského zákona, zapsaná v živnostenském rejstříku",
            _ => null
        };
    }

    public string? GetReverseChargeText(bool isReverseCharge)
    {
        return isReverseCharge ? "Daň odvede zákazník (§92a zákona č. 235/2004 Sb., o DPH)" : null;
    }

    public string? GetNonVatPayerDisclaimer(DphStatus status)
    {
        return status switch
        {
            DphStatus.NePlatceDph => "Není plátce DPH",
            DphStatus.IdentifikovanaOsoba => "Identifikovaná osoba - §6g-6l zákona o DPH",
            _ => null
        };
    }
}
#endregion

#region === DphStavDokladu.cs ===
public static class DphStavDokladu
{
    /// <summary>
    /// Určí stav DPH pro vystavovaný doklad podle uloženého titulku dokladu,
    /// DPH na dokladu a data registrace k DPH.
    /// </summary>
    public static DphStatus PriVystaveni(
        string? ulozenyTitulek,
        bool dokladNeseDph,
        bool prenesenaDanPovinnost,
        DateTime? datumPlneni,
        DphStatus soucasnyStav,
        DateTime? datumRegistraceDph)
    {
        // A supplier currently marked NePlatceDph is treated as PlatceDph for the tax-document
        // paths below, so a stored "daňový doklad" title or VAT on the document still yields a
        // payer status.
        var stav = soucasnyStav == DphStatus.NePlatceDph ? DphStatus.PlatceDph : soucasnyStav;

        if (!string.IsNullOrWhiteSpace(ulozenyTitulek))
        {
            var title = ulozenyTitulek.Trim();
            // A stored title decides first. Any title with "daňový doklad" (including
            // "Zjednodušený daňový doklad" and "Dobropis - opravný daňový doklad") keeps the tax
            // status, so reissuing keeps the original classification.
            if (title.Contains("daňový doklad", StringComparison.OrdinalIgnoreCase))
            {
                return stav;
            }
            
            // These two strings must match exactly what GetDocumentTitle returns for a non-payer.
            // Note the en dash in the credit-note title, which differs from the hyphen in the
            // payer variant.
            if (title.Equals("Doklad", StringComparison.OrdinalIgnoreCase) ||
                title.StartsWith("Dobropis – opravný doklad", StringComparison.OrdinalIgnoreCase))
            {
                return DphStatus.NePlatceDph;
            }
        }

        if (dokladNeseDph || prenesenaDanPovinnost)
        {
            return stav;
        }

        // This only applies when there is no decisive title and no VAT. A taxable supply dated
        // before the registration day is issued as a non-payer document. The comparison uses whole
        // days, so supply on the registration day itself counts as registered.
        if (soucasnyStav != DphStatus.NePlatceDph && datumRegistraceDph.HasValue && datumPlneni.HasValue)
        {
            if (datumPlneni.Value.Date < datumRegistraceDph.Value.Date)
            {
                return DphStatus.NePlatceDph;
            }
        }

        return soucasnyStav;
    }
}
#endregion

#region === AresCompanyInfo.cs ===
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
#endregion

#region === LicenseValidationResult.cs ===
public class LicenseValidationResult
{
    public bool IsValid { get; set; }
    public string? ErrorMessage { get; set; }
    public LicenseInfo? License { get; set; }
    /// <summary>
    /// This is true only for 1 to 7 days remaining. A missing license or 0 days yields false,
    /// because null comparisons on the lifted int are false.
    /// </summary>
    public bool IsExpiringSoon => License?.DaysRemaining <= 7 && License?.DaysRemaining > 0;

    public static LicenseValidationResult Success(LicenseInfo license)
        => new() { IsValid = true, License = license };

    public static LicenseValidationResult Failure(string error)
        => new() { IsValid = false, ErrorMessage = error };
}
#endregion

#region === InvoiceFilter.cs ===
/// <summary>
/// Filtr pro vyhledávání faktur. Všechny parametry jsou volitelné (AND logika).
/// </summary>
public class InvoiceFilter
{
    /// <summary>Číslo faktury (nebo jeho část pro LIKE vyhledávání)</summary>
    public string? CisloFaktury { get; set; }
    
    /// <summary>Název/jméno zákazníka/dodavatele (nebo jeho část pro LIKE)</summary>
    public string? Zakaznik { get; set; }
    
    /// <summary>Stav faktury (null = všechny)</summary>
    public string? Stav { get; set; }
    
    /// <summary>KodAdresare zákazníka/dodavatele (null = všichni)</summary>
    public int? KodAdresare { get; set; }
    
    /// <summary>FirmaInfoId fakturující firmy (null = všechny)</summary>
    public int? FirmaInfoId { get; set; }
    
    /// <summary>Datum vystavení OD</summary>
    public DateTime? DatumOd { get; set; }
    
    /// <summary>Datum vystavení DO</summary>
    public DateTime? DatumDo { get; set; }
    
    /// <summary>Číslo stránky (od 1)</summary>
    public int PageNumber { get; set; } = 1;
    
    /// <summary>Počet položek na stránce</summary>
    public int PageSize { get; set; } = 50;
}
#endregion

#region === InvoiceNumberGenerator.cs ===
/// <summary>
/// Generátor čísel faktur – čistá logika bez DB závislostí.
/// </summary>
public class InvoiceNumberGenerator
{
    /// <summary>
    /// Vygeneruje další číslo faktury na základě prefixu, aktuálního čísla a suffixu.
    /// Např: prefix="2026", current=5801, suffix="" → "2026" + (5801+1) = "20265802"
    /// Např: prefix="FV", current=100, suffix="-R" → "FV" + 101 + "-R" = "FV101-R"
    /// </summary>
    public string Generate(string prefix, int currentNumber, string suffix)
    {
        // No overflow check: int.MaxValue wraps to a negative number in an unchecked context.
        var next = currentNumber + 1;
        // A prefix of digits just concatenates. Example: "2026" and 5802 give "20265802", so the
        // prefix width is not separated from the counter.
        return $"{prefix ?? ""}{next}{suffix ?? ""}";
    }

    /// <summary>
    /// Doporučí další číslo na základě posledního použitého (jen inkrement).
    /// </summary>
    public int GetNextSequential(int currentNumber) => currentNumber + 1;

    /// <summary>
    /// Variabilní symbol odvozený výhradně z číselné části čísla faktury –
    /// všechny nečíselné znaky (písmena, pomlčky) se ignorují,
    /// ponechá se jen číselná část.
    /// </summary>
    public static string VariabilniSymbolZCisla(string cisloFaktury)
        => new string((cisloFaktury ?? "").Where(char.IsDigit).ToArray());
}
#endregion

#region === MachineIdentifier.cs ===
/// <summary>
/// The ID is a 16-byte SHA-256 prefix, Base64-encoded without padding (22 characters). Changing any
/// input, the separator, or the truncation invalidates every issued machine binding.
/// </summary>
public static class MachineIdentifier
{
    public static string GetMachineId()
    {
        try
        {
            // Despite its name, cpuId holds the baseboard serial. A WMI value that is missing
            // gives an empty string, which keeps the field positions stable.
            var cpuId = GetWmiValue("Win32_BaseBoard", "SerialNumber");
            var procId = GetWmiValue("Win32_Processor", "ProcessorId");
            var biosId = GetWmiValue("Win32_BIOS", "SerialNumber");
            var machine = Environment.MachineName;

            var combined = $"{cpuId}|{procId}|{biosId}|{machine}";
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(combined));
            return Convert.ToBase64String(hash[..16]).TrimEnd('=');
        }
        catch
        {
            // The fallback hashes a different input, so a machine that reaches this path gets a
            // different ID than on the normal path.
            var fallback = Environment.MachineName + "|" + Environment.UserName;
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(fallback));
            return Convert.ToBase64String(hash[..16]).TrimEnd('=');
        }
    }

    private static string GetWmiValue(string wmiClass, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
            foreach (var obj in searcher.Get())
            {
                var val = obj[property]?.ToString();
                // The first non-blank instance wins. On multi-CPU machines this is the first
                // processor enumerated.
                if (!string.IsNullOrWhiteSpace(val)) return val;
            }
        }
        catch { }
        return string.Empty;
    }
}
#endregion

#region === PagedResult.cs ===
/// <summary>
/// Generický výsledek stránkovaného dotazu.
/// </summary>
public class PagedResult<T>
{
    public List<T> Items { get; set; } = [];
    
    /// <summary>Celkový počet záznamů (před stránkováním)</summary>
    public int TotalCount { get; set; }
    
    /// <summary>Aktuální stránka (od 1)</summary>
    public int PageNumber { get; set; }
    
    /// <summary>Velikost stránky</summary>
    public int PageSize { get; set; }
    
    /// <summary>Celkový počet stránek</summary>
    public int TotalPages => PageSize > 0 ? (int)Math.Ceiling((double)TotalCount / PageSize) : 1;
}
#endregion

#region === PaginationHelper.cs ===
/// <summary>
/// Pomocná extension metoda pro stránkování List<T> v paměti.
/// </summary>
public static class PaginationHelper
{
    /// <summary>
    /// Stránkuje seznam v paměti a vrací PagedResult.
    /// </summary>
    public static PagedResult<T> ToPagedResult<T>(this List<T> source, int pageNumber, int pageSize)
    {
        var totalCount = source.Count;
        // pageNumber is assumed to be ≥ 1. Values of 0 or less make Skip negative, which LINQ
        // treats as 0, so the first page is returned while the original pageNumber is still
        // reported.
        var items = source
            .Skip((pageNumber - 1) * pageSize)
            .Take(pageSize)
            .ToList();
        
        return new PagedResult<T>
        {
            Items = items,
            TotalCount = totalCount,
            PageNumber = pageNumber,
            PageSize = pageSize
        };
    }
}
#endregion

#region === PeriodFilter.cs ===
/// <summary>
/// Kalkuluje rozsah dat pro časové filtry ve statistikách a TopBaru.
/// </summary>
public class PeriodFilter
{
    /// <summary>
    /// Vrací (dateFrom, dateTo) pro daný časový filtr.
    /// DateTo je referenční datum (výchozí dnes).
    /// </summary>
    public (DateTime DateFrom, DateTime DateTo) GetRange(TimePeriod period, DateTime? referenceDate = null)
    {
        DateTime now;
        if (referenceDate.HasValue)
        {
            // Only the date is kept, so the range boundaries are midnight. Callers wanting the
            // whole last day must treat DateTo as inclusive of that day.
            now = referenceDate.Value.Date;
        }
        else
        {
            now = DateTime.Today;
        }
        var dateTo = now;
        
        var dateFrom = period switch
        {
            TimePeriod.Den => now.AddDays(-1),
            TimePeriod.Tyden => now.AddDays(-7),
            TimePeriod.Mesic => new DateTime(now.Year, now.Month, 1), // vždy dnešní měsíc
            TimePeriod.Pololeti => now.Month >= 7 
                ? new DateTime(now.Year, 7, 1)   // od 1.7. do dnes
                : new DateTime(now.Year, 1, 1),   // od 1.1. do dnes
            TimePeriod.Rok => new DateTime(now.Year, 1, 1), // vždy dnešní rok
            TimePeriod.Vlastni => now.AddYears(-10),   // fallback (se zvoleným rozsahem volající předá svoje datumy)
            _ => now.AddYears(-10)
        };
        
        return (dateFrom, dateTo);
    }
}
#endregion

#region === SearchHelper.cs ===
//Pomocná třída pro inteligentní vyhledávání:
//- Case-insensitive (ignoruje velikost písmen)
//- Diacritic-insensitive (ignoruje háčky/čárky: á→a, č→c, ř→r)
public static class SearchHelper
{
    //Odstraní diakritiku z textu (Ř→R, á→a, č→c, atd.)
    public static string RemoveDiacritics(string text)
    {
        // FormD splits letters like "č" into "c" plus a combining caron. Dropping the
        // NonSpacingMark characters then leaves the bare letter. Characters with no decomposition,
        // such as "ł", are kept unchanged.
        var normalized = text.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);
        
        foreach (var c in normalized)
        {
            var category = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
            if (category != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        }
        
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    //Case-insensitive + diacritic-insensitive porovnání
    public static bool ContainsInsensitive(string? source, string search)
    {
        // A null or empty source never matches, even for an empty search. A non-empty source
        // always matches an empty search.
        if (string.IsNullOrEmpty(source)) return false;
        
        var srcNorm = RemoveDiacritics(source);
        // search is not null-checked, so it must be non-null.
        var searchNorm = RemoveDiacritics(search);
        
        return srcNorm.Contains(searchNorm, StringComparison.OrdinalIgnoreCase);
    }
}
#endregion
