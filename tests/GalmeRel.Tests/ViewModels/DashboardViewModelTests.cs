/*
 * Checks DashboardViewModel's invoice lists against rows seeded through Faktury.Seed and NewDb. It
 * covers company filtering, paging by the stored default page size, the EET state text, and the
 * copy, cancel and delete commands on a selected issued invoice.
 */
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels;

namespace GalmeRel.Tests.ViewModels.Faktury;

public class DashboardViewModelTests
{
    [Fact]
    public async Task Lists_a_company_s_issued_and_received_invoices_page_by_page_with_their_eet_state()
    {
        using var app = new TestApp();
        var (firma, zakaznik) = Faktury.Seed(app);
        using (var db = app.NewDb())
        {
            // A default page size of 2 makes the company's three issued invoices span two pages.
            db.Nastaveni.Single().VychoziPocetZaznamu = 2;
            var jina = new FirmaInfo { Nazev = "Jiná firma" };
            var vydane = Enumerable.Range(1, 3).Select(i => new FakturaVydana
            {
                CisloFaktury = $"FV{i}", FirmaInfoId = firma.Id, KodAdresare = zakaznik.Id, DatumVydani = DateTime.Today.AddDays(-i)
            }).ToList();
            db.AddRange(vydane);
            // J1 and D2 belong to another company, so they count only while no company filter is
            // set; J1 is why the unfiltered issued total is 4.
            db.AddRange(new FakturaVydana { CisloFaktury = "J1", FirmaInfo = jina, DatumVydani = DateTime.Today },
                new FakturaPrijata { CisloFaktury = "D1", FirmaInfoId = firma.Id, KodAdresare = zakaznik.Id },
                new FakturaPrijata { CisloFaktury = "D2", FirmaInfo = jina });
            db.SaveChanges();
            // The EET row is added after the first save because it needs the invoice Id that save
            // assigns.
            db.EetTrzby.Add(new EetTrzbaZaznam { FirmaInfoId = firma.Id, FakturaVydanaId = vydane[0].Id, Stav = EetStav.Evidovano });
            db.SaveChanges();
        }
        var vm = app.Get<DashboardViewModel>();
        await vm.InitializeAsync();
        Assert.Equal(4, vm.IssuedPaging.TotalCount);

        vm.FilterFirma = vm.Firmy.Single(f => f.Id == firma.Id);
        await vm.SearchCommand.ExecuteAsync(null);

        // Issue dates are today minus 1, 2 and 3 days, so the expected FV1, FV2 order shows the
        // newest first.
        Assert.Equal(["FV1", "FV2"], vm.IssuedInvoices.Select(f => f.CisloFaktury));
        Assert.Equal(("EET ✓", "Zákazník a.s."), (vm.IssuedInvoices[0].EetStavText, vm.IssuedInvoices[0].Adresar?.Nazev));
        Assert.Equal((3, 2), (vm.IssuedPaging.TotalCount, vm.IssuedPaging.TotalPages));
        await vm.IssuedPaging.NextPageCommand.ExecuteAsync(null);
        Assert.Equal("FV3", Assert.Single(vm.IssuedInvoices).CisloFaktury);
        Assert.Equal("D1", Assert.Single(vm.ReceivedInvoices).CisloFaktury);
    }

    [Fact]
    public async Task Copies_cancels_and_deletes_the_selected_issued_invoice()
    {
        using var app = new TestApp();
        var (firma, zakaznik) = Faktury.Seed(app);
        using (var db = app.NewDb())
        {
            db.Add(new FakturaVydana
            {
                CisloFaktury = "FV1", FirmaInfoId = firma.Id, KodAdresare = zakaznik.Id, DatumVydani = DateTime.Today,
                Stav = StavFaktury.Nezaplaceno, Polozky = { new SkladZbozi { NazevZbozi = "Práce", MjMnozstvi = 1 } },
                VariabilniSymbol = "1", KonstantniSymbol = "0308", DokladTyp = "Faktura"
            });
            db.SaveChanges();
        }
        var vm = app.Get<DashboardViewModel>();
        await vm.InitializeAsync();
        // Vyber both selects and returns the invoice, so every later call also proves the row is
        // still listed after the previous command.
        FakturaVydana Vyber(string cislo) => vm.SelectedIssuedInvoice = vm.IssuedInvoices.Single(f => f.CisloFaktury == cislo);

        Vyber("FV1");
        await vm.CopyInvoiceCommand.ExecuteAsync(null);
        // The copy gets the next number, FV6 here. Its variable symbol follows that number, while
        // the constant symbol and document type are copied.
        Assert.Equal(["FV1", "FV6"], vm.IssuedInvoices.Select(f => f.CisloFaktury).Order());
        Assert.Single(Vyber("FV6").Polozky);
        using (var db = app.NewDb())
        {
            var k = db.FakturyVydane.Single(f => f.CisloFaktury == "FV6");
            Assert.Equal(("6", "0308", "Faktura"), (k.VariabilniSymbol, k.KonstantniSymbol, k.DokladTyp));
        }

        Vyber("FV1");
        await vm.CancelInvoiceCommand.ExecuteAsync(null);
        Assert.Equal(StavFaktury.Zruseno, Vyber("FV1").Stav);

        // Deleting takes two steps: the command only shows the confirmation, and
        // ConfirmDeleteCommand removes the cancelled FV1 without an error.
        vm.DeleteInvoiceCommand.Execute(null);
        Assert.True(vm.IsDeleteConfirmVisible);
        await vm.ConfirmDeleteCommand.ExecuteAsync(null);
        Assert.Equal("FV6", Assert.Single(vm.IssuedInvoices).CisloFaktury);
        Assert.Null(vm.ErrorMessage);
    }
}
