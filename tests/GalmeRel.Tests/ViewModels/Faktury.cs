using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using GalmeRel.ViewModels;

namespace GalmeRel.Tests.ViewModels.Faktury;

static class Faktury
{
    /// <summary>A VAT payer with series FV (last number 5) and a bank account, and one customer.</summary>
    public static (FirmaInfo Firma, Adresar Zakaznik) Seed(TestApp app)
    {
        using var db = app.NewDb();
        var firma = new FirmaInfo
        {
            Nazev = "Galme s.r.o.", DphStatus = DphStatus.PlatceDph, FakturaPred = "FV", FakturaCislo = 5,
            Ucet = "19-2000145399", KodBanky = "0800"
        };
        var zakaznik = new Adresar { Nazev = "Zákazník a.s." };
        db.AddRange(firma, zakaznik);
        db.SaveChanges();
        return (firma, zakaznik);
    }

    /// <summary>
    /// The editor opened by the dashboard's "new issued invoice", with the customer found and two
    /// lines: 2 × 100 at the default 21 % and 3 × 33.33 at 12 %.
    /// </summary>
    public static async Task<InvoiceEditorViewModel> NovaFakturaAsync(TestApp app)
    {
        app.Get<DashboardViewModel>().NewIssuedInvoiceCommand.Execute(null);
        var ed = Assert.IsType<InvoiceEditorViewModel>(app.Get<INavigationService>().CurrentView);
        ed.HledanyZakaznik = "zakaz";
        await ed.SearchCustomerCommand.ExecuteAsync(null);
        ed.Zakaznik = Assert.Single(ed.NalezeniZakaznici);
        ed.AddLineItemCommand.Execute(null);
        ed.AddLineItemCommand.Execute(null);
        (ed.LineItems[0].NazevZbozi, ed.LineItems[0].MjMnozstvi, ed.LineItems[0].MjCenaBez) = ("Práce", 2, 100);
        (ed.LineItems[1].NazevZbozi, ed.LineItems[1].MjMnozstvi, ed.LineItems[1].MjCenaBez, ed.LineItems[1].DphPr) =
            ("Materiál", 3, 33.33m, 12);
        return ed;
    }
}
