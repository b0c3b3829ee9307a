/*
 * Checks the invoice preview opened from the dashboard: title, customer, VAT recap per rate and
 * the QR payment image. A Qr double, registered as a singleton, wraps the program's QrCodeService
 * and records the text it was asked to encode. The test can then compare both the payment string
 * and the PNG bytes.
 */
using GalmeRel.App.Services;
using GalmeRel.Core.Models;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace GalmeRel.Tests.ViewModels.Faktury;

public class InvoicePreviewViewModelTests
{
    /// <summary>The program's QR service, keeping the payment string it encoded.</summary>
    private sealed class Qr : IQrCodeService
    {
        public string? Text;
        /// <summary>
        /// Text is assigned inside the argument list, so the string is recorded and encoded in one
        /// call.
        /// </summary>
        public byte[]? GenerateQrPng(string text, int pixelsPerModule = 10) => new QrCodeService().GenerateQrPng(Text = text, pixelsPerModule);
    }

    [Fact]
    public async Task Shows_a_saved_invoice_with_its_title_vat_recap_and_qr_payment_code()
    {
        var qr = new Qr();
        using var app = new TestApp(s => s.AddSingleton<IQrCodeService>(qr));
        Faktury.Seed(app);
        await (await Faktury.NovaFakturaAsync(app)).SaveCommand.ExecuteAsync(null);
        var dashboard = Assert.IsType<DashboardViewModel>(app.Get<INavigationService>().CurrentView);
        dashboard.SelectedIssuedInvoice = Assert.Single(dashboard.IssuedInvoices);

        dashboard.PreviewInvoiceCommand.Execute(null);
        var vm = Assert.IsType<InvoicePreviewViewModel>(app.Get<INavigationService>().CurrentView);

        Assert.Equal(("FV6", "Zákazník a.s.", "Zjednodušený daňový doklad"), (vm.CisloFaktury, vm.Customer?.Nazev, vm.DocumentTitle));
        Assert.True(vm.ShowVatRecap);
        // One recap row per rate, matching the two line totals of the saved invoice: 21% on 200
        // and 12% on 99.99.
        Assert.Equal([new RadekRekapitulaceDph(21, 200m, 42m, 242m, null), new RadekRekapitulaceDph(12, 99.99m, 12m, 111.99m, null)],
            vm.VatRecap);
        Assert.Equal("SPD*1.0*ACC:CZ6508000000192000145399*AM:353.99*CC:CZK*X-VS:6*MSG:Faktura FV6", qr.Text);
        // The check relies on QrCodeService giving the same bytes for the same text, so the
        // preview must show the service's output unchanged.
        Assert.Equal(new QrCodeService().GenerateQrPng(qr.Text), vm.QrPng);
    }
}
