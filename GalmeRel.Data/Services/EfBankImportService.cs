/*
 * Reads a bank's CSV statement into BankTransaction records, pairs the incoming ones with unpaid
 * issued invoices and records the accepted pairs as payments. The calls go in a fixed order.
 * ParseCsvAsync turns a file into transactions. MatchTransactionsAsync returns one result per
 * transaction, holding either a linked invoice or a reason. ConfirmMatchesAsync writes only the
 * results that are still linked and confirmed. Matching reads invoices from AppDbContext but
 * writes nothing; every write goes through IPaymentService.
 */
using System.Globalization;
using System.Text;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Models;
using GalmeRel.Core.Services;
using Microsoft.EntityFrameworkCore;

namespace GalmeRel.Data.Services;

/// <summary>
/// Import CSV výpisu z banky: rozbor podle exportu dané banky, párování příchozích plateb
/// s nezaplacenými vydanými fakturami (variabilní symbol a zbývající částka) a zápis potvrzených
/// plateb přes <see cref="IPaymentService"/>, takže se stav faktury přepočítá jako u ruční platby.
/// </summary>
public class EfBankImportService : IBankImportService
{
    private readonly AppDbContext _db;
    private readonly IPaymentService _payments;

    public EfBankImportService(AppDbContext db, IPaymentService payments)
    {
        _db = db;
        _payments = payments;
    }

    /// <summary>
    /// Názvy sloupců exportu banky (malými písmeny, bez diakritiky a bez úvodního '#');
    /// u každého údaje se bere první sloupec, který hlavička má.
    /// </summary>
    private sealed record Sloupce(string[] Datum, string[] Castka, string[] Vs, string[] Odesilatel,
        string[] Protiucet, string[] KodBanky, string[] Poznamka);

    /// <summary>
    /// For each field, the alternative names are tried in the listed order on every row. Formats
    /// with an empty KodBanky list never get a bank code appended to Protiucet.
    /// </summary>
    private static readonly Dictionary<BankFormat, Sloupce> Formaty = new()
    {
        [BankFormat.Fio] = new(["datum"], ["objem"], ["vs"], ["nazev protiuctu"],
            ["protiucet"], ["kod banky"], ["zprava pro prijemce", "poznamka"]),
        [BankFormat.Kb] = new(["datum splatnosti", "datum zauctovani"], ["castka"], ["vs"], ["nazev protiuctu"],
            ["protiucet a kod banky"], [], ["popis prikazce", "popis pro prijemce", "systemovy popis"]),
        [BankFormat.Csob] = new(["datum zauctovani"], ["castka"], ["variabilni symbol"], ["nazev uctu protiuctu", "jmeno protistrany"],
            ["cislo uctu protiuctu", "cislo protiuctu"], ["kod banky protiuctu", "kod banky"], ["poznamka", "zprava"]),
        [BankFormat.Cs] = new(["datum zauctovani", "datum provedeni"], ["castka"], ["variabilni symbol", "vs"], ["nazev protistrany", "nazev protiuctu"],
            ["cislo uctu protistrany", "cislo protiuctu"], [], ["zprava pro prijemce", "poznamka"]),
        [BankFormat.Raiffeisen] = new(["datum provedeni", "datum zauctovani"], ["zauctovana castka", "castka"], ["vs"], ["nazev protiuctu"],
            ["cislo protiuctu"], [], ["zprava", "poznamka"]),
        [BankFormat.MBank] = new(["datum uskutecneni transakce"], ["castka transakce"], ["vs"], ["platce/prijemce"],
            ["cislo uctu platce/prijemce"], [], ["zprava pro prijemce", "popis transakce"]),
    };

    public async Task<List<BankTransaction>> ParseCsvAsync(string filePath, BankFormat format)
    {
        // A format with no entry in Formaty throws KeyNotFoundException here, before the file is
        // read.
        var sloupce = Formaty[format];
        // Splitting on '\n' and trimming '\r' handles both LF and CRLF line endings.
        var radky = Precti(await File.ReadAllBytesAsync(filePath))
            .Split('\n').Select(r => r.TrimEnd('\r')).ToList();

        // Úvodní řádky s údaji o účtu se přeskočí: hlavička je první řádek se sloupcem data i částky.
        char oddelovac = ';';
        Dictionary<string, int>? hlavicka = null;
        var i = 0;
        // The delimiter is chosen per line: ';' if the line contains one, otherwise ','. The
        // choice made on the header line is kept for all data rows. The loop's i++ still runs
        // after the header is found, so data starts on the next line. For example, Fio
        // account-info lines are skipped until a line contains both "datum" and "objem".
        for (; i < radky.Count && hlavicka == null; i++)
        {
            oddelovac = radky[i].Contains(';') ? ';' : ',';
            var nazvy = Rozdel(radky[i], oddelovac).Select(NazevSloupce).ToList();
            if (sloupce.Datum.Any(nazvy.Contains) && sloupce.Castka.Any(nazvy.Contains))
            {
                hlavicka = new Dictionary<string, int>();
                // TryAdd keeps the first column when a header name appears twice.
                for (var s = 0; s < nazvy.Count; s++)
                    hlavicka.TryAdd(nazvy[s], s);
            }
        }
        if (hlavicka == null)
            throw new FormatException($"Soubor není výpis ve formátu {format}: chybí hlavička se sloupci data a částky.");

        var vysledek = new List<BankTransaction>();
        for (; i < radky.Count; i++)
        {
            var bunky = Rozdel(radky[i], oddelovac);
            // Returns the trimmed value of the first listed column that the header has and that
            // this row fills with non-blank text, or null if there is none. The idx check covers
            // rows shorter than the header.
            string? Hodnota(string[] nazvy)
            {
                foreach (var n in nazvy)
                    if (hlavicka.TryGetValue(n, out var idx) && idx < bunky.Count && bunky[idx].Trim() != "")
                        return bunky[idx].Trim();
                return null;
            }

            // Prázdné řádky a patičky (např. konečný zůstatek u mBank) nemají datum ani částku.
            if (!JeDatum(Hodnota(sloupce.Datum), out var datum) || !JeCastka(Hodnota(sloupce.Castka), out var castka))
                continue;

            // The counterparty becomes "account/code" only when both values are found. Otherwise
            // it is the account alone, which may be null.
            var protiucet = Hodnota(sloupce.Protiucet);
            var kodBanky = Hodnota(sloupce.KodBanky);
            vysledek.Add(new BankTransaction
            {
                Datum = datum,
                Castka = castka,
                VariabilniSymbol = Hodnota(sloupce.Vs),
                Odesilatel = Hodnota(sloupce.Odesilatel),
                Poznamka = Hodnota(sloupce.Poznamka),
                Protiucet = protiucet != null && kodBanky != null ? $"{protiucet}/{kodBanky}" : protiucet,
                RawLine = radky[i]
            });
        }
        return vysledek;
    }

    public async Task<List<BankMatchResult>> MatchTransactionsAsync(
        List<BankTransaction> transactions, int? firmaInfoId = null)
    {
        // An invoice counts as unpaid when its state is null, empty, Nezaplaceno or
        // CastecneZaplaceno. Platby is included so each invoice arrives with its payments loaded.
        var dotaz = _db.FakturyVydane.Include(f => f.Platby)
            .Where(f => f.Stav == null || f.Stav == "" || f.Stav == StavFaktury.Nezaplaceno
                        || f.Stav == StavFaktury.CastecneZaplaceno);
        if (firmaInfoId.HasValue)
            dotaz = dotaz.Where(f => f.FirmaInfoId == firmaInfoId);
        // Ordering by due date means the earliest-due invoice wins when several share the same VS
        // and remaining amount.
        var nezaplacene = await dotaz.OrderBy(f => f.DatumSplatnosti).ToListAsync();

        // Faktura spárovaná s jednou platbou výpisu už nečeká na další.
        var pouzite = new HashSet<int>();
        var vysledky = new List<BankMatchResult>();
        foreach (var t in transactions)
        {
            // The result is added before any check, so the output matches the input one-to-one and
            // in order. The checks run in sequence: outgoing payment, missing VS, no candidate,
            // then amount.
            var vysledek = new BankMatchResult { Transakce = t };
            vysledky.Add(vysledek);

            // For example, "0012345" becomes "12345". A symbol made only of zeros becomes "" and
            // is reported as missing.
            var vs = Vs(t.VariabilniSymbol);
            if (t.Castka <= 0)
            {
                vysledek.DuvodNespojeni = "Odchozí platba";
                continue;
            }
            if (vs == "")
            {
                vysledek.DuvodNespojeni = "Chybí variabilní symbol";
                continue;
            }

            // Faktura bez uloženého VS má symbol z číslic svého čísla.
            var kandidati = nezaplacene.Where(f => Vs(string.IsNullOrWhiteSpace(f.VariabilniSymbol)
                ? InvoiceNumberGenerator.VariabilniSymbolZCisla(f.CisloFaktury) : f.VariabilniSymbol) == vs).ToList();
            if (kandidati.Count == 0)
            {
                vysledek.DuvodNespojeni = $"Nezaplacená faktura s VS {t.VariabilniSymbol} nenalezena";
                continue;
            }

            // Needs exact decimal equality with the remaining amount, so partial and over-payments
            // stay unpaired. For example, two statement payments of 1 000 with the same VS pair
            // with two such invoices in due-date order, and a third payment finds both already
            // used.
            var faktura = kandidati.FirstOrDefault(f => !pouzite.Contains(f.Id) && f.ZbyvaZaplatit == t.Castka);
            if (faktura == null)
            {
                // Both reasons name kandidati[0], the earliest-due candidate, even when several
                // invoices share the VS.
                vysledek.DuvodNespojeni = kandidati.Any(f => f.ZbyvaZaplatit == t.Castka)
                    ? $"Faktura {kandidati[0].CisloFaktury} je už spárována s jinou platbou výpisu"
                    : $"Částka {t.Castka:N2} neodpovídá faktuře {kandidati[0].CisloFaktury} (zbývá zaplatit {kandidati[0].ZbyvaZaplatit:N2})";
                continue;
            }

            pouzite.Add(faktura.Id);
            vysledek.SpojenaFaktura = faktura;
            // Paired results start out confirmed. ConfirmMatchesAsync skips any result whose
            // Potvrzeno has since been cleared.
            vysledek.Potvrzeno = true;
        }
        return vysledky;
    }

    public async Task<int> ConfirmMatchesAsync(List<BankMatchResult> matches)
    {
        var pocet = 0;
        // Payments are recorded one after another, each with the transaction's amount and date. An
        // exception ends the loop and returns no count, with the earlier payments already passed
        // to the service.
        foreach (var m in matches.Where(m => m.JeSpojeno && m.Potvrzeno))
        {
            await _payments.RecordIssuedPaymentAsync(m.SpojenaFaktura!.Id, m.Transakce.Castka, m.Transakce.Datum);
            pocet++;
        }
        return pocet;
    }

    /// <summary>Exporty jsou v UTF-8 (Fio, Raiffeisen) nebo ve Windows-1250 (KB, ČSOB, mBank, ČS).</summary>
    private static string Precti(byte[] data)
    {
        try
        {
            // The second constructor argument makes the decoder throw on bytes that are invalid in
            // UTF-8, which switches to the fallback. GetString keeps a leading BOM, so it is
            // trimmed here.
            return new UTF8Encoding(false, true).GetString(data).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            // Code page 1250 becomes available on .NET only after the code-pages provider is
            // registered, which happens only on this fallback path.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1250).GetString(data);
        }
    }

    /// <summary>Rozdělí řádek CSV; hodnota v uvozovkách může obsahovat oddělovač i zdvojené uvozovky.</summary>
    private static List<string> Rozdel(string radek, char oddelovac)
    {
        var bunky = new List<string>();
        var sb = new StringBuilder();
        var vUvozovkach = false;
        // For example, a;"b;c";"d""e" gives a, b;c and d"e. Quote characters are dropped from the
        // cell text.
        for (var i = 0; i < radek.Length; i++)
        {
            var c = radek[i];
            if (c == '"' && vUvozovkach && i + 1 < radek.Length && radek[i + 1] == '"') { sb.Append('"'); i++; }
            else if (c == '"') vUvozovkach = !vUvozovkach;
            else if (c == oddelovac && !vUvozovkach) { bunky.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(c);
        }
        // The last cell is always added. An empty line therefore yields one empty cell, and a
        // trailing delimiter yields a final empty cell.
        bunky.Add(sb.ToString());
        return bunky;
    }

    /// <summary>
    /// For example, " # Objem " becomes "objem", matching the lower-case names in Formaty.
    /// </summary>
    private static string NazevSloupce(string nazev) =>
        SearchHelper.RemoveDiacritics(nazev.Trim().TrimStart('#').Trim()).ToLowerInvariant();

    private static bool JeDatum(string? text, out DateTime datum)
    {
        datum = default;
        // Čas za datem (např. "01.09.2026 10:15") se nebere v úvahu.
        return text != null && DateTime.TryParseExact(text.Split(' ')[0], ["d.M.yyyy", "d-M-yyyy", "yyyy-MM-dd"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out datum);
    }

    /// <summary>Česká částka: mezery (i nezlomitelné) mezi tisíci, desetinná čárka.</summary>
    private static bool JeCastka(string? text, out decimal castka)
    {
        castka = 0;
        if (text == null) return false;
        // For example, "-1 234,50" becomes "-1234.50" and parses to -1234.50. The allowed styles
        // accept no grouping separators or currency symbols.
        var cisty = new string(text.Where(c => !char.IsWhiteSpace(c) && c != '\u00A0').ToArray()).Replace(',', '.');
        return decimal.TryParse(cisty, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out castka);
    }

    /// <summary>Variabilní symbol je číslo: úvodní nuly nerozhodují.</summary>
    private static string Vs(string? vs) => (vs ?? "").Trim().TrimStart('0');
}
