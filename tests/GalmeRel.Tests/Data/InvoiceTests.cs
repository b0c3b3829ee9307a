/*
 * Integration tests for issued and received invoices and their payments, each run against its own
 * TestApp and the services it resolves. Test data is either seeded directly through fresh contexts
 * from Sestava or built with the services themselves. Results are then read back through a new
 * context, so the assertions check what was stored rather than entities still tracked by a
 * service. The issued-invoice test is one long scenario: numbering, editing, cancelling and
 * copying all build on the invoices made earlier in it, so its steps must stay in order.
 */
using GalmeRel.Core.Entities;
using GalmeRel.Core.Services;
using Microsoft.EntityFrameworkCore;

namespace GalmeRel.Tests.Data;

public class InvoiceTests
{
    /// <summary>
    /// Two fixed issue dates, one in January and one in February 2026, so that filters and payment
    /// dates have known values.
    /// </summary>
    private static readonly DateTime Leden = new(2026, 1, 10), Unor = new(2026, 2, 10);

    /// <summary>The invoice's status and payment date as stored, read apart from the services' context.</summary>
    private static (string?, DateTime?) Stav(TestApp app, int id)
    {
        using var db = app.NewDb();
        var x = db.FakturyVydane.Find(id)!;
        return (x.Stav, x.DatumZaplaceni);
    }

    [Fact]
    public async Task Vydane_faktury_cislovani_uprava_storno_kopie_filtry_a_strankovani()
    {
        using var app = new TestApp();
        var firma = Sestava.Firma(app);
        var jina = Sestava.Firma(app, "87654321");
        var odberatel = Sestava.Adresa(app, "Žluťoučký kůň s.r.o.");
        var svc = app.Get<IInvoiceService>();
        // Builds an unsaved draft whose placeholder number and empty variable symbol are replaced
        // when it is created with the next number; its single line holds the net amount, for
        // example 1210 / 1.21 = 1000.
        FakturaVydana Nova(DateTime datum, decimal sDph) => new()
        {
            FirmaInfoId = firma, CisloFaktury = "návrh", VariabilniSymbol = "", Stav = StavFaktury.Nezaplaceno,
            DatumVydani = datum, CenaCelSDph = sDph, KodAdresare = odberatel, Polozky = { Sestava.Polozka(sDph / 1.21m, 21) }
        };

        // The company starts with counter 0 and prefix "FV", so the first number offered is FV1.
        Assert.Equal("FV1", await svc.PeekNextInvoiceNumberAsync(firma));
        var a = await svc.CreateIssuedInvoiceWithNextNumberAsync(Nova(Leden, 1210m));
        // FV2 is stored by hand, so the next generated number must skip it and come out as FV3.
        Sestava.Vydana(app, firma, "FV2", 100m, Leden);          // číslo zadané ručně se přeskočí
        var b = await svc.CreateIssuedInvoiceWithNextNumberAsync(Nova(Unor, 605m));
        // Another company's FV1 must not collide with this company's FV1, because numbering is
        // kept per company.
        Sestava.Vydana(app, jina, "FV1", 100m, Leden);           // jiná firma má vlastní řadu
        Assert.Equal(("FV1", "FV3"), (a.CisloFaktury, b.CisloFaktury));
        // Creating an invoice with a number already used by this company throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            svc.CreateIssuedInvoiceAsync(new FakturaVydana { FirmaInfoId = firma, CisloFaktury = "FV1" }));

        // The edit keeps a's own number, which must be allowed, and replaces its text, total and
        // lines.
        var zmena = Nova(Leden, 2420m);
        (zmena.Id, zmena.CisloFaktury, zmena.Text, zmena.Polozky) = (a.Id, "FV1", "upraveno", new List<SkladZbozi> { Sestava.Polozka(2000m, 21) });
        await svc.UpdateIssuedInvoiceAsync(zmena);
        // Renaming a to FV3, which b already holds, must throw.
        zmena.CisloFaktury = "FV3";
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.UpdateIssuedInvoiceAsync(zmena));

        await svc.CancelIssuedInvoiceAsync(b.Id);
        // Currency, rate and reverse charge are set directly in the database so the copy below can
        // show they are carried over.
        using (var db = app.NewDb())
        {
            var f = db.FakturyVydane.Find(a.Id)!;
            (f.MenaKod, f.Kurz, f.PrenesenaDanPovinnost) = ("EUR", 25m, true);
            db.SaveChanges();
        }
        // The copy takes the next number (FV4), today's date and unpaid status, together with a's
        // current lines and currency fields.
        var kopie = await svc.CopyIssuedInvoiceAsync(a.Id);

        using (var db = app.NewDb())
        {
            var ulozena = db.FakturyVydane.Include(f => f.Polozky).Single(f => f.Id == a.Id);
            // The update replaced the old line rather than adding to it: one line with a net
            // amount of 2000.
            Assert.Equal(("upraveno", 2420m, 2000m), (ulozena.Text, ulozena.CenaCelSDph, ulozena.Polozky.Single().CelkemBez));
            var storno = db.FakturyVydane.Find(b.Id)!;
            // Cancelling stamps today as the cancellation date.
            Assert.Equal((StavFaktury.Zruseno, DateTime.Today), (storno.Stav, storno.DatumZruseni));
            var k = db.FakturyVydane.Include(f => f.Polozky).Single(f => f.Id == kopie.Id);
            Assert.Equal(("FV4", StavFaktury.Nezaplaceno, 2000m, DateTime.Today), (k.CisloFaktury, k.Stav, k.Polozky.Single().CelkemBez, k.DatumVydani));
            Assert.Equal(("EUR", 25m, true), (k.MenaKod, k.Kurz, k.PrenesenaDanPovinnost));
            // The company counter now holds the last number handed out, 4.
            Assert.Equal(4, db.FirmaInfo.Find(firma)!.FakturaCislo);
        }

        // Kopie je řádná nezaplacená faktura: platba ji zaplatí.
        await app.Get<IPaymentService>().RecordIssuedPaymentAsync(kopie.Id, 2420m, Unor);
        // The copy's total is 2420, copied from the edited a, so one payment of 2420 marks it
        // paid.
        Assert.Equal(StavFaktury.Zaplaceno, (await svc.GetIssuedInvoiceByIdAsync(kopie.Id))!.Stav);

        // "zlutoucky" matches the customer name without case or diacritics; the hand-made FV2 has
        // no customer and is left out.
        var zakaznik = await svc.GetIssuedInvoicesAsync(new InvoiceFilter { Zakaznik = "zlutoucky", FirmaInfoId = firma });
        // The expected order lists the copy, then b, then a.
        Assert.Equal(new[] { kopie.Id, b.Id, a.Id }, zakaznik.Select(f => f.Id));
        var stornovane = await svc.GetIssuedInvoicesAsync(new InvoiceFilter { Stav = StavFaktury.Zruseno });
        Assert.Equal(b.Id, stornovane.Single().Id);
        // With no company filter, both companies are searched: a, the hand-made FV2 and the other
        // company's FV1 fall in January and contain "fv", while b and the copy do not.
        var leden = await svc.GetIssuedInvoicesAsync(new InvoiceFilter { DatumOd = Leden, DatumDo = Leden, CisloFaktury = "fv" });
        Assert.Equal(3, leden.Count);
        // This company has four invoices (a, FV2, b, copy); with 3 per page that gives 2 pages,
        // and page 2 holds 1.
        var strana = await svc.GetIssuedInvoicesPagedAsync(new InvoiceFilter { FirmaInfoId = firma, PageNumber = 2, PageSize = 3 });
        Assert.Equal((4, 2, 1), (strana.TotalCount, strana.TotalPages, strana.Items.Count));
        // The copy is dated today, which puts the current year on the latest issued invoice.
        Assert.Equal(DateTime.Today.Year, await svc.GetLatestIssuedYearAsync());
    }

    [Fact]
    public async Task Prijate_faktury_zalozeni_uprava_a_filtr()
    {
        using var app = new TestApp();
        var firma = Sestava.Firma(app);
        var dodavatel = Sestava.Adresa(app, "Dodavatel Brno");
        var svc = app.Get<IInvoiceService>();
        // The received invoice keeps the number the caller gives; there is no numbering here.
        var p = await svc.CreateReceivedInvoiceAsync(new FakturaPrijata
        {
            FirmaInfoId = firma, CisloFaktury = "D-1", KodAdresare = dodavatel, DatumVydani = Leden, CenaCelSDph = 500m,
            Stav = StavFaktury.Nezaplaceno, Polozky = { new SkladZboziPrijata { NazevZbozi = "Papír", CelkemBez = 413.22m } }
        });
        // A second supplier invoice without an address, so it does not match the supplier filter
        // below.
        await svc.CreateReceivedInvoiceAsync(new FakturaPrijata { FirmaInfoId = firma, CisloFaktury = "D-2", DatumVydani = Unor });

        // The update replaces the number, the total and the whole line list.
        await svc.UpdateReceivedInvoiceAsync(new FakturaPrijata
        {
            Id = p.Id, FirmaInfoId = firma, CisloFaktury = "D-1a", KodAdresare = dodavatel, DatumVydani = Leden,
            CenaCelSDph = 600m, Stav = StavFaktury.Nezaplaceno, Polozky = { new SkladZboziPrijata { NazevZbozi = "Toner" } }
        });

        // "brno" matches the supplier's name, and the single line left shows that the old Papír
        // line was replaced.
        var nalezene = await svc.GetReceivedInvoicesPagedAsync(new InvoiceFilter { Zakaznik = "brno", PageSize = 10 });
        var f = Assert.Single(nalezene.Items);
        Assert.Equal(("D-1a", 600m, "Toner"), (f.CisloFaktury, f.CenaCelSDph, f.Polozky.Single().NazevZbozi));
        Assert.Equal(2, (await svc.GetReceivedInvoicesAsync(new InvoiceFilter { FirmaInfoId = firma })).Count);
        await svc.DeleteReceivedInvoiceAsync(p.Id);
        Assert.Null(await svc.GetReceivedInvoiceByIdAsync(p.Id));
    }

    [Fact]
    public async Task Platby_urcuji_stav_a_datum_zaplaceni()
    {
        using var app = new TestApp();
        var firma = Sestava.Firma(app);
        // An unpaid issued invoice for 1000 to pay in parts.
        var f = Sestava.Vydana(app, firma, "FV1", 1000m);
        var pay = app.Get<IPaymentService>();
        var prvni = await pay.RecordIssuedPaymentAsync(f.Id, 400m, Leden);
        // 400 of 1000 gives partly paid, with no payment date yet.
        Assert.Equal((StavFaktury.CastecneZaplaceno, (DateTime?)null), Stav(app, f.Id));
        await pay.RecordIssuedPaymentAsync(f.Id, 600m, Unor);
        // The payment that completes the total supplies the payment date, here the February one.
        Assert.Equal((StavFaktury.Zaplaceno, (DateTime?)Unor), Stav(app, f.Id));
        Assert.Equal(1000m, await pay.GetTotalPaidAsync(f.Id, isIssued: true));

        // Lowering the first payment to 300 leaves 900 of 1000 paid, so the status falls back to
        // partly paid.
        await pay.UpdateIssuedPaymentAsync(prvni.Id, 300m, Leden, "oprava");
        Assert.Equal(StavFaktury.CastecneZaplaceno, Stav(app, f.Id).Item1);
        foreach (var p in await pay.GetIssuedPaymentsAsync(f.Id))
            await pay.DeleteIssuedPaymentAsync(p.Id);
        // With every payment gone, the invoice is unpaid again and its payment date is cleared.
        Assert.Equal((StavFaktury.Nezaplaceno, (DateTime?)null), Stav(app, f.Id));

        var prijata = await app.Get<IInvoiceService>().CreateReceivedInvoiceAsync(
            new FakturaPrijata { FirmaInfoId = firma, CisloFaktury = "D-1", CenaCelSDph = 200m, Stav = StavFaktury.Nezaplaceno });
        var pp = await pay.RecordReceivedPaymentAsync(prijata.Id, 200m, Leden);
        Assert.Equal(StavFaktury.Zaplaceno, (await app.Get<IInvoiceService>().GetReceivedInvoiceByIdAsync(prijata.Id))!.Stav);
        await pay.DeleteReceivedPaymentAsync(pp.Id);
        // Deleting the only supplier payment brings the paid total back to 0.
        Assert.Equal(0m, await pay.GetTotalPaidAsync(prijata.Id, isIssued: false));

        await app.Get<IInvoiceService>().CancelIssuedInvoiceAsync(f.Id);
        // A cancelled invoice refuses new payments, and the failed attempt leaves no payment
        // stored.
        await Assert.ThrowsAsync<InvalidOperationException>(() => pay.RecordIssuedPaymentAsync(f.Id, 1m, Unor));
        Assert.Empty(await pay.GetIssuedPaymentsAsync(f.Id));
    }

    [Fact]
    public async Task Zmena_castky_prepocita_stav_a_storno_uprava_nevrati()
    {
        using var app = new TestApp();
        var firma = Sestava.Firma(app);
        var f = Sestava.Vydana(app, firma, "FV1", 1000m);
        var svc = app.Get<IInvoiceService>();
        await app.Get<IPaymentService>().RecordIssuedPaymentAsync(f.Id, 1000m, Leden);
        // Builds an edited copy of f that carries a chosen total and a caller-supplied status.
        FakturaVydana Upravena(decimal castka, string stav) =>
            new() { Id = f.Id, FirmaInfoId = firma, CisloFaktury = "FV1", CenaCelSDph = castka, Stav = stav };

        // The status passed in is ignored: 1000 paid of 1500 is recomputed to partly paid, and the
        // payment date is cleared.
        await svc.UpdateIssuedInvoiceAsync(Upravena(1500m, StavFaktury.Zaplaceno));
        Assert.Equal((StavFaktury.CastecneZaplaceno, (DateTime?)null), Stav(app, f.Id));
        // Back at 1000 the invoice is fully paid again, and the date comes from the January
        // payment.
        await svc.UpdateIssuedInvoiceAsync(Upravena(1000m, StavFaktury.CastecneZaplaceno));
        Assert.Equal((StavFaktury.Zaplaceno, (DateTime?)Leden), Stav(app, f.Id));

        await svc.CancelIssuedInvoiceAsync(f.Id);
        // An edit does not bring a cancelled invoice back; the cancelled status stays.
        await svc.UpdateIssuedInvoiceAsync(Upravena(1000m, StavFaktury.Nezaplaceno));
        Assert.Equal(StavFaktury.Zruseno, Stav(app, f.Id).Item1);
    }
}
