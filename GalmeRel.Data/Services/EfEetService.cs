/*
 * Keeps per-company settings, turns paid invoice payments into queued sale records, sends those
 * records to the EET client and answers UI queries about their state. ZaraditPlatbuAsync builds
 * and validates one record per payment, saves it in state Ceka and wakes the optional background
 * signal. OdeslatCekajiciAsync and OdeslatZnovuAsync then send records, loading each company's
 * certificate with its decrypted password. Both sending methods share one static semaphore, so
 * only one sender runs in the process at a time. The current time always comes from the injected
 * TimeProvider through Nyni.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Eet;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Models;
using GalmeRel.Core.Services;
using Microsoft.EntityFrameworkCore;

namespace GalmeRel.Data.Services;

public partial class EfEetService : IEetService
{
    /// <summary>
    /// The context tracks the entities it loads, so updates to records become writes only at the
    /// following SaveChangesAsync.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly IEetKlient _klient;
    private readonly ISecretProtector _sifrovani;
    /// <summary>
    /// Optional; without it a queued record waits until something else calls OdeslatCekajiciAsync.
    /// </summary>
    private readonly IEetFrontaSignal? _signal;
    private readonly TimeProvider _cas;

    public EfEetService(AppDbContext db, IEetKlient klient, ISecretProtector sifrovani,
        IEetFrontaSignal? signal = null, TimeProvider? cas = null)
    {
        _db = db;
        _klient = klient;
        _sifrovani = sifrovani;
        _signal = signal;
        // Every "now" is read through Nyni, so a fixed TimeProvider makes timestamps, trade
        // moments and retry checks reproducible.
        _cas = cas ?? TimeProvider.System;
    }

    private DateTimeOffset Nyni => _cas.GetUtcNow();

    // ------------------------------------------------------------------ nastavení ---

    public async Task<EetNastaveni> GetNastaveniAsync(int firmaInfoId)
    {
        // The row is untracked, so editing the returned object changes nothing until it is passed
        // to UlozitNastaveniAsync.
        var nastaveni = await _db.EetNastaveni.AsNoTracking().FirstOrDefaultAsync(n => n.FirmaInfoId == firmaInfoId);
        if (nastaveni != null) return nastaveni;

        // Zatím se neprodávalo — nastaví se aspoň výchozí prostředí a EIC se nabídne z DIČ.
        var firma = await _db.FirmaInfo.AsNoTracking().FirstOrDefaultAsync(f => f.Id == firmaInfoId);
        // This default is not saved: Id stays 0, Zapnuto keeps its default, and a missing company
        // passes a null DIČ to EicZDic.
        return new EetNastaveni
        {
            FirmaInfoId = firmaInfoId,
            Eic = EetPravidla.EicZDic(firma?.Dic),
            Prostredi = EetProstredi.Playground,
        };
    }

    public async Task UlozitNastaveniAsync(EetNastaveni nastaveni, string? noveHeslo)
    {
        // Rows are matched by FirmaInfoId rather than Id, keeping one settings row per company;
        // the caller's object itself is never attached.
        var radek = await _db.EetNastaveni.FirstOrDefaultAsync(n => n.FirmaInfoId == nastaveni.FirmaInfoId);
        if (radek == null)
        {
            radek = new EetNastaveni { FirmaInfoId = nastaveni.FirmaInfoId };
            _db.EetNastaveni.Add(radek);
        }

        radek.Zapnuto = nastaveni.Zapnuto;
        radek.Prostredi = nastaveni.Prostredi;
        // Blank input becomes null, other input is trimmed and upper-cased, e.g. " cz12345678 "
        // becomes "CZ12345678".
        radek.Eic = Orezat(nastaveni.Eic)?.ToUpperInvariant();
        radek.IdJednotky = Orezat(nastaveni.IdJednotky);
        radek.IdPokl = Orezat(nastaveni.IdPokl);
        radek.CestaCertifikatu = Orezat(nastaveni.CestaCertifikatu);
        radek.OverovaciMod = nastaveni.OverovaciMod;

        // Heslo se zadává znovu jen při výměně certifikátu — jinak se v databázi nechá.
        if (noveHeslo != null)
            radek.HesloCertifikatuSifrovane = noveHeslo.Length == 0 ? null : _sifrovani.Zasifrovat(noveHeslo);

        // A null password keeps the stored one and an empty string clears it. Copying Id and the
        // encrypted password back lets the caller keep working with its own object.
        await _db.SaveChangesAsync();
        nastaveni.Id = radek.Id;
        nastaveni.HesloCertifikatuSifrovane = radek.HesloCertifikatuSifrovane;
    }

    public async Task<EetVysledek> OveritSpojeniAsync(EetNastaveni nastaveni, string? heslo,
        CancellationToken ct = default)
    {
        // Heslo na formuláři se jen zadává; neuložené se nastavení nepřepisuje.
        heslo ??= DesifrovatHeslo(nastaveni.HesloCertifikatuSifrovane ?? (await _db.EetNastaveni.AsNoTracking()
            .FirstOrDefaultAsync(n => n.FirmaInfoId == nastaveni.FirmaInfoId, ct))?.HesloCertifikatuSifrovane);

        // The password comes from the argument, else from the caller's encrypted value, else from
        // the saved row; the database is read only when the caller has no encrypted value. A null
        // result loads with an empty password.
        X509Certificate2 cert;
        try
        {
            cert = EetCertifikat.Nacist(nastaveni.CestaCertifikatu ?? "", heslo ?? "");
        }
        catch (Exception e)
        {
            // A certificate that cannot be loaded becomes an Odmitnuto result instead of an
            // exception, so the form can show the reason.
            return new EetVysledek(EetVysledekTyp.Odmitnuto, "Certifikát: " + e.Message);
        }

        using (cert)
        {
            var nyni = Nyni;
            // The test message sends 1.00 and a sequence number of "OVERENI-" plus the UTC time to
            // the second, so repeated checks differ.
            var zprava = new EetTrzba
            {
                DatOdesl = nyni,
                Overeni = true, // žádné ostré tržby se při ověřování nezakládají
                EicPopl = Orezat(nastaveni.Eic)?.ToUpperInvariant() ?? "",
                IdJednotky = Orezat(nastaveni.IdJednotky) ?? "",
                IdPokl = Orezat(nastaveni.IdPokl) ?? "",
                PoradCis = "OVERENI-" + nyni.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture),
                DatTrzby = nyni,
                CelkTrzba = 1.00m,
            };

            try
            {
                // Only validation exceptions are turned into a result, with their errors joined by
                // spaces; other failures, such as network errors, reach the caller.
                return await _klient.OdeslatAsync(zprava, cert, nastaveni.Prostredi, ct);
            }
            catch (EetValidaceException e)
            {
                return new EetVysledek(EetVysledekTyp.Odmitnuto, string.Join(" ", e.Chyby));
            }
        }
    }

    // ------------------------------------------------------------------ tržby ---

    public async Task<EetTrzbaZaznam?> ZaraditPlatbuAsync(int platbaId)
    {
        // Any failure is logged and returns null, so saving a payment never fails because of EET.
        try
        {
            // At most one record exists per payment; an existing one is returned as it is, even a
            // cancelled one.
            var existujici = await _db.EetTrzby.FirstOrDefaultAsync(z => z.FakturaVydanaPlatbaId == platbaId);
            if (existujici != null) return existujici;

            var platba = await _db.FakturyVydanePlatby.AsNoTracking()
                .Include(p => p.Faktura).FirstOrDefaultAsync(p => p.Id == platbaId);
            var faktura = platba?.Faktura;
            // Returns null when the payment does not exist or its invoice belongs to no company.
            if (platba == null || faktura?.FirmaInfoId == null) return null;

            var firmaId = faktura.FirmaInfoId.Value;
            var nastaveni = await _db.EetNastaveni.AsNoTracking().FirstOrDefaultAsync(n => n.FirmaInfoId == firmaId);
            // The payment method comes from faktura.Platba, falling back to FormaUhrady; missing
            // settings count as disabled.
            if (!EetPravidla.PodlehaEet(faktura.Platba ?? faktura.FormaUhrady, nastaveni?.Zapnuto ?? false))
                return null;

            var nyni = Nyni;
            // A null amount means the currency has no usable rate. The record is still stored,
            // with 0 and a defect explaining why.
            var castkaKc = MenaPrepocet.NaKc(platba.Zaplaceno, faktura.MenaKod, faktura.Kurz);
            var zaznam = new EetTrzbaZaznam
            {
                FirmaInfoId = firmaId,
                FakturaVydanaId = faktura.Id,
                FakturaVydanaPlatbaId = platba.Id,
                CisloDokladu = faktura.CisloFaktury,
                PoradCis = EetPravidla.PoradoveCislo(faktura.CisloFaktury, platba.Id),
                DatTrzby = OkamzikTrzby(platba.DatumZaplaceni, nyni),
                CelkTrzba = castkaKc ?? 0m,
                Stav = EetStav.Ceka,
                VytvorenoUtc = nyni.UtcDateTime,
            };
            PrevzitUdajeFirmy(zaznam, nastaveni!);

            // Chyby is the validator's own list; inserting at index 0 puts the currency defect
            // first.
            var vadyVsech = EetValidator.Zkontrolovat(EetFronta.SestavitZpravu(zaznam, nyni)).Chyby;
            if (castkaKc == null)
                vadyVsech.Insert(0, $"Doklad je v měně {faktura.MenaKod} bez kurzu — částku v Kč nelze určit.");
            if (vadyVsech.Count > 0) EetFronta.OznacitChybneUdaje(zaznam, vadyVsech);
            // Runs after the defect check: a valid record gets a code derived from its data, an
            // invalid one a random "neplatna/" code.
            zaznam.KodTrzby = KodTrzby(zaznam, vadyVsech.Count == 0);

            _db.EetTrzby.Add(zaznam);
            await _db.SaveChangesAsync();
            // Záznam je uložený; odešle se na pozadí — volajícího
            // nezdržuje ani nezastaví síťová chyba.
            _signal?.Probudit();
            return zaznam;
        }
        catch (Exception e)
        {
            ChybovyLog.Zapsat($"EET: zařazení platby {platbaId}", e);
            return null;
        }
    }

    /// <summary>
    /// Sent (Evidovano) records stay as they are and cancelling twice does nothing. A cancelled
    /// record leaves the queue, which selects only Ceka and Nedoruceno, and leaves the UI queries.
    /// </summary>
    public async Task ZrusitNeodeslanouAsync(int platbaId)
    {
        var zaznam = await _db.EetTrzby.FirstOrDefaultAsync(z => z.FakturaVydanaPlatbaId == platbaId);
        if (zaznam is null || zaznam.Stav == EetStav.Evidovano || zaznam.Stav == EetStav.Zruseno) return;

        zaznam.Stav = EetStav.Zruseno;
        zaznam.DalsiPokusUtc = null;
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Okamžik tržby: platba bez data nebo zaplacená dnes (pražský čas) se eviduje okamžikem odeslání,
    /// starší platba v poledne dne zaplacení.
    /// </summary>
    public static DateTimeOffset OkamzikTrzby(DateTime? datumZaplaceni, DateTimeOffset nyni)
    {
        // Dates are compared on the calendar day in Prague. A payment dated yesterday gives noon
        // of yesterday in Prague time; one dated today or later, or undated, gives nyni.
        var den = TimeZoneInfo.ConvertTime(nyni, EetFormat.Praha).Date;
        return datumZaplaceni is not { } dp || dp.Date >= den
            ? nyni
            : EetFormat.ZPrazskehoCasu(dp.Date.AddHours(12));
    }

    /// <summary>
    /// Copies the current settings into the record, so it carries the identifiers it is sent with;
    /// null values become "".
    /// </summary>
    private static void PrevzitUdajeFirmy(EetTrzbaZaznam z, EetNastaveni n)
    {
        z.EicPopl = n.Eic ?? "";
        z.IdJednotky = n.IdJednotky ?? "";
        z.IdPokl = n.IdPokl ?? "";
        z.Prostredi = n.Prostredi;
        z.OverovaciMod = n.OverovaciMod;
    }

    /// <summary>
    /// Kód tržby je svázaný s jejími údaji. Neplatná tržba dostane náhodný kód s předponou „neplatna/“.
    /// </summary>
    private string KodTrzby(EetTrzbaZaznam z, bool platne) => platne
        ? EetFronta.SestavitZpravu(z, Nyni).JednoznacnyKod()
        : "neplatna/" + Guid.NewGuid().ToString("N");

    // ------------------------------------------------------------------ odesílání ---

    /// <summary>
    /// Jeden odesílač naráz: fronta i ruční opakování sdílejí tento zámek.
    /// </summary>
    private static readonly SemaphoreSlim ZamekOdesilani = new(1, 1);

    public async Task<int> OdeslatCekajiciAsync(CancellationToken ct = default)
    {
        // Waiting happens before try, so a cancellation while waiting throws without releasing a
        // slot it never took.
        await ZamekOdesilani.WaitAsync(ct);
        try
        {
            var nyniUtc = Nyni.UtcDateTime;
            // State is filtered in the database, MaSeOdeslat in memory with a single "now";
            // sorting by Id sends older records first.
            var cekajici = (await _db.EetTrzby
                    .Where(z => z.Stav == EetStav.Ceka || z.Stav == EetStav.Nedoruceno)
                    .ToListAsync(ct))
                .Where(z => EetFronta.MaSeOdeslat(z, nyniUtc))
                .OrderBy(z => z.Id)
                .ToList();

            int pokusu = 0;
            // Settings and the certificate are loaded once per company; the certificate is
            // disposed at the end of each group.
            foreach (var skupina in cekajici.GroupBy(z => z.FirmaInfoId))
            {
                var nastaveni = await _db.EetNastaveni.AsNoTracking()
                    .FirstOrDefaultAsync(n => n.FirmaInfoId == skupina.Key, ct);
                using var cert = NacistCertifikat(nastaveni, out var chybaCertifikatu);

                foreach (var zaznam in skupina)
                {
                    ct.ThrowIfCancellationRequested();
                    // Without a certificate each record is processed as Nedoruceno, so its retry
                    // schedule advances instead of staying due.
                    if (cert == null)
                        // Certifikát nejde načíst: lhůta opakování běží dál, zpráva je v protokolu.
                        EetFronta.Zpracovat(zaznam, EetFronta.SestavitZpravu(zaznam, Nyni),
                            new EetVysledek(EetVysledekTyp.Nedoruceno, chybaCertifikatu), Nyni.UtcDateTime);
                    else
                        await OdeslatJedenAsync(zaznam, cert, ct);

                    pokusu++;
                    // Saving after each record keeps earlier results if a later send throws or is
                    // cancelled. The count includes certificate failures.
                    await _db.SaveChangesAsync(ct);
                }
            }
            return pokusu;
        }
        finally
        {
            ZamekOdesilani.Release();
        }
    }

    public async Task<EetTrzbaZaznam?> OdeslatZnovuAsync(int zaznamId, CancellationToken ct = default)
    {
        await ZamekOdesilani.WaitAsync(ct);
        try
        {
            // The entity may already be tracked with older values; reloading makes the database
            // state the one that counts.
            var zaznam = await _db.EetTrzby.FirstOrDefaultAsync(z => z.Id == zaznamId, ct);
            // Worker ve vlastním scope mohl záznam mezitím odeslat: platí stav uložený v databázi.
            if (zaznam != null) await _db.Entry(zaznam).ReloadAsync(ct);
            if (zaznam == null || zaznam.Stav == EetStav.Evidovano) return zaznam; // odeslaná se znovu neodesílá

            var nastaveni = await _db.EetNastaveni.AsNoTracking().FirstOrDefaultAsync(n => n.FirmaInfoId == zaznam.FirmaInfoId, ct);
            // Current settings replace the copied identifiers, so corrected settings apply to the
            // retry; without settings the old ones stay.
            if (nastaveni != null) PrevzitUdajeFirmy(zaznam, nastaveni);

            var vady = EetValidator.Zkontrolovat(EetFronta.SestavitZpravu(zaznam, Nyni)).Chyby;
            if (vady.Count > 0)
            {
                EetFronta.OznacitChybneUdaje(zaznam, vady);
            }
            else
            {
                // The code is rebuilt because the record's data may have changed since it was
                // queued.
                zaznam.KodTrzby = KodTrzby(zaznam, true);
                using var cert = NacistCertifikat(nastaveni, out var chybaCertifikatu);
                // Here a certificate failure is stored as a data defect, unlike the queue, which
                // schedules another attempt.
                if (cert == null)
                    EetFronta.OznacitChybneUdaje(zaznam, new[] { chybaCertifikatu });
                else
                    await OdeslatJedenAsync(zaznam, cert, ct);
            }
            await _db.SaveChangesAsync(ct);
            return zaznam;
        }
        finally
        {
            ZamekOdesilani.Release();
        }
    }

    private async Task OdeslatJedenAsync(EetTrzbaZaznam zaznam, X509Certificate2 cert, CancellationToken ct)
    {
        var zprava = EetFronta.SestavitZpravu(zaznam, Nyni);
        try
        {
            // Exceptions other than validation leave this method; in the queue loop they end the
            // run, with earlier records already saved.
            var vysledek = await _klient.OdeslatAsync(zprava, cert, zaznam.Prostredi, ct);
            EetFronta.Zpracovat(zaznam, zprava, vysledek, Nyni.UtcDateTime);
        }
        catch (EetValidaceException e)
        {
            // Aplikační kontrola už požaduje opravu údajů — marné zkoušení EET by jen zahlcovalo frontu.
            EetFronta.OznacitChybneUdaje(zaznam, e.Chyby);
        }
    }

    /// <summary>Certifikát firmy; <i>chyba</i> obsahuje důvod, proč nejde načíst.</summary>
    private X509Certificate2? NacistCertifikat(EetNastaveni? nastaveni, out string chyba)
    {
        // Null only on success; the suppression satisfies the non-null out parameter.
        chyba = null!;
        if (nastaveni == null)
        {
            chyba = "EET není pro firmu nastavené.";
            return null;
        }
        var heslo = DesifrovatHeslo(nastaveni.HesloCertifikatuSifrovane);
        // No stored password means an empty one is tried; a stored password that decrypts to null
        // is reported instead of attempting a load.
        if (heslo == null && nastaveni.HesloCertifikatuSifrovane != null)
        {
            chyba = "Heslo k certifikátu nejde rozšifrovat (jiný uživatel Windows?) — zadejte ho v nastavení EET znovu.";
            return null;
        }
        try
        {
            return EetCertifikat.Nacist(nastaveni.CestaCertifikatu ?? "", heslo ?? "");
        }
        catch (Exception e)
        {
            chyba = "Certifikát: " + e.Message;
            return null;
        }
    }

    private string? DesifrovatHeslo(string? sifra)
    {
        // A null or empty value means no password and skips decryption.
        if (string.IsNullOrEmpty(sifra)) return null;
        return _sifrovani.Desifrovat(sifra);
    }

    // ------------------------------------------------------------------ dotazy pro UI ---

    public Task<List<EetTrzbaZaznam>> GetZaznamyDokladuAsync(int fakturaVydanaId) =>
        _db.EetTrzby.AsNoTracking()
            .Where(z => z.FakturaVydanaId == fakturaVydanaId && z.Stav != EetStav.Zruseno)
            .OrderBy(z => z.Id)
            .ToListAsync();

    /// <summary>Stav EET pro každý doklad; má-li doklad více tržeb, rozhoduje nejhorší stav.</summary>
    public async Task<Dictionary<int, EetStav>> GetStavyDokladuAsync(IReadOnlyCollection<int> fakturaVydanaIds)
    {
        // Empty input returns at once without querying.
        if (fakturaVydanaIds.Count == 0) return new Dictionary<int, EetStav>();
        // One query for all invoices; an invoice whose records are all cancelled gets no entry in
        // the dictionary.
        var zaznamy = await _db.EetTrzby.AsNoTracking()
            .Where(z => z.FakturaVydanaId != null && fakturaVydanaIds.Contains(z.FakturaVydanaId.Value) && z.Stav != EetStav.Zruseno)
            .Select(z => new { Id = z.FakturaVydanaId!.Value, z.Stav })
            .ToListAsync();
        // All states of an invoice's records are reduced to one by NejhorsiStav.
        return zaznamy.GroupBy(r => r.Id)
            .ToDictionary(g => g.Key, g => NejhorsiStav(g.Select(r => r.Stav)));
    }

    public async Task<List<EetTrzbaZaznam>> GetPoLhuteAsync()
    {
        // As in the queue, state is filtered in the database and JePoLhute in memory against one
        // fixed "now".
        var nyniUtc = Nyni.UtcDateTime;
        return (await _db.EetTrzby.AsNoTracking()
                .Where(z => z.Stav == EetStav.Ceka || z.Stav == EetStav.Nedoruceno)
                .ToListAsync())
            .Where(z => EetFronta.JePoLhute(z, nyniUtc))
            .ToList();
    }

    /// <summary>
    /// Blank or whitespace input becomes null, other input is trimmed, e.g. " A1 " becomes "A1".
    /// </summary>
    private static string? Orezat(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();
}
