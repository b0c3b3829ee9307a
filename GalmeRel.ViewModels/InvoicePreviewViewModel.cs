/*
 * Loads one issued or received invoice into bindable properties for a printable preview page.
 * InitializeAsync reads IsIssued to pick the loader and InvoiceId to find the document, so both
 * must be set before it runs. Any failure, including a missing invoice, ends up in ErrorMessage.
 * The issued path derives the title, the tax-document state, VAT recap visibility, the legal
 * texts, a QR payment image and the EET records. The received path copies its items into
 * SkladZbozi and sets only the title and recap, leaving the legal texts, QR image and EET list
 * unset. The commands resend one EET record, open the editor in preview mode, or go back.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalmeRel.Core.Eet;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Models;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

/// <summary>
/// Jeden doklad jako strana A4 pro tisk a PDF (tisk a PDF dělá InvoicePreviewView): firma
/// s logem, podpisem a razítkem, zákazník, položky, název a zákonné texty, rekapitulace DPH,
/// QR platba a záznamy EET. InvoiceId a IsIssued nastaví volající před InitializeAsync.
/// </summary>
public partial class InvoicePreviewViewModel : ViewModelBase
{
    private readonly IInvoiceService _invoiceService;
    private readonly IDocumentTitleService _titleService;
    private readonly ISpaydService _spaydService;
    private readonly IQrCodeService _qrCodeService;
    private readonly IEetService _eetService;
    private readonly INavigationService _navigation;

    /// <summary>
    /// Names an issued or received invoice depending on IsIssued. It is read by both loaders,
    /// NacistEetAsync and EditInvoice.
    /// </summary>
    public int InvoiceId { get; set; }
    /// <summary>
    /// Picks the service call in InitializeAsync and the InvoiceType that EditInvoice passes to the
    /// editor.
    /// </summary>
    public bool IsIssued { get; set; }

    [ObservableProperty]
    private string? _cisloFaktury;

    [ObservableProperty]
    private Adresar? _customer;

    [ObservableProperty] private FirmaInfo? _company;

    /// <summary>FakturaVydana nebo FakturaPrijata; obě mají stejně pojmenované údaje hlavičky.</summary>
    [ObservableProperty] private object? _invoice;

    /// <summary>
    /// Received items are converted to SkladZbozi so that one item template and
    /// RekapitulaceDph.Sestav serve both kinds of document.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<SkladZbozi> _items = [];
    [ObservableProperty] private string? _documentTitle;
    [ObservableProperty] private IReadOnlyList<RadekRekapitulaceDph> _vatRecap = [];
    [ObservableProperty] private bool _showVatRecap;
    [ObservableProperty] private bool _isTaxDocument;
    [ObservableProperty] private string? _legalRegistrationText;
    [ObservableProperty] private string? _reverseChargeText;
    [ObservableProperty] private string? _nonVatPayerText;
    [ObservableProperty] private string? _correctionText;
    [ObservableProperty] private byte[]? _qrPng;

    /// <summary>
    /// Filled only on the issued path. ResendEetAsync clears and refills it.
    /// </summary>
    public ObservableCollection<EetTrzbaZaznam> EetZaznamy { get; } = new();

    public InvoicePreviewViewModel(
        IInvoiceService invoiceService,
        IDocumentTitleService titleService,
        ISpaydService spaydService,
        IQrCodeService qrCodeService,
        IEetService eetService,
        INavigationService navigation)
    {
        _invoiceService = invoiceService;
        _titleService = titleService;
        _spaydService = spaydService;
        _qrCodeService = qrCodeService;
        _eetService = eetService;
        _navigation = navigation;
    }

    public override async Task InitializeAsync()
    {
        try
        {
            IsLoading = true;
            // Cleared so that a message from an earlier failed load does not stay on screen after
            // a successful reload.
            ErrorMessage = null;
            if (IsIssued) await NacistVydanouAsync();
            else await NacistPrijatouAsync();
        }
        catch (Exception ex)
        {
            // A missing invoice arrives here as the InvalidOperationException thrown by the
            // loaders, so the view shows this message instead of an empty page.
            ErrorMessage = $"Chyba při načítání dokladu: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task NacistVydanouAsync()
    {
        // A null result is turned into an exception so that the shared catch in InitializeAsync
        // reports it.
        var f = await _invoiceService.GetIssuedInvoiceByIdAsync(InvoiceId)
            ?? throw new InvalidOperationException("Doklad nebyl nalezen.");
        var firma = f.FirmaInfo;
        Invoice = f;
        Company = firma;
        Customer = f.Adresar;
        CisloFaktury = f.CisloFaktury;
        // Sorted by Id so the printed order does not depend on the order in which the service
        // returns the collection.
        Items = f.Polozky.OrderBy(p => p.Id).ToList();

        // An invoice without a company profile is treated as coming from a non-VAT payer for both
        // the title and the tax state.
        var status = firma?.DphStatus ?? DphStatus.NePlatceDph;
        // A stored DokladTyp always wins. Only when it is null is the title derived from the VAT
        // status, the total with VAT, reverse charge, the currency and the exchange rate.
        DocumentTitle = f.DokladTyp
            ?? _titleService.GetDocumentTitle(status, null, f.CenaCelSDph, f.PrenesenaDanPovinnost, f.MenaKod, f.Kurz);
        // A single state value is built from the title, from whether any VAT was charged
        // (CenaCelDph != 0), from reverse charge, from the taxable-supply date, from the VAT
        // status and from the registration date. IsTaxDocument, ShowVatRecap and NonVatPayerText
        // all come from it, so they cannot disagree.
        var stav = DphStavDokladu.PriVystaveni(DocumentTitle, f.CenaCelDph != 0, f.PrenesenaDanPovinnost,
            f.DatumUzdp, status, firma?.DatumRegistraceDph);
        IsTaxDocument = _titleService.IsTaxDocument(stav);
        ShowVatRecap = RekapitulaceDph.PatriNaDoklad(stav, f.PrenesenaDanPovinnost);
        // The recap is always built. ShowVatRecap alone decides whether the page shows it.
        VatRecap = RekapitulaceDph.Sestav(Items, f.MenaKod, f.Kurz);
        // Without a company profile there is no subject type or register entry, so the text stays
        // null.
        LegalRegistrationText = firma is null ? null
            : _titleService.GetLegalRegistrationText(firma.SubjektTyp, firma.Rejstrik, firma.SpisovaZnacka);
        ReverseChargeText = _titleService.GetReverseChargeText(f.PrenesenaDanPovinnost);
        NonVatPayerText = _titleService.GetNonVatPayerDisclaimer(stav);
        // For a document with no original, PuvodniDoklad is null and the service receives null for
        // the number and the date.
        CorrectionText = _titleService.GetCorrectionText(f.PuvodniDoklad?.CisloFaktury, f.PuvodniDoklad?.DatumUzdp, f.DuvodOpravy);

        // QR platba na zbývající částku; zaplacený doklad nebo firma bez účtu QR kód nemá.
        var spayd = firma is null ? null : _spaydService.GenerateSpaydFromAccount(firma.Ucet, firma.KodBanky,
            firma.Iban, f.ZbyvaZaplatit, f.VariabilniSymbol, f.KonstantniSymbol, $"Faktura {f.CisloFaktury}", f.MenaKod);
        // A null QrPng lets the view leave out the QR image.
        QrPng = spayd is null ? null : _qrCodeService.GenerateQrPng(spayd);

        // Only issued invoices load EET records.
        await NacistEetAsync();
    }

    private async Task NacistPrijatouAsync()
    {
        var f = await _invoiceService.GetReceivedInvoiceByIdAsync(InvoiceId)
            ?? throw new InvalidOperationException("Doklad nebyl nalezen.");
        Invoice = f;
        Company = f.FirmaInfo;
        Customer = f.Adresar;
        CisloFaktury = f.CisloFaktury;
        // Only the fields listed here are copied. All other SkladZbozi fields keep their default
        // values.
        Items = f.Polozky.OrderBy(p => p.Id).Select(p => new SkladZbozi
        {
            NazevZbozi = p.NazevZbozi, Kategorie = p.Kategorie, MjTyp = p.MjTyp, MjMnozstvi = p.MjMnozstvi,
            MjCenaBez = p.MjCenaBez, MjCenaDph = p.MjCenaDph, MjCenaS = p.MjCenaS, DphPr = p.DphPr,
            CelkemBez = p.CelkemBez, CelkemDph = p.CelkemDph, CelkemS = p.CelkemS
        }).ToList();
        // The title is taken only from the stored DokladTyp and may therefore be null.
        DocumentTitle = f.DokladTyp;
        // For received invoices the recap is shown whenever the total VAT is non-zero. For
        // example, CenaCelDph 0 hides it, with no status logic involved.
        ShowVatRecap = f.CenaCelDph != 0;
        VatRecap = RekapitulaceDph.Sestav(Items, f.MenaKod, f.Kurz);
    }

    private async Task NacistEetAsync()
    {
        EetZaznamy.Clear();
        foreach (var z in await _eetService.GetZaznamyDokladuAsync(InvoiceId))
            EetZaznamy.Add(z);
    }

    [RelayCommand]
    private async Task ResendEetAsync(EetTrzbaZaznam? zaznam)
    {
        // A null command parameter is ignored.
        if (zaznam is null) return;
        try
        {
            IsLoading = true;
            // The list is reloaded whatever the result, so the shown state matches the service.
            // The toast appears only when a result was returned.
            var vysledek = await _eetService.OdeslatZnovuAsync(zaznam.Id);
            await NacistEetAsync();
            if (vysledek != null) ShowToast($"EET: {EetFronta.PopisStavu(vysledek.Stav)}");
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Chyba při odesílání EET: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void EditInvoice() => _navigation.NavigateTo<InvoiceEditorViewModel>(vm =>
    {
        // Opens the editor in preview mode, with the type and source invoice taken from this
        // preview.
        vm.Mode = InvoiceEditorMode.Nahled;
        vm.Typ = IsIssued ? InvoiceType.Vydana : InvoiceType.Prijata;
        vm.SourceInvoiceId = InvoiceId;
    });

    [RelayCommand]
    private void GoBack() => _navigation.GoBack();
}
