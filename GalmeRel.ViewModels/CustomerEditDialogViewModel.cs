/*
 * Backs a dialog for entering a new customer record. The save command checks the name and bank
 * account, then creates the record through the address book service and sets DialogResult on
 * success. A separate command fills the record from an ARES lookup by its trimmed Ico value. That
 * command reports progress and errors through its own loading flag and status message, not the
 * base class's.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels.Base;

namespace GalmeRel.ViewModels;

public partial class CustomerEditDialogViewModel : DialogViewModelBase
{
    private readonly IAddressBookService _addressBookService;
    private readonly IAresLookupService _aresService;

    [ObservableProperty]
    private Adresar _editingCustomer = new();

    [ObservableProperty]
    private bool _isAresLoading;

    [ObservableProperty]
    private string? _aresStatusMessage;

    [ObservableProperty]
    private bool _aresStatusIsError;

    public CustomerEditDialogViewModel(
        IAddressBookService addressBookService,
        IAresLookupService aresService)
    {
        _addressBookService = addressBookService;
        _aresService = aresService;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // A missing name only shows a toast and returns, while a bank check failure goes to
        // ErrorMessage, so the two problems surface in different places.
        if (string.IsNullOrWhiteSpace(EditingCustomer.Nazev))
        {
            ShowToast("Název je povinný.");
            return;
        }

        // Only the success flag and error text are used; the middle element of the result is
        // discarded.
        var (bankOk, _, bankError) = BankAccountValidator.Validate(EditingCustomer.CisloUctu, EditingCustomer.KodBanky);
        if (!bankOk)
        {
            ErrorMessage = $"Neplatné číslo účtu: {bankError}";
            return;
        }

        try
        {
            IsLoading = true;
            ErrorMessage = null;
            await _addressBookService.CreateAsync(EditingCustomer);
            // DialogResult is set only when CreateAsync finishes without throwing; an exception
            // leaves it unset and shows the message instead.
            DialogResult = true;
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
    private async Task NacistZAresAsync()
    {
        // Stops a second lookup from starting while one is still running.
        if (IsAresLoading) return;
        var ico = EditingCustomer.Ico?.Trim() ?? "";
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
            var (info, err) = await _aresService.LookupAsync(ico);
            if (info == null)
            {
                AresStatusMessage = err ?? "ARES lookup selhal.";
                AresStatusIsError = true;
                return;
            }

            // The EditingCustomer property is not reassigned here, so its generated setter raises
            // no change event.
            GalmeRel.Core.Helpers.AresAddressApplier.Apply(info, EditingCustomer);

            AresStatusMessage = info.JePlatceDph
                ? $"✓ {info.Nazev} — plátce DPH"
                : $"✓ {info.Nazev} — není plátce DPH";
            AresStatusIsError = false;
            // Notify property changed so the view re-reads EditingCustomer.
            OnPropertyChanged(nameof(EditingCustomer));
        }
        catch (Exception ex)
        {
            AresStatusMessage = $"Chyba: {ex.Message}";
            AresStatusIsError = true;
        }
        finally
        {
            // Cleared in finally so the guard above does not block later lookups after a failure
            // or early return.
            IsAresLoading = false;
        }
    }
}
