/*
 * Stores and queries issued and received invoices through EF Core, together with their line items,
 * payments, company and address-book entry. Listing runs the equality and date filters in the
 * database and the number and customer text filters in memory, so paging is done last over the
 * fully filtered list. Issued invoice numbers must be unique within a company. Creation can draw
 * the next free number from the company's series and save the advanced counter in the same
 * transaction as the invoice. Updates copy fields onto the tracked row, re-derive status and
 * payment date from recorded payments when the gross total changes, and replace all line items.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Services;

namespace GalmeRel.Data.Services;

public class EfInvoiceService : IInvoiceService
{
    private readonly AppDbContext _db;
    /// <summary>
    /// Builds issued-invoice numbers from a company's prefix, counter and suffix and advances the
    /// counter; received invoices never use it.
    /// </summary>
    private readonly InvoiceNumberGenerator _numberGenerator;

    public EfInvoiceService(AppDbContext db, InvoiceNumberGenerator numberGenerator)
    {
        _db = db;
        _numberGenerator = numberGenerator;
    }

    public async Task<List<FakturaVydana>> GetIssuedInvoicesAsync(InvoiceFilter filter)
    {
        // Starts from the whole table; ApplyIssuedFilter adds only the conditions whose filter
        // values are set, so an empty filter returns every issued invoice.
        var query = _db.FakturyVydane.AsQueryable();
        query = ApplyIssuedFilter(query, filter);
        // Address, company, items and payments are loaded eagerly because callers and the
        // in-memory customer filter read them after the query has run.
        var list = await query
            .Include(f => f.Adresar)
            .Include(f => f.FirmaInfo)
            .Include(f => f.Polozky)
            .Include(f => f.Platby)
            .OrderByDescending(f => f.DatumVydani)
            .ToListAsync();
        // The text filters read Adresar.Nazev, which exists only after the Include above, so they
        // must run after materialisation.
        return ApplyIssuedTextFilter(list, filter);
    }

    public async Task<List<FakturaPrijata>> GetReceivedInvoicesAsync(InvoiceFilter filter)
    {
        var query = _db.FakturyPrijate.AsQueryable();
        query = ApplyReceivedFilter(query, filter);
        // Same shape as the issued query: database filters, eager loads, newest issue date first,
        // then in-memory text filters.
        var list = await query
            .Include(f => f.Adresar)
            .Include(f => f.FirmaInfo)
            .Include(f => f.Polozky)
            .Include(f => f.Platby)
            .OrderByDescending(f => f.DatumVydani)
            .ToListAsync();
        return ApplyReceivedTextFilter(list, filter);
    }

    public async Task<PagedResult<FakturaVydana>> GetIssuedInvoicesPagedAsync(InvoiceFilter filter)
    {
        // Textové filtry (číslo, zákazník) se vyhodnocují v paměti,
        // proto se stránkuje až nad výsledným seznamem.
        var list = await GetIssuedInvoicesAsync(filter);
        // Because the list is already complete, the page count and total reflect the text filters
        // too; a database-side Skip/Take here would page before them.
        return PaginationHelper.ToPagedResult(list, filter.PageNumber, filter.PageSize);
    }

    public async Task<PagedResult<FakturaPrijata>> GetReceivedInvoicesPagedAsync(InvoiceFilter filter)
    {
        var list = await GetReceivedInvoicesAsync(filter);
        return PaginationHelper.ToPagedResult(list, filter.PageNumber, filter.PageSize);
    }

    public async Task<FakturaVydana?> GetIssuedInvoiceByIdAsync(int id)
    {
        // Unlike the received variant, this also loads PuvodniDoklad. The entity is tracked and
        // null is returned when the id is unknown.
        return await _db.FakturyVydane
            .Include(f => f.Adresar)
            .Include(f => f.FirmaInfo)
            .Include(f => f.Polozky)
            .Include(f => f.Platby)
            .Include(f => f.PuvodniDoklad)
            .FirstOrDefaultAsync(f => f.Id == id);
    }

    public async Task<int?> GetLatestIssuedYearAsync()
    {
        // Only the year of the newest dated invoice is fetched; rows without DatumVydani are
        // excluded so they cannot sort first.
        var year = await _db.FakturyVydane
            .Where(f => f.DatumVydani != null)
            .OrderByDescending(f => f.DatumVydani)
            .Select(f => f.DatumVydani!.Value.Year)
            .FirstOrDefaultAsync();
        // With no dated invoices FirstOrDefaultAsync yields 0 for the int projection, and that is
        // turned into null.
        return year == 0 ? null : year;
    }

    public async Task<FakturaPrijata?> GetReceivedInvoiceByIdAsync(int id)
    {
        return await _db.FakturyPrijate
            .Include(f => f.Adresar)
            .Include(f => f.FirmaInfo)
            .Include(f => f.Polozky)
            .Include(f => f.Platby)
            .FirstOrDefaultAsync(f => f.Id == id);
    }

    public async Task<FakturaVydana> CreateIssuedInvoiceAsync(FakturaVydana invoice)
    {
        // Throws before anything is added when another issued invoice of the same company already
        // has this number, so nothing is saved in that case.
        await OveritVolneCisloAsync(invoice.FirmaInfoId, invoice.CisloFaktury);
        _db.FakturyVydane.Add(invoice);
        await _db.SaveChangesAsync();
        return invoice;
    }

    public async Task<FakturaVydana> CreateIssuedInvoiceWithNextNumberAsync(FakturaVydana invoice)
    {
        // Čtení číselné řady a uložení faktury proběhnou v jedné transakci, aby dvě
        // faktury nedostaly stejné číslo. Běží-li už transakce volajícího, použije se ta.
        await using var transaction = _db.Database.CurrentTransaction is null
            ? await _db.Database.BeginTransactionAsync()
            : null;

        // NajdiFirmuAsync falls back to the lowest-Id company, so an invoice without FirmaInfoId
        // still draws from a series and is assigned that company below.
        var firma = await NajdiFirmuAsync(invoice.FirmaInfoId);
        if (firma != null)
        {
            var puvodniCislo = invoice.CisloFaktury;
            // The stored counter is the value the next number is generated from; a company that
            // has never issued from its series starts at 0.
            var nastavenyCislo = firma.FakturaCislo ?? 0;
            // Čísla z řady se zkoušejí postupně, dokud se nenajde číslo, které ještě
            // žádná vydaná faktura této firmy nemá.
            while (true)
            {
                // The number is generated from the current counter, and the counter is advanced
                // before the free check, so whichever number is accepted, the saved counter
                // already points past it.
                var cislo = _numberGenerator.Generate(firma.FakturaPred, nastavenyCislo, firma.FakturaPo);
                nastavenyCislo = _numberGenerator.GetNextSequential(nastavenyCislo);
                // Null is passed as the excluded id because the new invoice has no row yet. Taken
                // numbers, such as ones typed in by hand, are skipped and the loop tries the next
                // counter value.
                if (!await CisloObsazenoAsync(firma.Id, cislo, null))
                {
                    // firma is tracked (FindAsync or a tracked query), so this counter change is
                    // written by the same SaveChangesAsync as the invoice, inside the transaction.
                    firma.FakturaCislo = nastavenyCislo;
                    invoice.CisloFaktury = cislo;
                    invoice.FirmaInfoId ??= firma.Id;
                    // Variabilní symbol odvozený z původního čísla se přizpůsobí přidělenému číslu.
                    if (cislo != puvodniCislo
                        && invoice.VariabilniSymbol == InvoiceNumberGenerator.VariabilniSymbolZCisla(puvodniCislo))
                    {
                        // Only a symbol the caller left equal to the one derived from the original
                        // number is replaced; a hand-typed symbol stays. A copy starts with the
                        // symbol derived from its empty number, so it always gets the symbol of
                        // the number it receives.
                        invoice.VariabilniSymbol = InvoiceNumberGenerator.VariabilniSymbolZCisla(cislo);
                    }
                    break;
                }
            }
        }
        else
        {
            // Bez firmy (a tedy bez číselné řady) se použije ručně zadané číslo.
            await OveritVolneCisloAsync(invoice.FirmaInfoId, invoice.CisloFaktury);
        }

        _db.FakturyVydane.Add(invoice);
        // Both the invoice and the advanced counter are written here; if this throws, the
        // transaction is disposed without commit and EF Core rolls it back.
        await _db.SaveChangesAsync();

        if (transaction is not null)
        {
            // Commits only a transaction this method opened; a caller's own transaction is left
            // for the caller to commit.
            await transaction.CommitAsync();
        }
        return invoice;
    }

    public async Task<FakturaPrijata> CreateReceivedInvoiceAsync(FakturaPrijata invoice)
    {
        // Received invoices are saved without any number uniqueness check.
        _db.FakturyPrijate.Add(invoice);
        await _db.SaveChangesAsync();
        return invoice;
    }

    public async Task UpdateIssuedInvoiceAsync(FakturaVydana invoice)
    {
        var existing = await _db.FakturyVydane
            .Include(f => f.Polozky)
            .FirstOrDefaultAsync(f => f.Id == invoice.Id);
        // An unknown id is ignored silently rather than raising an error.
        if (existing is null) return;

        // The uniqueness check runs only when the number or the company changed, and it excludes
        // this invoice itself. Saving an invoice under its own number and company never fails.
        if (existing.CisloFaktury != invoice.CisloFaktury || existing.FirmaInfoId != invoice.FirmaInfoId)
        {
            // existing.Id is passed as the excluded id so that the invoice does not collide with
            // its own stored number.
            await OveritVolneCisloAsync(invoice.FirmaInfoId, invoice.CisloFaktury, existing.Id);
        }

        existing.CisloFaktury = invoice.CisloFaktury;
        existing.DatumVydani = invoice.DatumVydani;
        existing.DatumUzdp = invoice.DatumUzdp;
        existing.DatumSplatnosti = invoice.DatumSplatnosti;
        existing.UctujeFy = invoice.UctujeFy;
        existing.FirmaInfoId = invoice.FirmaInfoId;
        existing.KodAdresare = invoice.KodAdresare;
        // Zrušená faktura se prostým uložením nevrací do jiného stavu.
        if (existing.Stav != StavFaktury.Zruseno)
        {
            existing.Stav = invoice.Stav;
        }
        existing.Platba = invoice.Platba;
        existing.FormaUhrady = invoice.FormaUhrady;
        // Při změně částky se stav a datum zaplacení přepočítají podle už evidovaných plateb.
        var cenaSeZmenila = existing.CenaCelSDph != invoice.CenaCelSDph;
        existing.CenaCelBezDph = invoice.CenaCelBezDph;
        existing.CenaCelDph = invoice.CenaCelDph;
        existing.CenaCelSDph = invoice.CenaCelSDph;
        if (cenaSeZmenila)
        {
            // Only the paid amount and date of each payment are fetched, which is all the
            // recalculation needs.
            var platby = await _db.FakturyVydanePlatby
                .Where(p => p.FakturaVydanaId == existing.Id)
                .Select(p => new { p.Zaplaceno, p.DatumZaplaceni })
                .ToListAsync();
            if (platby.Count > 0)
            {
                // This overrides the status copied from the input above. Example: a total of 1000
                // with payments of 400 and 600 passes a paid sum of 1000 to PoZmeneCastky together
                // with the new total.
                existing.Stav = StavFaktury.PoZmeneCastky(
                    existing.Stav,
                    platby.Sum(p => p.Zaplaceno),
                    existing.CenaCelSDph);
                // Uses the status just recomputed, so the payment date follows it.
                existing.DatumZaplaceni = DatumZaplaceniPodleStavu(
                    existing.Stav, existing.DatumZaplaceni,
                    platby.Select(p => p.DatumZaplaceni));
            }
        }
        existing.DokladTyp = invoice.DokladTyp;
        existing.DuvodOpravy = invoice.DuvodOpravy;
        existing.TextZakonaZaklad = invoice.TextZakonaZaklad;
        existing.PrenesenaDanPovinnost = invoice.PrenesenaDanPovinnost;
        existing.KodPredmetuPlneni = invoice.KodPredmetuPlneni;
        existing.MenaKod = invoice.MenaKod;
        existing.Kurz = invoice.Kurz;
        existing.Text = invoice.Text;
        existing.KonstantniSymbol = invoice.KonstantniSymbol;
        existing.VariabilniSymbol = invoice.VariabilniSymbol;
        existing.SpecifickySymbol = invoice.SpecifickySymbol;

        // Smazat staré položky a vložit nové
        var stare = existing.Polozky.ToList();
        // The removal is saved before new items are added. Each incoming item then gets Id 0 so EF
        // Core inserts it as a new row, even if it carried the id of a removed item.
        _db.SkladZbozi.RemoveRange(stare);
        await _db.SaveChangesAsync();

        // Vložit nové položky
        foreach (var p in invoice.Polozky)
        {
            // Resetting the key makes the database assign a fresh id; the foreign key is pointed
            // at the stored invoice rather than trusting the incoming value.
            p.Id = 0;
            p.FakturaVydanaId = existing.Id;
            _db.SkladZbozi.Add(p);
        }

        // Item removal and insertion are two separate saves; the field changes above go out with
        // the first one.
        await _db.SaveChangesAsync();
    }

    public async Task UpdateReceivedInvoiceAsync(FakturaPrijata invoice)
    {
        // Received invoices are updated the same way as issued ones, but without a number
        // uniqueness check and without DuvodOpravy.
        var existing = await _db.FakturyPrijate
            .Include(f => f.Polozky)
            .FirstOrDefaultAsync(f => f.Id == invoice.Id);
        if (existing is null) return;

        existing.CisloFaktury = invoice.CisloFaktury;
        existing.DatumVydani = invoice.DatumVydani;
        existing.DatumUzdp = invoice.DatumUzdp;
        existing.DatumSplatnosti = invoice.DatumSplatnosti;
        existing.UctujeFy = invoice.UctujeFy;
        existing.FirmaInfoId = invoice.FirmaInfoId;
        existing.KodAdresare = invoice.KodAdresare;
        // Zrušená faktura se prostým uložením nevrací do jiného stavu.
        if (existing.Stav != StavFaktury.Zruseno)
        {
            existing.Stav = invoice.Stav;
        }
        existing.Platba = invoice.Platba;
        existing.FormaUhrady = invoice.FormaUhrady;
        // Při změně částky se stav a datum zaplacení přepočítají podle už evidovaných plateb.
        var cenaSeZmenila = existing.CenaCelSDph != invoice.CenaCelSDph;
        existing.CenaCelBezDph = invoice.CenaCelBezDph;
        existing.CenaCelDph = invoice.CenaCelDph;
        existing.CenaCelSDph = invoice.CenaCelSDph;
        if (cenaSeZmenila)
        {
            // Same recalculation as for issued invoices, reading the received-invoice payment
            // table.
            var platby = await _db.FakturyPrijatePlatby
                .Where(p => p.FakturaPrijataId == existing.Id)
                .Select(p => new { p.Zaplaceno, p.DatumZaplaceni })
                .ToListAsync();
            if (platby.Count > 0)
            {
                existing.Stav = StavFaktury.PoZmeneCastky(
                    existing.Stav,
                    platby.Sum(p => p.Zaplaceno),
                    existing.CenaCelSDph);
                existing.DatumZaplaceni = DatumZaplaceniPodleStavu(
                    existing.Stav, existing.DatumZaplaceni,
                    platby.Select(p => p.DatumZaplaceni));
            }
        }
        existing.DokladTyp = invoice.DokladTyp;
        existing.TextZakonaZaklad = invoice.TextZakonaZaklad;
        existing.PrenesenaDanPovinnost = invoice.PrenesenaDanPovinnost;
        existing.KodPredmetuPlneni = invoice.KodPredmetuPlneni;
        existing.MenaKod = invoice.MenaKod;
        existing.Kurz = invoice.Kurz;
        existing.Text = invoice.Text;
        existing.KonstantniSymbol = invoice.KonstantniSymbol;
        existing.VariabilniSymbol = invoice.VariabilniSymbol;
        existing.SpecifickySymbol = invoice.SpecifickySymbol;

        var stare = existing.Polozky.ToList();
        // Old items are removed and saved first, then the incoming items are re-inserted with
        // reset keys, as in the issued update.
        _db.SkladZboziPrijata.RemoveRange(stare);
        await _db.SaveChangesAsync();

        foreach (var p in invoice.Polozky)
        {
            p.Id = 0;
            p.FakturaPrijataId = existing.Id;
            _db.SkladZboziPrijata.Add(p);
        }

        await _db.SaveChangesAsync();
    }

    // Datum zaplacení podle stavu faktury:
    // - stav neodvozený z plateb → datum zůstává beze změny,
    // - jiný stav než "Zaplaceno" → žádné datum,
    // - "Zaplaceno" → zachová dosavadní datum, jinak vezme nejpozdější datum platby.
    private static DateTime? DatumZaplaceniPodleStavu(
        string stav, DateTime? soucasne, IEnumerable<DateTime?> datumyPlateb)
    {
        // Example: status Zaplaceno, no current date, and two payments, one later than the other,
        // returns the later payment date. Max over nullable dates skips nulls and gives null if
        // every date is null.
        if (!StavFaktury.JeOdvozenyZPlateb(stav)) return soucasne;
        if (stav != StavFaktury.Zaplaceno) return null;
        return soucasne ?? datumyPlateb.Max();
    }

    public async Task DeleteIssuedInvoiceAsync(int id)
    {
        // Items and payments are loaded so they are tracked with the invoice when it is removed.
        var invoice = await _db.FakturyVydane
            .Include(f => f.Polozky)
            .Include(f => f.Platby)
            .FirstOrDefaultAsync(f => f.Id == id);
        if (invoice is not null)
        {
            _db.FakturyVydane.Remove(invoice);
            await _db.SaveChangesAsync();
        }
    }

    public async Task CancelIssuedInvoiceAsync(int id)
    {
        // Zrušená faktura se nemaže, jen se označí stavem a datem zrušení.
        var invoice = await _db.FakturyVydane.FirstOrDefaultAsync(f => f.Id == id);
        // Repeating the call on a cancelled invoice does nothing, so the first DatumZruseni is
        // kept.
        if (invoice is null || invoice.Stav == StavFaktury.Zruseno) return;

        invoice.Stav = StavFaktury.Zruseno;
        // DateTime.Today uses the server's local date with no time part.
        invoice.DatumZruseni = DateTime.Today;
        await _db.SaveChangesAsync();
    }

    public async Task DeleteReceivedInvoiceAsync(int id)
    {
        var invoice = await _db.FakturyPrijate
            .Include(f => f.Polozky)
            .Include(f => f.Platby)
            .FirstOrDefaultAsync(f => f.Id == id);
        if (invoice is not null)
        {
            _db.FakturyPrijate.Remove(invoice);
            await _db.SaveChangesAsync();
        }
    }

    public async Task<FakturaVydana> CopyIssuedInvoiceAsync(int sourceId)
    {
        // AsNoTracking keeps the source untouched; everything below is built as new objects, so
        // the context sees only inserts.
        var source = await _db.FakturyVydane
            .AsNoTracking()
            .Include(f => f.Polozky)
            .FirstOrDefaultAsync(f => f.Id == sourceId);
        if (source is null)
            throw new InvalidOperationException($"Vydaná faktura s ID {sourceId} nebyla nalezena.");

        // The copy starts unpaid with today's dates and no payments. Its number is assigned
        // from the series in CreateIssuedInvoiceWithNextNumberAsync.
        var copy = new FakturaVydana
        {
            CisloFaktury = string.Empty,
            // Symbol odvozený z čísla; CreateIssuedInvoiceWithNextNumberAsync ho přizpůsobí přidělenému číslu.
            VariabilniSymbol = InvoiceNumberGenerator.VariabilniSymbolZCisla(string.Empty),
            KonstantniSymbol = source.KonstantniSymbol,
            DokladTyp = source.DokladTyp,
            FirmaInfoId = source.FirmaInfoId,
            DatumVydani = DateTime.Today,
            DatumUzdp = DateTime.Today,
            DatumSplatnosti = source.DatumSplatnosti,
            UctujeFy = source.UctujeFy,
            KodAdresare = source.KodAdresare,
            Text = source.Text,
            Stav = StavFaktury.Nezaplaceno,
            CenaCelBezDph = source.CenaCelBezDph,
            CenaCelDph = source.CenaCelDph,
            CenaCelSDph = source.CenaCelSDph,
            MenaKod = source.MenaKod,
            Kurz = source.Kurz,
            PrenesenaDanPovinnost = source.PrenesenaDanPovinnost,
            KodPredmetuPlneni = source.KodPredmetuPlneni,
            Platba = source.Platba,
            FakturaPred = source.FakturaPred,
            FakturaPo = source.FakturaPo,
            Ostatni1 = source.Ostatni1,
            Ostatni2 = source.Ostatni2,
            Ostatni3 = source.Ostatni3,
            Polozky = source.Polozky.Select(p => new SkladZbozi
            {
                NazevZbozi = p.NazevZbozi,
                Kategorie = p.Kategorie,
                MjTyp = p.MjTyp,
                MjMnozstvi = p.MjMnozstvi,
                MjCenaBez = p.MjCenaBez,
                MjCenaDph = p.MjCenaDph,
                MjCenaS = p.MjCenaS,
                DphPr = p.DphPr,
                CelkemBez = p.CelkemBez,
                CelkemDph = p.CelkemDph,
                CelkemS = p.CelkemS,
            }).ToList(),
        };

        // Numbering, the uniqueness check and the save all happen there, so the copy is persisted
        // with its assigned number when this returns.
        return await CreateIssuedInvoiceWithNextNumberAsync(copy);
    }

    public async Task<string> PeekNextInvoiceNumberAsync(int? firmaInfoId)
    {
        // Uses the same company fallback as creation, so the preview refers to the same series.
        var firma = await NajdiFirmuAsync(firmaInfoId);
        if (firma is null)
            return "1";
        // The preview reads the stored counter and does not check whether the number is taken, so
        // creation may skip ahead and assign a different number.
        return _numberGenerator.Generate(firma.FakturaPred, firma.FakturaCislo ?? 0, firma.FakturaPo);
    }

    private async Task<FirmaInfo?> NajdiFirmuAsync(int? firmaInfoId)
    {
        // A given id that matches no company falls through to the same lowest-Id fallback as a
        // null id.
        if (firmaInfoId is { } id)
        {
            var firma = await _db.FirmaInfo.FindAsync(id);
            if (firma is not null)
                return firma;
        }
        return await _db.FirmaInfo.OrderBy(f => f.Id).FirstOrDefaultAsync();
    }

    // Číslo vydané faktury se v rámci jedné firmy nesmí opakovat; jiná firma
    // se svým samostatným číslováním smí mít shodné číslo.
    private Task<bool> CisloObsazenoAsync(int? firmaInfoId, string cislo, int? kromeId) =>
        _db.FakturyVydane.AnyAsync(f =>
            f.FirmaInfoId == firmaInfoId
            && f.CisloFaktury == cislo
            && (kromeId == null || f.Id != kromeId));

    private async Task OveritVolneCisloAsync(int? firmaInfoId, string cislo, int? kromeId = null)
    {
        // Raised as InvalidOperationException with a user-facing message, the same exception type
        // CopyIssuedInvoiceAsync uses for a missing source.
        if (await CisloObsazenoAsync(firmaInfoId, cislo, kromeId))
            throw new InvalidOperationException(
                $"Číslo faktury {cislo} už má jiná vydaná faktura. Zvolte jiné číslo.");
    }

    private static IQueryable<FakturaVydana> ApplyIssuedFilter(IQueryable<FakturaVydana> query, InvoiceFilter filter)
    {
        // Whitespace-only status text counts as no filter. Both date bounds are inclusive, so
        // DatumOd equal to DatumDo selects that single issue timestamp.
        if (!string.IsNullOrWhiteSpace(filter.Stav))
            query = query.Where(f => f.Stav == filter.Stav);
        if (filter.FirmaInfoId.HasValue)
            query = query.Where(f => f.FirmaInfoId == filter.FirmaInfoId.Value);
        if (filter.KodAdresare.HasValue)
            query = query.Where(f => f.KodAdresare == filter.KodAdresare.Value);
        if (filter.DatumOd.HasValue)
            query = query.Where(f => f.DatumVydani >= filter.DatumOd.Value);
        if (filter.DatumDo.HasValue)
            query = query.Where(f => f.DatumVydani <= filter.DatumDo.Value);
        return query;
    }

    private static List<FakturaVydana> ApplyIssuedTextFilter(List<FakturaVydana> list, InvoiceFilter filter)
    {
        // Each text filter narrows the list in turn. An invoice without an address-book entry
        // passes null as the name to SearchHelper.ContainsInsensitive.
        if (!string.IsNullOrWhiteSpace(filter.CisloFaktury))
            list = list.Where(f => SearchHelper.ContainsInsensitive(f.CisloFaktury, filter.CisloFaktury)).ToList();
        if (!string.IsNullOrWhiteSpace(filter.Zakaznik))
            list = list.Where(f => SearchHelper.ContainsInsensitive(f.Adresar?.Nazev, filter.Zakaznik)).ToList();
        return list;
    }

    private static IQueryable<FakturaPrijata> ApplyReceivedFilter(IQueryable<FakturaPrijata> query, InvoiceFilter filter)
    {
        // Mirrors ApplyIssuedFilter over received invoices, with the same inclusive date bounds
        // and blank-status rule.
        if (!string.IsNullOrWhiteSpace(filter.Stav))
            query = query.Where(f => f.Stav == filter.Stav);
        if (filter.FirmaInfoId.HasValue)
            query = query.Where(f => f.FirmaInfoId == filter.FirmaInfoId.Value);
        if (filter.KodAdresare.HasValue)
            query = query.Where(f => f.KodAdresare == filter.KodAdresare.Value);
        if (filter.DatumOd.HasValue)
            query = query.Where(f => f.DatumVydani >= filter.DatumOd.Value);
        if (filter.DatumDo.HasValue)
            query = query.Where(f => f.DatumVydani <= filter.DatumDo.Value);
        return query;
    }

    private static List<FakturaPrijata> ApplyReceivedTextFilter(List<FakturaPrijata> list, InvoiceFilter filter)
    {
        // Mirrors the issued text filter: number first, then customer name from the loaded
        // Adresar.
        if (!string.IsNullOrWhiteSpace(filter.CisloFaktury))
            list = list.Where(f => SearchHelper.ContainsInsensitive(f.CisloFaktury, filter.CisloFaktury)).ToList();
        if (!string.IsNullOrWhiteSpace(filter.Zakaznik))
            list = list.Where(f => SearchHelper.ContainsInsensitive(f.Adresar?.Nazev, filter.Zakaznik)).ToList();
        return list;
    }
}
