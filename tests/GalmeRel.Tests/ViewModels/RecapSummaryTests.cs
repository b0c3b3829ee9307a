/*
 * Seeds two companies and invoices on both sides, then loads the recap and summary view models for
 * March 2025 and company f1, checking that both report the same issued totals. Only invoices of
 * the chosen company dated within the period are counted, and cancelled ones are listed but left
 * out of the totals.
 */
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels;
using static GalmeRel.Tests.ViewModels.PaymentTests;

namespace GalmeRel.Tests.ViewModels;

public class RecapSummaryTests
{
    [Fact]
    public async Task Recap_and_summary_total_a_month_of_one_company()
    {
        using var app = new TestApp();
        int f1, f2;
        using (var db = app.NewDb())
        {
            var a = new FirmaInfo { Nazev = "Alfa" };
            var b = new FirmaInfo { Nazev = "Beta" };
            db.FirmaInfo.AddRange(a, b);
            db.SaveChanges();
            (f1, f2) = (a.Id, b.Id);
        }
        var mar = new DateTime(2025, 3, 1);
        // A true second argument to Seed puts an invoice among the issued ones summed in Vydane,
        // and false puts it among the received ones in Prijate.
        Seed(app, true, 100m, 21m, mar.AddDays(4), f1, StavFaktury.Zaplaceno, platby: 121m);
        // Dated 31 March at 14:00, this invoice still counts, so the end date covers the whole
        // day.
        Seed(app, true, 200m, 42m, mar.AddDays(30).AddHours(14), f1);
        Seed(app, true, 50m, 0m, mar.AddDays(10), f1, StavFaktury.Zruseno);
        // The April invoice and the one of company f2 must be left out of every total.
        Seed(app, true, 999m, 0m, mar.AddMonths(1), f1);
        Seed(app, true, 999m, 0m, mar.AddDays(10), f2);
        Seed(app, false, 1000m, 210m, mar.AddDays(2), f1);
        Seed(app, false, 40m, 0m, mar.AddDays(3), f1, mena: "EUR", kurz: 25m, platby: 10m);

        var recap = app.Get<InvoiceRecapViewModel>();
        var summary = app.Get<InvoiceSummaryViewModel>();
        // Both view models expose the same member names, so one dynamic loop drives them.
        foreach (var vm in new dynamic[] { recap, summary })
        {
            await vm.InitializeAsync();
            // Before any change, the period starts on the first of the current month.
            Assert.Equal(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), (DateTime)vm.DatumOd);
            vm.VybraneObdobi = TimePeriod.Vlastni;
            vm.DatumOd = mar;
            vm.DatumDo = new DateTime(2025, 3, 31);
            vm.VybranaFirma = ((IEnumerable<FirmaInfo>)vm.DostupneFirmy).Single(f => f.Id == f1);
            await vm.LoadCommand.ExecuteAsync(null);
        }

        // Two issued invoices: base 100+200=300, VAT 21+42=63, total 363, paid 121, left 242,
        // while the cancelled 50 is not counted.
        var vydane = new SouhrnDokladu(2, 300m, 63m, 363m, 121m, 242m);
        Assert.Equal(vydane, recap.Vydane);
        // The EUR invoice is converted at rate 25: base 1000+40×25=2000, paid 10×25=250, so
        // 2210−250=1960 remains.
        Assert.Equal(new SouhrnDokladu(2, 2000m, 210m, 2210m, 250m, 1960m), recap.Prijate);
        Assert.Equal(vydane, summary.Celkem);
        // The row list keeps the cancelled invoice that the totals leave out.
        Assert.Equal([121m, 50m, 242m], summary.Invoices.Select(r => r.Celkem));
    }
}
