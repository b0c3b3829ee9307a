/*
 * Tests the invoice editor view model on issued invoices: creating one, editing it from the
 * dashboard and raising a credit note from it. They also cover refusals when the customer or lines
 * are missing, and the unlicensed limit of 25 taxable invoices a year. The last test shows how the
 * issue date and the chosen company set the number, due date and constant symbol. Faktury.Seed
 * provides a company and a customer. Saving sends navigation back to the dashboard, and the
 * invoice is reopened from there, so each step also checks the navigation. Results are read from
 * fresh contexts to see what was actually stored.
 */
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace GalmeRel.Tests.ViewModels.Faktury;

public class InvoiceEditorViewModelTests
{
    [Fact]
    public async Task Creates_an_issued_invoice_edits_it_and_makes_a_credit_note_from_it()
    {
        using var app = new TestApp();
        Faktury.Seed(app);
        var nav = app.Get<INavigationService>();

        // The seeded company's counter makes the next number FV6. The totals come from two lines:
        // 200 at 21% gives 42, and 99.99 at 12% gives 11.9988, rounded to 12.00. That makes 299.99
        // net, 54.00 VAT and 353.99 gross.
        var ed = await Faktury.NovaFakturaAsync(app);
        Assert.Equal("FV6", ed.CisloFaktury);
        Assert.Equal((299.99m, 54.00m, 353.99m), (ed.CenaCelBezDph, ed.CenaCelDph, ed.CenaCelSDph));
        await ed.SaveCommand.ExecuteAsync(null);
        Assert.Null(ed.ErrorMessage);

        int id;
        using (var db = app.NewDb())
        {
            var f = db.FakturyVydane.Include(x => x.Polozky).Single();
            id = f.Id;
            // The variable symbol is the number's digits ("6"), and a fresh invoice starts as
            // Nezaplaceno.
            Assert.Equal(("FV6", "6", "Zjednodušený daňový doklad", StavFaktury.Nezaplaceno),
                (f.CisloFaktury, f.VariabilniSymbol, f.DokladTyp, f.Stav));
            Assert.Equal((299.99m, 54.00m, 353.99m), (f.CenaCelBezDph, f.CenaCelDph, f.CenaCelSDph));
            // Ordering by Id matches the order the lines were added, so each tuple pairs with the
            // right line.
            Assert.Equal([(200m, 42m, 242m), (99.99m, 12.00m, 111.99m)],
                f.Polozky.OrderBy(p => p.Id).Select(p => (p.CelkemBez, p.CelkemDph, p.CelkemS)));
            // The company counter now stands at 6, which is why the credit note below gets FV7.
            Assert.Equal(6, db.FirmaInfo.Single().FakturaCislo);
        }

        // Edit from the dashboard the editor returned to.
        var dashboard = Assert.IsType<DashboardViewModel>(nav.CurrentView);
        dashboard.SelectedIssuedInvoice = Assert.Single(dashboard.IssuedInvoices);
        dashboard.EditInvoiceCommand.Execute(null);
        var edit = Assert.IsType<InvoiceEditorViewModel>(nav.CurrentView);
        Assert.Equal(("FV6", 2, "Zákazník a.s."), (edit.CisloFaktury, edit.LineItems.Count, edit.Zakaznik?.Nazev));
        // The first line's net of 200 means a unit price of 100 at quantity 2. Raising the
        // quantity to 3 gives 300 net and 63 VAT, so the totals become 399.99, 75.00 and 474.99,
        // as checked below.
        edit.LineItems[0].MjMnozstvi = 3;
        await edit.SaveCommand.ExecuteAsync(null);
        Assert.Null(edit.ErrorMessage);

        dashboard = Assert.IsType<DashboardViewModel>(nav.CurrentView);
        dashboard.SelectedIssuedInvoice = Assert.Single(dashboard.IssuedInvoices);
        dashboard.CreateCreditNoteCommand.Execute(null);
        var dobropis = Assert.IsType<InvoiceEditorViewModel>(nav.CurrentView);
        // The correction reason is set before saving and must be stored on the credit note.
        dobropis.DuvodOpravy = "Vrácení zboží";
        await dobropis.SaveCommand.ExecuteAsync(null);
        Assert.Null(dobropis.ErrorMessage);

        using (var db = app.NewDb())
        {
            var f = db.FakturyVydane.Include(x => x.Polozky).Single(x => x.Id == id);
            // Editing keeps the number and the two lines; only the amounts change.
            Assert.Equal(("FV6", 399.99m, 75.00m, 474.99m, 2), (f.CisloFaktury, f.CenaCelBezDph, f.CenaCelDph, f.CenaCelSDph, f.Polozky.Count));
            var d = db.FakturyVydane.Single(x => x.PuvodniDokladId == id);
            // The credit note takes the next number and negates the original's gross and VAT. It
            // is linked back through PuvodniDokladId.
            Assert.Equal(("FV7", -474.99m, -75.00m, "Dobropis - opravný daňový doklad", "Vrácení zboží"),
                (d.CisloFaktury, d.CenaCelSDph, d.CenaCelDph, d.DokladTyp, d.DuvodOpravy));
        }
    }

    /// <summary>
    /// With no customer the editor asks for one. With a customer but no line it demands at least
    /// one line. In both cases nothing is saved.
    /// </summary>
    [Theory]
    [InlineData(false, true, "Vyberte odběratele.")]
    [InlineData(true, false, "Doklad musí mít alespoň jednu položku.")]
    public async Task Refuses_an_invoice_without_customer_or_lines(bool zakaznik, bool polozka, string hlaska)
    {
        using var app = new TestApp();
        var seed = Faktury.Seed(app);
        var ed = app.Get<InvoiceEditorViewModel>();
        await ed.InitializeAsync();
        if (zakaznik) ed.Zakaznik = seed.Zakaznik;
        if (polozka) ed.AddLineItemCommand.Execute(null);

        await ed.SaveCommand.ExecuteAsync(null);

        Assert.Equal(hlaska, ed.ErrorMessage);
        using var db = app.NewDb();
        Assert.Empty(db.FakturyVydane);
    }

    /// <summary>
    /// The message expected when a taxable document would exceed the free limit of 25 a year
    /// without a licence.
    /// </summary>
    private const string Limit = "Bezplatná verze umožňuje vystavit 25 faktur za rok. Pro další doklady aktivujte licenci.";

    [Theory]
    [InlineData(InvoiceEditorMode.Nova, false)]
    [InlineData(InvoiceEditorMode.Zalohova, true)]
    public async Task Without_licence_past_the_free_tier_refuses_taxable_invoices_not_advances(InvoiceEditorMode mode, bool ulozeno)
    {
        using var app = new TestApp();
        var (firma, zakaznik) = Faktury.Seed(app);
        // 25 issued invoices dated today use up the free allowance for the current year.
        var vydane = Enumerable.Range(1, 25).Select(i => new FakturaVydana
        {
            CisloFaktury = $"F{i}", FirmaInfoId = firma.Id, KodAdresare = zakaznik.Id, DatumVydani = DateTime.Today,
            Stav = StavFaktury.Nezaplaceno, Polozky = { new SkladZbozi { NazevZbozi = "Práce", MjMnozstvi = 1, MjCenaBez = 10 } }
        }).ToList();
        using (var db = app.NewDb())
        {
            db.AddRange(vydane);
            db.SaveChanges();
        }
        var ed = app.Get<InvoiceEditorViewModel>();
        (ed.Mode, ed.SourceInvoiceId) = (mode, vydane[0].Id);
        await ed.InitializeAsync();
        if (mode == InvoiceEditorMode.Nova)
        {
            ed.Zakaznik = zakaznik;
            ed.AddLineItemCommand.Execute(null);
        }

        await ed.SaveCommand.ExecuteAsync(null);

        using var check = app.NewDb();
        // The 26th taxable invoice is refused with Limit, while the advance is saved as a 26th
        // row.
        Assert.Equal(ulozeno ? 26 : 25, check.FakturyVydane.Count());
        Assert.Equal(ulozeno ? null : Limit, ed.ErrorMessage);
        if (!ulozeno) return;
        Assert.Equal("Zálohová faktura", check.FakturyVydane.OrderBy(f => f.Id).Last().DokladTyp);

        // Záloha upravená na řádný doklad by se začala počítat do limitu: odmítne se; úprava počítaného dokladu ne.
        var nav = app.Get<INavigationService>();
        // The highest Id is the advance just saved; vydane[1] is an invoice already counted in the
        // 25.
        foreach (var (id, odmitnuti) in new[] { (check.FakturyVydane.Max(f => f.Id), Limit), (vydane[1].Id, (string?)null) })
        {
            nav.NavigateTo<InvoiceEditorViewModel>(vm => (vm.Mode, vm.Typ, vm.SourceInvoiceId) = (InvoiceEditorMode.Nahled, InvoiceType.Vydana, id));
            var uprava = Assert.IsType<InvoiceEditorViewModel>(nav.CurrentView);
            // Clearing TypDokladu makes the document a regular one. That is refused for the
            // advance and allowed for the invoice already counted.
            uprava.TypDokladu = null;
            await uprava.SaveCommand.ExecuteAsync(null);
            Assert.Equal(odmitnuti, uprava.ErrorMessage);
        }
    }

    [Fact]
    public async Task A_new_invoice_follows_the_issue_date_and_the_chosen_company()
    {
        using var app = new TestApp();
        Faktury.Seed(app);
        using (var db = app.NewDb())
        {
            // The second company has prefix VF, counter 8 and default constant symbol 0308.
            db.Add(new FirmaInfo { Nazev = "Druhá s.r.o.", FakturaPred = "VF", FakturaCislo = 8, VychoziKs = "0308" });
            db.SaveChanges();
        }
        var ed = await Faktury.NovaFakturaAsync(app);

        ed.DatumVydani = new DateTime(2025, 1, 3);
        ed.VybranaFirma = ed.Firmy.Single(f => f.Nazev == "Druhá s.r.o.");
        // The test polls until the number reads VF9 (prefix plus counter + 1), since it is not set
        // synchronously when the company changes.
        await Servers.StandIn.Az(() => ed.CisloFaktury == "VF9" ? ed : null);
        // The due date lands 14 days after the chosen issue date, and the constant symbol comes
        // from the chosen company's default.
        Assert.Equal((new DateTime(2025, 1, 17), "0308"), (ed.DatumSplatnosti, ed.KonstantniSymbol));
        await ed.SaveCommand.ExecuteAsync(null);

        using var check = app.NewDb();
        var f = check.FakturyVydane.Single();
        // The stored invoice keeps the number, its digits as variable symbol, the constant symbol
        // and the due date shown in the editor.
        Assert.Equal(("VF9", "9", "0308", new DateTime(2025, 1, 17)), (f.CisloFaktury, f.VariabilniSymbol, f.KonstantniSymbol, f.DatumSplatnosti));
    }
}
