/*
 * Backs an address-book screen. It searches Adresar records one page at a time, edits a detached
 * copy in a form, can fill that copy from an ARES lookup by IČO, and deletes only entries that
 * have no invoices. Paging calls back into NacistStrankuAsync, so a new search and a page change
 * both end in the same load, which replaces Addresses and updates the pager. Save and cancel both
 * clear EditingAddress, IsEditing and the ARES status. Deleting takes two commands: DeleteAsync
 * checks invoices and shows the confirmation, then ConfirmDeleteAsync deletes SelectedAddress.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels.Base;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace GalmeRel.ViewModels;

public partial class AddressBookViewModel : ViewModelBase
{
    private readonly IAddressBookService _addressBookService;
    private readonly IInvoiceService _invoiceService;
    private readonly ISettingsService _settingsService;
    private readonly IAresLookupService _aresService;

    public PaginationViewModel Paging { get; }

    [ObservableProperty]
    private ObservableCollection<Adresar> _addresses = new();

    [ObservableProperty]
    private Adresar? _selectedAddress;

    [ObservableProperty]
    private string? _searchText;

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private Adresar? _editingAddress;

    [ObservableProperty]
    private bool _isDeleteConfirmVisible;

    [ObservableProperty]
    private bool _isAresLoading;

    [ObservableProperty]
    private string? _aresStatusMessage;

    [ObservableProperty]
    private bool _aresStatusIsError;

    public AddressBookViewModel(
        IAddressBookService addressBookService,
        IInvoiceService invoiceService,
        ISettingsService settingsService,
        IAresLookupService aresService)
    {
        _addressBookService = addressBookService;
        _invoiceService = invoiceService;
        _settingsService = settingsService;
        _aresService = aresService;

        // The pager gets the page loader as its callback and starts with 50 rows per page.
        // InitializeAsync then replaces that size with the value from settings.
        Paging = new PaginationViewModel(NacistStrankuAsync, 50);
    }

    public override async Task InitializeAsync()
    {
        var settings = await _settingsService.GetSettingsAsync();
        // Falls back to 50 when no settings are returned.
        Paging.PageSize = settings?.VychoziPocetZaznamu ?? 50;

        await SearchAsync();
    }

    /// <summary>Nové hledání začíná od první stránky; stránkování hledá dál na zvolené stránce.</summary>
    [RelayCommand]
    private Task SearchAsync()
    {
        Paging.ResetToFirstPage();
        return NacistStrankuAsync();
    }

    private async Task NacistStrankuAsync()
    {
        try
        {
            IsLoading = true;
            ErrorMessage = null;
            // Reads SearchText, CurrentPage and PageSize when the call runs. A reload after save
            // or delete therefore stays on the current page with the current filter.
            var result = await _addressBookService.SearchPagedAsync(SearchText, Paging.CurrentPage, Paging.PageSize);
            // Replaces the whole collection rather than editing it. If the search throws, the
            // previous list stays and only ErrorMessage is set.
            Addresses = new ObservableCollection<Adresar>(result.Items);
            Paging.UpdateFromResult(result);
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Chyba při vyhledávání: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Add()
    {
        EditingAddress = new Adresar();
        IsEditing = true;
    }

    [RelayCommand]
    private void Edit()
    {
        if (SelectedAddress == null)
        {
            ShowToast("Nejprve vyberte adresu ze seznamu.");
            return;
        }

        // Copies each property into a new Adresar, so form edits do not touch the list item until
        // they are saved. Cancel just discards the copy. Any Adresar property not listed here
        // starts at its default in the form.
        EditingAddress = new Adresar
        {
            Id = SelectedAddress.Id,
            Nazev = SelectedAddress.Nazev,
            Provozovna = SelectedAddress.Provozovna,
            Adresa = SelectedAddress.Adresa,
            Mesto = SelectedAddress.Mesto,
            Psc = SelectedAddress.Psc,
            Ico = SelectedAddress.Ico,
            Dic = SelectedAddress.Dic,
            Email = SelectedAddress.Email,
            Telefon = SelectedAddress.Telefon,
            Www = SelectedAddress.Www,
            Banka = SelectedAddress.Banka,
            CisloUctu = SelectedAddress.CisloUctu,
            KodBanky = SelectedAddress.KodBanky,
            Poznamka = SelectedAddress.Poznamka,
            Nazev2 = SelectedAddress.Nazev2,
            Adresa2 = SelectedAddress.Adresa2,
            Mesto2 = SelectedAddress.Mesto2,
            Psc2 = SelectedAddress.Psc2
        };
        IsEditing = true;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (EditingAddress == null) return;
        // Failed checks return without touching IsEditing, so the form stays open for correction.
        if (string.IsNullOrWhiteSpace(EditingAddress.Nazev))
        {
            ShowToast("Název je povinný.");
            return;
        }

        // Only the valid flag and the message are used; the middle value is discarded.
        var (valid, _, msg) = BankAccountValidator.Validate(EditingAddress.CisloUctu, EditingAddress.KodBanky);
        if (!valid)
        {
            ErrorMessage = $"Neplatné číslo účtu: {msg}";
            return;
        }

        try
        {
            IsLoading = true;
            ErrorMessage = null;

            // An Id of 0 marks a record that has not been saved yet, so it is created instead of
            // updated.
            if (EditingAddress.Id == 0)
            {
                await _addressBookService.CreateAsync(EditingAddress);
            }
            else
            {
                await _addressBookService.UpdateAsync(EditingAddress);
            }

            // Read after the create or update call, so it holds whatever Id the service left on
            // the object. It is captured here because EditingAddress is cleared on the next lines.
            var savedId = EditingAddress.Id;
            IsEditing = false;
            EditingAddress = null;
            // Jako při zrušení: další formulář neukáže výsledek tohoto hledání v ARES.
            AresStatusMessage = null;
            AresStatusIsError = false;
            await NacistStrankuAsync();

            // Po save + reload vyber zpět ten adresář, co jsme uložili.
            // Bez tohohle SelectedAddress = null → Edit ho pak nemůže načíst a hlásí
            // "Nejprve vyberte adresu" i když je adresář v seznamu.
            SelectedAddress = Addresses.FirstOrDefault(a => a.Id == savedId) ?? SelectedAddress;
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

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        EditingAddress = null;
        AresStatusMessage = null;
        AresStatusIsError = false;
    }

    /// <summary>
    /// Vytáhne údaje firmy z ARES podle IČO v rozpracovaném formu „Nová adresa".
    /// Údaje se přenesou do EditingAddress — uživatel zkontroluje + Save.
    /// </summary>
    [RelayCommand]
    private async Task NacistZAresAsync()
    {
        if (EditingAddress == null) return;
        // Ignores the command while a lookup is still running, so two lookups cannot write into
        // the form at once.
        if (IsAresLoading) return;

        // The trimmed IČO is sent to the lookup; the form field itself is left untrimmed.
        var ico = EditingAddress.Ico?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(ico))
        {
            AresStatusMessage = "Nejdřív vyplňte IČO.";
            AresStatusIsError = true;
            return;
        }

        IsAresLoading = true;
        AresStatusMessage = "Hledám v ARES…";
        AresStatusIsError = false;

        try
        {
            var (info, error) = await _aresService.LookupAsync(ico);
            if (info == null)
            {
                AresStatusMessage = error ?? "ARES lookup selhal.";
                AresStatusIsError = true;
                return;
            }

            // Overwrites fields of the form copy only. Nothing is stored until SaveAsync runs.
            GalmeRel.Core.Helpers.AresAddressApplier.Apply(info, EditingAddress);

            AresStatusMessage = info.JePlatceDph
                ? $"✓ {info.Nazev} — plátce DPH"
                : $"✓ {info.Nazev} — není plátce DPH";
            AresStatusIsError = false;

            // Refresh view: znovu nastavíme EditingAddress, aby se formulář překreslil.
            var refreshed = EditingAddress;
            // The generated setter skips assignments of an equal value, so assigning the same
            // instance again would raise no change notification. Going through null raises two.
            EditingAddress = null;
            EditingAddress = refreshed;
        }
        catch (Exception ex)
        {
            AresStatusMessage = $"Chyba: {ex.Message}";
            AresStatusIsError = true;
        }
        finally
        {
            // Runs after the error branch and the early return too, so a later lookup is never
            // blocked.
            IsAresLoading = false;
        }
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (SelectedAddress == null)
        {
            ShowToast("Nejprve vyberte adresu ze seznamu.");
            return;
        }

        try
        {
            // One filter on the address Id serves both queries, so issued and received invoices
            // both count against deletion.
            var filter = new InvoiceFilter { KodAdresare = SelectedAddress.Id };
            var issued = await _invoiceService.GetIssuedInvoicesAsync(filter);
            var received = await _invoiceService.GetReceivedInvoicesAsync(filter);
            var total = issued.Count + received.Count;

            // Nothing is deleted here. With one or more invoices the user only gets a toast; with
            // none the confirmation appears.
            if (total > 0)
            {
                ShowToast($"Nelze smazat — {SelectedAddress.Nazev} má {total} faktur.");
                return;
            }

            IsDeleteConfirmVisible = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Chyba při mazání: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        // Hides the dialog first, so it closes even when nothing is selected or the delete fails.
        IsDeleteConfirmVisible = false;
        if (SelectedAddress == null) return;

        try
        {
            IsLoading = true;
            ErrorMessage = null;
            await _addressBookService.DeleteAsync(SelectedAddress.Id);
            ShowToast($"Adresa {SelectedAddress.Nazev} byla smazána.");
            await NacistStrankuAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Chyba při mazání: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void CancelDelete()
    {
        // Only hides the dialog. The selection and the list stay as they are.
        IsDeleteConfirmVisible = false;
    }
}
