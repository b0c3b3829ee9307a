/*
 * Tests the payment dialog and the payment overview. Partial and full payments move an invoice
 * between states, and deleting or editing a payment restates it. A zero amount is refused. The
 * overview computes remainders and filters unpaid and overdue invoices. Seed writes invoices and
 * payments directly through a context, Open builds a dialog from the container's factory and
 * initializes it, and Confirm records a payment. Invoice states are read back from fresh contexts,
 * so the checks see what the services stored.
 */
using GalmeRel.Core.Entities;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels;

namespace GalmeRel.Tests.ViewModels;

public class PaymentTests
{
    /// <summary>Stores an invoice (issued or received) with optional payments; returns its Id.</summary>
    internal static int Seed(TestApp app, bool issued, decimal net, decimal vat, DateTime date,
        int? firma = null, string? stav = StavFaktury.Nezaplaceno, DateTime? splatnost = null,
        string mena = "CZK", decimal? kurz = null, params decimal[] platby)
    {
        using var db = app.NewDb();
        // "F" plus the first 9 hex digits of a GUID keeps numbers distinct between rows seeded in
        // one test.
        var cislo = $"F{Guid.NewGuid():N}"[..10];
        if (issued)
        {
            var f = new FakturaVydana { CisloFaktury = cislo, DatumVydani = date, DatumSplatnosti = splatnost, FirmaInfoId = firma,
                Stav = stav, CenaCelBezDph = net, CenaCelDph = vat, CenaCelSDph = net + vat, MenaKod = mena, Kurz = kurz };
            // Each payment is dated with the invoice date and attached through Platby, so one
            // SaveChanges stores both.
            foreach (var p in platby) f.Platby.Add(new FakturaVydanaPlatba { Zaplaceno = p, DatumZaplaceni = date });
            db.FakturyVydane.Add(f);
            db.SaveChanges();
            return f.Id;
        }
        var r = new FakturaPrijata { CisloFaktury = cislo, DatumVydani = date, DatumSplatnosti = splatnost, FirmaInfoId = firma,
            Stav = stav, CenaCelBezDph = net, CenaCelDph = vat, CenaCelSDph = net + vat, MenaKod = mena, Kurz = kurz };
        foreach (var p in platby) r.Platby.Add(new FakturaPrijataPlatba { Zaplaceno = p, DatumZaplaceni = date });
        db.FakturyPrijate.Add(r);
        db.SaveChanges();
        return r.Id;
    }

    static string? Stav(TestApp app, int id, bool issued)
    {
        using var db = app.NewDb();
        return issued ? db.FakturyVydane.Find(id)!.Stav : db.FakturyPrijate.Find(id)!.Stav;
    }

    static async Task<PaymentDialogViewModel> Open(TestApp app, int id, bool issued)
    {
        // The container gives a factory, so every call yields a new dialog for the chosen invoice.
        var dlg = app.Get<Func<PaymentDialogViewModel>>()();
        dlg.InvoiceId = id;
        dlg.IsIssued = issued;
        await dlg.InitializeAsync();
        return dlg;
    }

    static async Task Confirm(PaymentDialogViewModel dlg)
    {
        dlg.ConfirmCommand.Execute(null);
        // Execute only starts the recording, so its ExecutionTask is awaited before anything is
        // checked.
        await dlg.RecordPaymentCommand.ExecutionTask!;
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Part_payment_then_rest_pays_the_invoice_and_deleting_one_reopens_it(bool issued)
    {
        using var app = new TestApp();
        var id = Seed(app, issued, 1000m, 210m, DateTime.Today);

        var dlg = await Open(app, id, issued);
        // The amount starts at the whole outstanding sum, 1000 + 210 = 1210.
        Assert.Equal(1210m, dlg.Amount);
        dlg.Amount = 400m;
        await Confirm(dlg);
        Assert.True(dlg.DialogResult);
        Assert.Equal(StavFaktury.CastecneZaplaceno, Stav(app, id, issued));

        dlg = await Open(app, id, issued);
        // After 400 is paid the dialog offers the rest, 1210 − 400 = 810.
        Assert.Equal(810m, dlg.Amount);
        await Confirm(dlg);
        Assert.Equal(StavFaktury.Zaplaceno, Stav(app, id, issued));

        dlg = await Open(app, id, issued);
        Assert.Equal(2, dlg.Payments.Count);
        Assert.Equal(0m, dlg.ZbyvaZaplatit);
        dlg.SelectedPayment = dlg.Payments.Single(p => p.Zaplaceno == 810m);
        // Deleting the 810 payment leaves 400 paid, so the invoice is partly paid again and the
        // amount resets to 810. DialogResult stays null because deleting doesn't close the dialog.
        await dlg.DeletePaymentCommand.ExecuteAsync(null);
        Assert.Equal(StavFaktury.CastecneZaplaceno, Stav(app, id, issued));
        Assert.Equal(810m, dlg.Amount);
        Assert.Null(dlg.DialogResult);
    }

    [Fact]
    public async Task Zero_amount_is_refused_and_an_edited_payment_restates_the_invoice()
    {
        using var app = new TestApp();
        // A 500 invoice with 200 already paid.
        var id = Seed(app, true, 500m, 0m, DateTime.Today, platby: 200m);

        var dlg = await Open(app, id, true);
        dlg.Amount = 0m;
        await Confirm(dlg);
        Assert.Null(dlg.DialogResult);
        Assert.NotNull(dlg.ErrorMessage);
        // The refused zero amount leaves the paid total at 200.
        Assert.Equal(200m, await app.Get<IPaymentService>().GetTotalPaidAsync(id, true));

        dlg.SelectedPayment = dlg.Payments.Single();
        dlg.EditPaymentCommand.Execute(null);
        Assert.Equal(200m, dlg.Amount);
        dlg.Amount = 500m;
        // Editing replaces the payment's amount rather than adding another: the total becomes 500,
        // not 700, so the invoice reads as paid.
        await Confirm(dlg);
        Assert.True(dlg.DialogResult);
        Assert.Equal(500m, await app.Get<IPaymentService>().GetTotalPaidAsync(id, true));
        Assert.Equal(StavFaktury.Zaplaceno, Stav(app, id, true));
    }

    [Fact]
    public async Task Overview_shows_the_rest_filters_unpaid_and_overdue_and_opens_the_payment_dialog()
    {
        using var app = new TestApp();
        var today = DateTime.Today;
        // Five invoices are seeded: an overdue one with 400 of 1000 paid, a paid one past due, an
        // unpaid one due in 14 days, a cancelled one past due, and a received one of 900.
        var overdue = Seed(app, true, 1000m, 0m, today.AddDays(-30), splatnost: today.AddDays(-1),
            stav: StavFaktury.CastecneZaplaceno, platby: 400m);
        Seed(app, true, 500m, 0m, today, splatnost: today.AddDays(-1), stav: StavFaktury.Zaplaceno, platby: 500m);
        Seed(app, true, 300m, 0m, today, splatnost: today.AddDays(14));
        Seed(app, true, 700m, 0m, today, splatnost: today.AddDays(-1), stav: StavFaktury.Zruseno);
        Seed(app, false, 900m, 0m, today);

        var vm = app.Get<PaymentOverviewViewModel>();
        await vm.InitializeAsync();
        // Four of the five rows are listed without a filter.
        Assert.Equal(4, vm.Invoices.Count);
        var row = vm.Invoices.Single(r => r.InvoiceId == overdue);
        // The row's remainder is 1000 − 400 = 600.
        Assert.Equal((400m, 600m), (row.Zaplaceno, row.Zbyva));

        vm.Filtr = PaymentOverviewViewModel.FiltrNezaplacene;
        // Setting Filtr starts LoadCommand, so its ExecutionTask is awaited before the rows are
        // read.
        await vm.LoadCommand.ExecutionTask!;
        // Sorting in descending order makes the check independent of the listing order: remainders
        // 600 and 300.
        Assert.Equal([600m, 300m], vm.Invoices.Select(r => r.Zbyva).Order().Reverse());
        vm.Filtr = PaymentOverviewViewModel.FiltrPoSplatnosti;
        await vm.LoadCommand.ExecutionTask!;
        // The due-date filter keeps only the overdue open invoice, leaving out the paid and
        // cancelled ones that are also past due.
        Assert.Equal(overdue, vm.Invoices.Single().InvoiceId);

        vm.SelectedInvoice = vm.Invoices.Single();
        await vm.LoadPaymentsCommand.ExecutionTask!;
        Assert.Equal(400m, vm.Payments.Single().Zaplaceno);
        // The dialog opens for the selected issued invoice, prefilled with its rest of 600.
        await vm.OpenPaymentDialogCommand.ExecuteAsync(null);
        var dlg = vm.PaymentDialog!;
        Assert.Equal((overdue, true, 600m), (dlg.InvoiceId, dlg.IsIssued, dlg.Amount));
        await Confirm(dlg);
        await vm.LoadCommand.ExecutionTask!;
        Assert.Null(vm.PaymentDialog);
        // Paying the rest closes the dialog, and after the reload no overdue open invoice remains.
        Assert.Empty(vm.Invoices);
    }
}
