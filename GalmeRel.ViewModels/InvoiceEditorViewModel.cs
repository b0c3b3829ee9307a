/*
 * Edits an issued or received invoice and saves it back through IInvoiceService. InitializeAsync
 * loads settings, active VAT rates and companies. It then either copies a source invoice through
 * NacistZ, where Mode decides which fields are kept, or starts empty with the current company and,
 * for issued invoices, the paid advance invoices. Each line item raises PropertyChanged on
 * Vysledek, which makes PrepocitatSoucty refresh the totals that NazevDokladu depends on.
 * SaveAsync validates, checks the free-tier limit for issued invoices, creates or updates the
 * record and navigates to the dashboard tab for its kind.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Models;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

/// <summary>
/// Editor vystaveného nebo přijatého dokladu: nová faktura, úprava existující (Nahled), kopie,
/// zálohová faktura nebo dobropis z existující. Mode, Typ a SourceInvoiceId nastaví volající
/// přes INavigationService.NavigateTo(configure) před InitializeAsync.
/// </summary>
public partial class InvoiceEditorViewModel : ViewModelBase
{
    private readonly IInvoiceService _invoiceService;
    private readonly IAddressBookService _addressBookService;
    private readonly ICompanyService _companyService;
    private readonly ISettingsService _settingsService;
    private readonly IDocumentTitleService _titleService;
    private readonly ICnbRateService _cnbRateService;
    private readonly IOnlineLicenseService _licenseService;
    private readonly INavigationService _navigation;
    private readonly VatCalculator _vatCalculator;
    private readonly Func<CustomerEditDialogViewModel> _customerDialogFactory;

    /// <summary>
    /// Set by the caller before InitializeAsync; NacistZ reads Mode to decide what it takes from
    /// the source invoice.
    /// </summary>
    public InvoiceEditorMode Mode { get; set; }
    public InvoiceType Typ { get; set; }
    public int? SourceInvoiceId { get; set; }

    /// <summary>
    /// Switches every load and save step between the FakturaVydana and FakturaPrijata paths.
    /// </summary>
    public bool JeVydana => Typ == InvoiceType.Vydana;

    // Id upravovaného dokladu (jen Nahled), jinak se ukládá nový doklad.
    private int? _upravovanyId;
    /// <summary>
    /// Saved as PuvodniDokladId: the source invoice's Id for a credit note, or the stored value
    /// when an issued invoice is edited in Nahled.
    /// </summary>
    private int? _puvodniDokladId;
    /// <summary>
    /// New documents start as Nezaplaceno; Nahled replaces it with the stored state so that saving
    /// an edit keeps that state.
    /// </summary>
    private string? _stav = StavFaktury.Nezaplaceno;
    // Upravovaný doklad se už počítal do limitu bezplatné verze.
    private bool _pocitalSeDoLimitu;
    // Číslo nabídnuté z číselné řady; nezmění-li ho uživatel, přidělí se při uložení další volné.
    private string? _nabizeneCislo;
    /// <summary>
    /// Supplies due days, default unit and default VAT rate; replaced by the loaded settings at the
    /// start of InitializeAsync.
    /// </summary>
    private Nastaveni _nastaveni = new();

    public ObservableCollection<FirmaInfo> Firmy { get; } = new();
    public ObservableCollection<Adresar> NalezeniZakaznici { get; } = new();
    public ObservableCollection<DphSazba> SazbyDph { get; } = new();
    public ObservableCollection<InvoiceLineItemViewModel> LineItems { get; } = new();
    public ObservableCollection<InvoicePaymentTarget> Zalohy { get; } = new();
    public IReadOnlyList<Core.Models.KodPredmetuPlneni> KodyPredmetuPlneni => Core.Models.KodPredmetuPlneni.Vsechny;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NazevDokladu))]
    private FirmaInfo? _vybranaFirma;

    [ObservableProperty] private Adresar? _zakaznik;
    [ObservableProperty] private string? _hledanyZakaznik;
    [ObservableProperty] private CustomerEditDialogViewModel? _customerDialog;
    [ObservableProperty] private InvoicePaymentTarget? _vybranaZaloha;

    [ObservableProperty] private string _cisloFaktury = "";
    [ObservableProperty] private DateTime? _datumVydani = DateTime.Today;
    [ObservableProperty] private DateTime? _datumUzdp = DateTime.Today;
    [ObservableProperty] private DateTime? _datumSplatnosti;
    [ObservableProperty] private string? _text;
    [ObservableProperty] private PaymentMethod _platba = PaymentMethod.Prevodem;
    [ObservableProperty] private string? _variabilniSymbol;
    [ObservableProperty] private string? _konstantniSymbol;
    [ObservableProperty] private string? _specifickySymbol;
    [ObservableProperty] private string? _kodPredmetuPlneni;
    [ObservableProperty] private string? _duvodOpravy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NazevDokladu))]
    private string _menaKod = MenaPrepocet.Koruna;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NazevDokladu))]
    private decimal? _kurz;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NazevDokladu))]
    private bool _prenesenaDanPovinnost;

    /// <summary>Zvolený typ dokladu; null = podle DPH statusu firmy a částky.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NazevDokladu))]
    private DokladTyp? _typDokladu;

    [ObservableProperty] private decimal _cenaCelBezDph;
    [ObservableProperty] private decimal _cenaCelDph;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NazevDokladu))]
    private decimal _cenaCelSDph;

    /// <summary>
    /// Název dokladu; ukládá se do DokladTyp, kde ho čtou StavFaktury.JenZdanitelnaPlneni
    /// ("Zálohová faktura") a DphStavDokladu.PriVystaveni.
    /// </summary>
    public string NazevDokladu => _titleService.GetDocumentTitle(
        VybranaFirma?.DphStatus ?? DphStatus.NePlatceDph, TypDokladu, CenaCelSDph, PrenesenaDanPovinnost, MenaKod, Kurz);

    public InvoiceEditorViewModel(
        IInvoiceService invoiceService,
        IAddressBookService addressBookService,
        ICompanyService companyService,
        ISettingsService settingsService,
        IDocumentTitleService titleService,
        ICnbRateService cnbRateService,
        IOnlineLicenseService licenseService,
        INavigationService navigation,
        VatCalculator vatCalculator,
        Func<CustomerEditDialogViewModel> customerDialogFactory)
    {
        _invoiceService = invoiceService;
        _addressBookService = addressBookService;
        _companyService = companyService;
        _settingsService = settingsService;
        _titleService = titleService;
        _cnbRateService = cnbRateService;
        _licenseService = licenseService;
        _navigation = navigation;
        _vatCalculator = vatCalculator;
        _customerDialogFactory = customerDialogFactory;
    }

    public override async Task InitializeAsync()
    {
        try
        {
            // Setting IsLoading first also makes OnVybranaFirmaChanged return early, so choosing
            // the company below does not start a second number offer.
            IsLoading = true;
            ErrorMessage = null;
            _nastaveni = await _settingsService.GetSettingsAsync();
            // Default due date; OnDatumVydaniChanged recomputes it when the issue date changes,
            // and Nahled later overwrites it with the stored date.
            DatumSplatnosti = DateTime.Today.AddDays(_nastaveni.DnuSplatnosti);
            foreach (var s in (await _settingsService.GetVatRatesAsync()).Where(s => s.IsActive))
                SazbyDph.Add(s);
            foreach (var f in await _companyService.GetAllAsync())
                Firmy.Add(f);

            // Only Nova starts empty; the other modes take the content of the source invoice.
            if (Mode != InvoiceEditorMode.Nova && SourceInvoiceId is int id)
            {
                // A missing source invoice throws, and the catch below turns that into
                // ErrorMessage.
                if (JeVydana)
                    NacistZ(await _invoiceService.GetIssuedInvoiceByIdAsync(id)
                        ?? throw new InvalidOperationException("Doklad nebyl nalezen."));
                else
                    NacistZ(await _invoiceService.GetReceivedInvoiceByIdAsync(id)
                        ?? throw new InvalidOperationException("Doklad nebyl nalezen."));
            }
            else
            {
                // Empty document: preselect the current company, or none if it is not in Firmy.
                var aktualni = await _companyService.GetCurrentAsync();
                VybranaFirma = Firmy.FirstOrDefault(f => f.Id == aktualni?.Id);
                if (JeVydana)
                {
                    KonstantniSymbol = VybranaFirma?.VychoziKs;
                    // Advance invoices are loaded only here, for a new issued invoice, and only
                    // for the company selected at that moment.
                    await NacistZalohyAsync();
                }
            }

            // Every issued document not opened in Nahled gets a number from the series, including
            // copies, advance invoices and credit notes.
            if (JeVydana && _upravovanyId is null)
                await NabidnoutCisloAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Chyba při načítání dokladu: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void NacistZ(FakturaVydana f)
    {
        // If the stored company is no longer in Firmy, the selection becomes null.
        VybranaFirma = Firmy.FirstOrDefault(x => x.Id == f.FirmaInfoId);
        Zakaznik = f.Adresar;
        Text = f.Text;
        // A stored payment method that ZpusobPlatby.Precti cannot read falls back to Prevodem.
        Platba = ZpusobPlatby.Precti(f.Platba) ?? PaymentMethod.Prevodem;
        KonstantniSymbol = f.KonstantniSymbol;
        SpecifickySymbol = f.SpecifickySymbol;
        MenaKod = f.MenaKod;
        Kurz = f.Kurz;
        PrenesenaDanPovinnost = f.PrenesenaDanPovinnost;
        KodPredmetuPlneni = f.KodPredmetuPlneni;
        // Items are rebuilt in Id order; PridatPolozku hooks the totals recalculation before each
        // item's values are loaded.
        foreach (var p in f.Polozky.OrderBy(p => p.Id))
            PridatPolozku().NacistZ(p);
        // Must run after the items are loaded, because TypZNazvu recomputes the totals and
        // compares the stored name with NazevDokladu.
        TypDokladu = TypZNazvu(f.DokladTyp);

        // Only Nahled keeps the Id, number, dates, state and VS; the other modes produce a new
        // document with fresh dates and number.
        if (Mode == InvoiceEditorMode.Nahled)
        {
            _upravovanyId = f.Id;
            _stav = f.Stav;
            _puvodniDokladId = f.PuvodniDokladId;
            // Remembered so that saving an edit checks the free-tier limit only when the invoice
            // starts to count.
            _pocitalSeDoLimitu = PocitaSeDoLimitu(f);
            DuvodOpravy = f.DuvodOpravy;
            CisloFaktury = f.CisloFaktury;
            DatumVydani = f.DatumVydani;
            DatumUzdp = f.DatumUzdp;
            DatumSplatnosti = f.DatumSplatnosti;
            VariabilniSymbol = f.VariabilniSymbol;
        }
        else if (Mode == InvoiceEditorMode.Zalohova)
        {
            // Set after TypZNazvu, so the copy is always saved as an advance invoice whatever its
            // source was.
            TypDokladu = DokladTyp.ZalohovaFaktura;
        }
        else if (Mode == InvoiceEditorMode.Dobropis)
        {
            // Dobropis vrací plnění původní faktury: stejné položky se záporným množstvím.
            _puvodniDokladId = f.Id;
            TypDokladu = DokladTyp.DobropisDanovyDoklad;
            // Example: a source item with quantity 3 enters the credit note with quantity -3; each
            // change also triggers PrepocitatSoucty.
            foreach (var p in LineItems)
                p.MjMnozstvi = -p.MjMnozstvi;
        }
    }

    /// <summary>
    /// Same as the issued variant, but without original-document, correction or free-tier handling;
    /// modes other than Nahled only copy the content.
    /// </summary>
    private void NacistZ(FakturaPrijata f)
    {
        VybranaFirma = Firmy.FirstOrDefault(x => x.Id == f.FirmaInfoId);
        Zakaznik = f.Adresar;
        Text = f.Text;
        Platba = ZpusobPlatby.Precti(f.Platba) ?? PaymentMethod.Prevodem;
        KonstantniSymbol = f.KonstantniSymbol;
        SpecifickySymbol = f.SpecifickySymbol;
        MenaKod = f.MenaKod;
        Kurz = f.Kurz;
        PrenesenaDanPovinnost = f.PrenesenaDanPovinnost;
        KodPredmetuPlneni = f.KodPredmetuPlneni;
        foreach (var p in f.Polozky.OrderBy(p => p.Id))
            PridatPolozku().NacistZ(p);
        TypDokladu = TypZNazvu(f.DokladTyp);

        if (Mode == InvoiceEditorMode.Nahled)
        {
            _upravovanyId = f.Id;
            _stav = f.Stav;
            CisloFaktury = f.CisloFaktury;
            DatumVydani = f.DatumVydani;
            DatumUzdp = f.DatumUzdp;
            DatumSplatnosti = f.DatumSplatnosti;
            VariabilniSymbol = f.VariabilniSymbol;
        }
    }

    /// <summary>
    /// Uložený název zpět na zvolený typ dokladu; název, který vychází automaticky, typ nenastaví.
    /// </summary>
    private DokladTyp? TypZNazvu(string? nazev)
    {
        // Totals must be current first, because NazevDokladu depends on CenaCelSDph.
        PrepocitatSoucty();
        // No stored name, or a name equal to the automatic title, leaves TypDokladu null, so the
        // title keeps following the company status and amount.
        if (nazev is null || nazev == NazevDokladu) return null;
        var status = VybranaFirma?.DphStatus ?? DphStatus.NePlatceDph;
        // The cast to nullable makes a failed match return null instead of the enum's default
        // value; titles are compared for amount 0 and no reverse charge.
        return Enum.GetValues<DokladTyp>().Cast<DokladTyp?>()
            .FirstOrDefault(t => _titleService.GetDocumentTitle(status, t, 0, false) == nazev);
    }

    /// <summary>Variabilní symbol odvozený z čísla faktury jde s číslem, dokud ho nikdo nezmění.</summary>
    partial void OnCisloFakturyChanged(string? oldValue, string newValue)
    {
        // Example: if the VS equals the one derived from the old number, the new number replaces
        // it; a VS the user typed differs and is kept.
        if (string.IsNullOrEmpty(VariabilniSymbol) || VariabilniSymbol == InvoiceNumberGenerator.VariabilniSymbolZCisla(oldValue ?? ""))
            VariabilniSymbol = InvoiceNumberGenerator.VariabilniSymbolZCisla(newValue);
    }

    /// <summary>Splatnost jde s datem vystavení: datum vystavení + dny splatnosti z nastavení.</summary>
    partial void OnDatumVydaniChanged(DateTime? value)
    {
        // Example: with DnuSplatnosti 14, the due date becomes 14 days after the new issue date;
        // clearing the issue date leaves the due date unchanged.
        if (value is { } datum) DatumSplatnosti = datum.AddDays(_nastaveni.DnuSplatnosti);
    }

    /// <summary>Nový vydaný doklad nabízí číslo a konstantní symbol zvolené firmy, jako při otevření editoru.</summary>
    partial void OnVybranaFirmaChanged(FirmaInfo? value)
    {
        // Skipped for received invoices, for edits and while loading, because InitializeAsync sets
        // the number and symbol itself in those cases.
        if (!JeVydana || _upravovanyId is not null || IsLoading) return;
        KonstantniSymbol = value?.VychoziKs;
        // Not awaited; CisloFaktury updates when the peek completes.
        _ = NabidnoutCisloAsync();
    }

    private async Task NabidnoutCisloAsync() =>
        _nabizeneCislo = CisloFaktury = await _invoiceService.PeekNextInvoiceNumberAsync(VybranaFirma?.Id);

    private InvoiceLineItemViewModel PridatPolozku()
    {
        // New items take the unit and the Dph1 rate from settings; NacistZ may overwrite both
        // afterwards.
        var polozka = new InvoiceLineItemViewModel(_vatCalculator)
        {
            MjTyp = _nastaveni.MernaJednotka,
            DphPr = _nastaveni.Dph1
        };
        // Only Vysledek changes matter here, and the item raises them for quantity, price and rate
        // changes.
        polozka.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(InvoiceLineItemViewModel.Vysledek)) PrepocitatSoucty();
        };
        LineItems.Add(polozka);
        return polozka;
    }

    private void PrepocitatSoucty()
    {
        // Sums the per-item results; these totals feed NazevDokladu and the saved document.
        var (bez, dph, s) = _vatCalculator.SumLineItems(
            LineItems.Select(p => (p.Vysledek.TotalNet, p.Vysledek.TotalVat, p.Vysledek.TotalGross)));
        CenaCelBezDph = bez;
        CenaCelDph = dph;
        CenaCelSDph = s;
    }

    [RelayCommand]
    private void AddLineItem() => PridatPolozku();

    [RelayCommand]
    private void RemoveLineItem(InvoiceLineItemViewModel? polozka)
    {
        // Totals are recomputed only if the item was actually in the list.
        if (polozka != null && LineItems.Remove(polozka)) PrepocitatSoucty();
    }

    [RelayCommand]
    private async Task SearchCustomerAsync()
    {
        NalezeniZakaznici.Clear();
        // Empty search text is passed as an empty string, not null.
        foreach (var a in await _addressBookService.SearchAsync(HledanyZakaznik ?? ""))
            NalezeniZakaznici.Add(a);
    }

    /// <summary>Nový kontakt v překryvném dialogu; po uložení se stane zákazníkem dokladu.</summary>
    [RelayCommand]
    private void NewCustomer()
    {
        var dialog = _customerDialogFactory();
        // Reacts only once DialogResult becomes non-null: true makes the edited contact the
        // customer, and any result closes the dialog.
        dialog.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(DialogViewModelBase.DialogResult) || dialog.DialogResult is null) return;
            if (dialog.DialogResult == true) Zakaznik = dialog.EditingCustomer;
            CustomerDialog = null;
        };
        CustomerDialog = dialog;
    }

    [RelayCommand]
    private async Task LoadRateAsync()
    {
        // For a currency that is not foreign, the rate is cleared and no lookup is made.
        if (!MenaPrepocet.JeCiziMena(MenaKod))
        {
            Kurz = null;
            return;
        }
        // Looks up the trimmed, upper-cased code for the taxable supply date, or today if that
        // date is unset; on failure the service's message goes to ErrorMessage and Kurz stays
        // unchanged.
        var (kurz, chyba) = await _cnbRateService.GetRateAsync(MenaKod.Trim().ToUpperInvariant(), DatumUzdp ?? DateTime.Today);
        if (kurz is null) ErrorMessage = chyba;
        else Kurz = kurz.KcZaJednotku;
    }

    /// <summary>Zaplacené zálohové faktury pro combo „Vystavit fakturu dle zálohy".</summary>
    private async Task NacistZalohyAsync()
    {
        foreach (var z in await _invoiceService.GetIssuedInvoicesAsync(new InvoiceFilter { FirmaInfoId = VybranaFirma?.Id }))
        {
            // Only advance invoices with a positive paid amount are offered.
            if (z.DokladTyp != StavFaktury.ZalohovaFaktura || z.CelkemZaplaceno <= 0) continue;
            Zalohy.Add(new InvoicePaymentTarget
            {
                InvoiceId = z.Id,
                IsIssued = true,
                Label = $"{z.CisloFaktury} – {z.Adresar?.Nazev} ({z.CelkemZaplaceno:N2} {z.MenaKod})",
                RemainingAmount = z.ZbyvaZaplatit
            });
        }
    }

    /// <summary>Daňový doklad k přijaté platbě: převezme odběratele a položky vybrané zálohy.</summary>
    [RelayCommand]
    private async Task IssueFromAdvanceAsync()
    {
        if (VybranaZaloha is null) return;
        // If the advance no longer exists, nothing changes.
        var zaloha = await _invoiceService.GetIssuedInvoiceByIdAsync(VybranaZaloha.InvoiceId);
        if (zaloha is null) return;
        // Clears the items first, because NacistZ appends the advance's items instead of replacing
        // them.
        LineItems.Clear();
        NacistZ(zaloha);
        // Resets to the automatic title, so the result is not saved as another advance invoice.
        TypDokladu = null;
        Text = $"Daňový doklad k přijaté platbě zálohy č. {zaloha.CisloFaktury}";
    }

    /// <summary>
    /// Bezplatná verze: bez platné licence nelze vystavit víc zdanitelných faktur za rok než
    /// FreeTierLimit. Vrací hlášku odmítnutí, nebo null.
    /// </summary>
    internal static async Task<string?> OdmitnutiBezplatneVerzeAsync(IOnlineLicenseService licence)
    {
        // A valid license always passes; otherwise the count must stay below FreeTierLimit.
        // Example: with limit 10, a count of 9 allows one more invoice, and a count of 10 refuses.
        if (await licence.HasValidLicenseAsync()
            || await licence.GetIssuedInvoiceCountThisYearAsync() < licence.FreeTierLimit)
            return null;
        return $"Bezplatná verze umožňuje vystavit {licence.FreeTierLimit} faktur za rok. Pro další doklady aktivujte licenci.";
    }

    /// <summary>Počítá se do limitu jako v IOnlineLicenseService.GetIssuedInvoiceCountThisYearAsync: zdanitelné plnění vystavené letos.</summary>
    private static bool PocitaSeDoLimitu(FakturaVydana f) =>
        StavFaktury.JeZdanitelnePlneni(f.Stav ?? "", f.DokladTyp) && f.DatumVydani >= new DateTime(DateTime.Today.Year, 1, 1);

    [RelayCommand]
    private async Task SaveAsync()
    {
        // These checks return before IsLoading is set, so nothing needs resetting.
        if (Zakaznik is null)
        {
            ErrorMessage = JeVydana ? "Vyberte odběratele." : "Vyberte dodavatele.";
            return;
        }
        if (LineItems.Count == 0)
        {
            ErrorMessage = "Doklad musí mít alespoň jednu položku.";
            return;
        }

        try
        {
            IsLoading = true;
            ErrorMessage = null;
            // A refused issued invoice returns false and stays in the editor; the finally block
            // still resets IsLoading.
            if (!JeVydana) await UlozitPrijatouAsync();
            else if (!await UlozitVydanouAsync()) return;
            // Opens dashboard tab 0 after an issued invoice and tab 1 after a received one.
            _navigation.NavigateTo<DashboardViewModel>(vm => vm.SelectedTabIndex = JeVydana ? 0 : 1);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Chyba při ukládání: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task<bool> UlozitVydanouAsync()
    {
        var f = new FakturaVydana
        {
            Id = _upravovanyId ?? 0,
            CisloFaktury = CisloFaktury.Trim(),
            DatumVydani = DatumVydani,
            DatumUzdp = DatumUzdp,
            DatumSplatnosti = DatumSplatnosti,
            FirmaInfoId = VybranaFirma?.Id,
            UctujeFy = VybranaFirma?.Nazev,
            KodAdresare = Zakaznik!.Id,
            Text = Text,
            Stav = _stav,
            Platba = Platba.Text(),
            DokladTyp = NazevDokladu,
            CenaCelBezDph = CenaCelBezDph,
            CenaCelDph = CenaCelDph,
            CenaCelSDph = CenaCelSDph,
            MenaKod = MenaKod,
            Kurz = Kurz,
            PrenesenaDanPovinnost = PrenesenaDanPovinnost,
            KodPredmetuPlneni = KodPredmetuPlneni,
            KonstantniSymbol = KonstantniSymbol,
            VariabilniSymbol = VariabilniSymbol,
            SpecifickySymbol = SpecifickySymbol,
            PuvodniDokladId = _puvodniDokladId,
            DuvodOpravy = DuvodOpravy,
            Polozky = LineItems.Select(p => p.NaSkladZbozi()).ToList()
        };

        // Doklady, které se do limitu nepočítají (zálohové, zrušené), bezplatná verze neomezuje;
        // úpravu jen tehdy, když se jí doklad začne do limitu počítat.
        if ((_upravovanyId is null ? StavFaktury.JeZdanitelnePlneni(f.Stav ?? "", f.DokladTyp) : !_pocitalSeDoLimitu && PocitaSeDoLimitu(f))
            && await OdmitnutiBezplatneVerzeAsync(_licenseService) is { } odmitnuti)
        {
            // The refusal message is shown and nothing is saved.
            ErrorMessage = odmitnuti;
            return false;
        }

        // An edit keeps its number, so only new documents go through number assignment below.
        if (_upravovanyId is not null)
        {
            await _invoiceService.UpdateIssuedInvoiceAsync(f);
            return true;
        }

        // If the offered number is unchanged, the service assigns the next free number at save
        // time; a number the user typed is saved as entered.
        if (f.CisloFaktury == _nabizeneCislo)
            await _invoiceService.CreateIssuedInvoiceWithNextNumberAsync(f);
        else
            await _invoiceService.CreateIssuedInvoiceAsync(f);
        return true;
    }

    private async Task UlozitPrijatouAsync()
    {
        // Same mapping as for issued invoices, without the original document, correction reason or
        // free-tier check.
        var f = new FakturaPrijata
        {
            Id = _upravovanyId ?? 0,
            CisloFaktury = CisloFaktury.Trim(),
            DatumVydani = DatumVydani,
            DatumUzdp = DatumUzdp,
            DatumSplatnosti = DatumSplatnosti,
            FirmaInfoId = VybranaFirma?.Id,
            UctujeFy = VybranaFirma?.Nazev,
            KodAdresare = Zakaznik!.Id,
            Text = Text,
            Stav = _stav,
            Platba = Platba.Text(),
            DokladTyp = NazevDokladu,
            CenaCelBezDph = CenaCelBezDph,
            CenaCelDph = CenaCelDph,
            CenaCelSDph = CenaCelSDph,
            MenaKod = MenaKod,
            Kurz = Kurz,
            PrenesenaDanPovinnost = PrenesenaDanPovinnost,
            KodPredmetuPlneni = KodPredmetuPlneni,
            KonstantniSymbol = KonstantniSymbol,
            VariabilniSymbol = VariabilniSymbol,
            SpecifickySymbol = SpecifickySymbol,
            Polozky = LineItems.Select(p => p.NaSkladZboziPrijata()).ToList()
        };

        // Only Nahled sets _upravovanyId, so every other mode creates a new received invoice.
        if (_upravovanyId is not null)
            await _invoiceService.UpdateReceivedInvoiceAsync(f);
        else
            await _invoiceService.CreateReceivedInvoiceAsync(f);
    }

    [RelayCommand]
    private void GoBack() => _navigation.GoBack();
}
