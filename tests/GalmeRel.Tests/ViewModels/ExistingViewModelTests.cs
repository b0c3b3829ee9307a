/*
 * Tests for several view models: audit log paging, user management, the VAT control statement,
 * invoice XML export, the address book with its ARES lookup, documentation and the welcome wizard.
 * Each test builds its own TestApp and seeds rows through a short-lived context from app.NewDb()
 * or through services. It then runs commands and checks both view-model properties and what
 * reached the database, the audit log or disk. The helpers seed a company, remove the database
 * file, and give each XML export its own path under TestData.Dir. Every test belongs to the
 * Servers.Servery collection, so xUnit never runs it in parallel with other tests of that
 * collection.
 */
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels;
using Microsoft.Data.Sqlite;

namespace GalmeRel.Tests.ViewModels;

/// <summary>The jobs of the view models that came with the first commit; ARES is the stand-in server's.</summary>
[Collection(nameof(Servers.Servery))]
public class ExistingViewModelTests
{
    /// <summary>
    /// Saves one FirmaInfo in its own context and returns the Id that SaveChanges filled in, so
    /// callers can link invoices to it or tell companies apart.
    /// </summary>
    private static int Firma(TestApp app, string nazev, DphStatus dph, string? dic = null)
    {
        using var db = app.NewDb();
        var f = new FirmaInfo { Nazev = nazev, DphStatus = dph, Dic = dic };
        db.FirmaInfo.Add(f);
        db.SaveChanges();
        return f.Id;
    }

    /// <summary>The database file is gone (e.g. a disconnected drive); SQLite opens an empty one in its place.</summary>
    private static void DatabazeNedostupna(TestApp app)
    {
        // Pooled SQLite connections can keep the file open, so they are cleared first; otherwise
        // File.Delete could fail on a file still in use.
        SqliteConnection.ClearAllPools();
        File.Delete(app.DbPath);
    }

    /// <summary>
    /// A GUID in "N" format (32 hex digits, no hyphens) gives every export its own file, so no test
    /// reads another test's output.
    /// </summary>
    private static string XmlPath() => Path.Combine(TestData.Dir, $"{Guid.NewGuid():N}.xml");

    [Fact]
    public async Task Audit_log_pages_by_the_saved_page_size_and_filters()
    {
        using var app = new TestApp();
        var audit = app.Get<IAuditService>();
        // 30 entries at 25 per page give 2 pages: 25 rows on the first and 5 on the second.
        for (var i = 0; i < 30; i++)
            await audit.LogAsync("Test", "Oblast", $"záznam {i}");
        var settings = app.Get<ISettingsService>();
        var n = await settings.GetSettingsAsync();
        // The page size is saved before the view model initializes, which is where the test
        // expects it to be picked up.
        n.VychoziPocetZaznamu = 25;
        await settings.UpdateSettingsAsync(n);

        var vm = app.Get<AuditLogViewModel>();
        await vm.InitializeAsync();
        Assert.Equal((25, 30, 2), (vm.Logs.Count, vm.TotalCount, vm.Paging.TotalPages));

        await vm.Paging.NextPageCommand.ExecuteAsync(null);
        // "záznam 7" matches only entry 7: entries run from 0 to 29, so none of the others
        // contains that text. The search runs from page 2, and the test checks that it restarts on
        // page 1.
        vm.SearchText = "záznam 7";
        await vm.LoadLogsCommand.ExecuteAsync(null);
        Assert.Equal(("záznam 7", 1), (Assert.Single(vm.Logs).Popis, vm.Paging.CurrentPage));

        // Clearing the filters brings back all 30 entries, so page 2 again holds the remaining 5.
        await vm.ClearFiltersCommand.ExecuteAsync(null);
        await vm.Paging.NextPageCommand.ExecuteAsync(null);
        Assert.Equal((5, 2), (vm.Logs.Count, vm.Paging.CurrentPage));
    }

    [Fact]
    public async Task Users_are_created_edited_reset_and_deactivated()
    {
        using var app = new TestApp();
        var auth = app.Get<IAuthService>();
        var vm = app.Get<UserManagementViewModel>();
        await vm.InitializeAsync();

        // The first save uses a five-character password, which is refused and leaves the form in
        // editing. The eight-character password then saves, and the role left unchosen comes out
        // as Ucetni.
        vm.AddUserCommand.Execute(null);
        (vm.EditJmeno, vm.EditLogin, vm.EditPassword) = ("Eva", "eva", "12345");
        await vm.SaveUserCommand.ExecuteAsync(null);
        Assert.True(vm.IsEditing);
        vm.EditPassword = "tajne123";
        await vm.SaveUserCommand.ExecuteAsync(null);
        Assert.Equal(UserRole.Ucetni, Assert.Single(vm.Users).Role);

        vm.SelectedUser = vm.Users[0];
        vm.EditUserCommand.Execute(null);
        vm.EditRole = UserRole.Admin;
        await vm.SaveUserCommand.ExecuteAsync(null);
        // The role is read back through IAuthService rather than the view model, so the check
        // covers what was stored.
        Assert.Equal(UserRole.Admin, (await auth.GetAllUsersAsync()).Single().Role);

        vm.OpenResetPasswordCommand.Execute(null);
        vm.NewPassword = "nove-heslo";
        await vm.ConfirmResetPasswordCommand.ExecuteAsync(null);
        // A successful login with the new password shows the reset was persisted for the selected
        // user.
        Assert.NotNull((await auth.LoginAsync("eva", "nove-heslo")).User);

        await vm.DeactivateUserCommand.ExecuteAsync(null);
        // After deactivation even the correct password fails, and LoginAsync reports the
        // deactivation in Error instead of returning a user.
        Assert.Equal("Účet je deaktivován.", (await auth.LoginAsync("eva", "nove-heslo")).Error);

        // Without its database, reset and deactivation report the error instead of throwing.
        DatabazeNedostupna(app);
        await vm.ConfirmResetPasswordCommand.ExecuteAsync(null);
        Assert.StartsWith("Chyba: ", vm.ToastMessage);
        // Clearing the toast makes sure the next StartsWith checks a message from the
        // deactivation, not the leftover one from the reset.
        vm.ToastMessage = null;
        await vm.DeactivateUserCommand.ExecuteAsync(null);
        Assert.StartsWith("Chyba: ", vm.ToastMessage);
    }

    [Fact]
    public async Task Vat_control_statement_prefers_a_payer_warns_of_missing_data_and_exports_xml()
    {
        using var app = new TestApp();
        // The non-payer is added first, so picking the payer shows a preference for PlatceDph, not
        // just the first company in the list.
        Firma(app, "A neplátce", DphStatus.NePlatceDph);
        Firma(app, "B plátce", DphStatus.PlatceDph);
        var vm = app.Get<VatControlStatementViewModel>();
        await vm.InitializeAsync();
        Assert.Equal("B plátce", vm.VybranaFirma!.Nazev);

        // The seeded companies carry only a name and a VAT status, so the preview must report
        // warnings, one of them tagged [CHYBI_FINANCNI_URAD].
        await vm.NactiNahledCommand.ExecuteAsync(null);
        Assert.True(vm.MaVarovani);
        Assert.Contains(vm.VarovaniSeznam, w => w.StartsWith("[CHYBI_FINANCNI_URAD]"));

        // A selection changed after the preview does not rename or re-attribute the exported preview.
        var (rok, mesic) = (vm.VybranyRok, vm.VybranyMesic);
        // mesic % 12 + 1 always yields a different month and wraps December to January, e.g. 5 → 6
        // and 12 → 1.
        vm.VybranyMesic = mesic % 12 + 1;
        vm.VybranaFirma = vm.DostupneFirmy.Single(f => f.Nazev == "A neplátce");
        var path = XmlPath();
        // The save stub hands out the path only for the file name built from the previewed year
        // and the two-digit month (3 → "03"). For any other name it returns null, and reading the
        // file would then fail the test.
        vm.SaveXmlFileAction = name => name == $"KH_DPH_{rok}-{mesic:D2}.xml" ? path : null;
        await vm.ExportujXmlCommand.ExecuteAsync(null);
        Assert.Contains("<DPHKH1", File.ReadAllText(path));
        // Exactly one audit entry must exist. Its area is "KH DPH", it names the previewed payer
        // rather than the company selected later, and its text holds the previewed month and year
        // in MM/yyyy form.
        var zaznam = (await app.Get<IAuditService>().GetLogsAsync()).Single();
        Assert.Equal(("KH DPH", "B plátce"), (zaznam.Oblast, zaznam.Firma));
        Assert.Contains($"{mesic:D2}/{rok}", zaznam.Popis);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Pohoda_export_writes_the_ranges_invoices_and_logs_it_unless_cancelled(bool save)
    {
        using var app = new TestApp();
        var firmaId = Firma(app, "Alfa", DphStatus.PlatceDph);
        using (var db = app.NewDb())
        {
            // The invoice is dated today, which the test relies on the view model's starting range
            // to include.
            db.FakturyVydane.Add(new FakturaVydana { CisloFaktury = "FV2026001", FirmaInfoId = firmaId, DatumVydani = DateTime.Today });
            db.SaveChanges();
        }
        var vm = app.Get<PohodaExportViewModel>();
        await vm.InitializeAsync();
        var path = XmlPath();
        // An empty string from the save stub acts as a cancelled dialog: no file is written and no
        // audit entry is made.
        vm.SaveXmlFileAction = _ => save ? path : "";

        await vm.ExportujCommand.ExecuteAsync(null);

        Assert.Equal(save, File.Exists(path));
        if (save) Assert.Contains("FV2026001", File.ReadAllText(path));
        Assert.Equal(save ? 1 : 0, (await app.Get<IAuditService>().GetLogsAsync()).Count);
    }

    [Fact]
    public async Task Address_book_fills_from_ares_checks_the_account_and_deletes_only_without_invoices()
    {
        using var app = new TestApp();
        var vm = app.Get<AddressBookViewModel>();
        await vm.InitializeAsync();

        vm.AddCommand.Execute(null);
        // The address is still new and unsaved; the ARES lookup fills its name and a DIČ made of
        // "CZ" followed by the IČO.
        vm.EditingAddress!.Ico = "27182819";
        await vm.NacistZAresCommand.ExecuteAsync(null);
        Assert.Equal(("Eulerova truhlárna s.r.o.", "CZ27182819"), (vm.EditingAddress!.Nazev, vm.EditingAddress.Dic));
        (vm.EditingAddress.CisloUctu, vm.EditingAddress.KodBanky) = ("19-2000145398", "0800");
        // The account number as first entered is refused by the account check, so the form stays
        // in editing. Changing its last digit makes the second save succeed.
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.True(vm.IsEditing);
        vm.EditingAddress.CisloUctu = "19-2000145399";
        await vm.SaveCommand.ExecuteAsync(null);
        var adresa = Assert.Single(vm.Addresses);
        // After a successful save the single stored address is also the selected one, which the
        // delete command below acts on.
        Assert.Same(adresa, vm.SelectedAddress);

        var faktura = new FakturaVydana { CisloFaktury = "1", KodAdresare = adresa.Id };
        using (var db = app.NewDb())
        {
            db.FakturyVydane.Add(faktura);
            db.SaveChanges();
        }
        // An invoice points at the address through KodAdresare, so deleting is blocked before the
        // confirmation is even shown. Once the invoice is deleted, the two-step delete (Delete,
        // then ConfirmDelete) goes through.
        await vm.DeleteCommand.ExecuteAsync(null);
        Assert.False(vm.IsDeleteConfirmVisible);
        await app.Get<IInvoiceService>().DeleteIssuedInvoiceAsync(faktura.Id);
        await vm.DeleteCommand.ExecuteAsync(null);
        await vm.ConfirmDeleteCommand.ExecuteAsync(null);
        Assert.Empty(vm.Addresses);

        // Hledání spuštěné na druhé stránce začíná od první.
        using (var db = app.NewDb())
        {
            db.Adresar.AddRange(new Adresar { Nazev = "Brno a.s." }, new Adresar { Nazev = "Praha a.s." });
            db.SaveChanges();
        }
        // With one row per page, page 2 holds the second address. The lowercase search "brno"
        // still finds "Brno a.s.", so matching ignores case, and the page returns to 1.
        await vm.Paging.ChangePageSizeCommand.ExecuteAsync(1);
        await vm.Paging.NextPageCommand.ExecuteAsync(null);
        vm.SearchText = "brno";
        await vm.SearchCommand.ExecuteAsync(null);
        Assert.Equal(("Brno a.s.", 1), (Assert.Single(vm.Addresses).Nazev, vm.Paging.CurrentPage));

        // Without its database, the delete check reports the error instead of throwing.
        vm.SelectedAddress = vm.Addresses[0];
        // The selected address no longer exists in the empty database that replaces the file; the
        // delete check must still end in an ErrorMessage rather than an exception.
        DatabazeNedostupna(app);
        await vm.DeleteCommand.ExecuteAsync(null);
        Assert.StartsWith("Chyba při mazání", vm.ErrorMessage);
    }

    [Fact]
    public void Documentation_finds_the_manual_the_build_copies_beside_the_program()
    {
        using var app = new TestApp();
        // The main view model's command must navigate to a DocumentationViewModel. That view model
        // must find an existing HTML file (the "<html" check ignores case) with no load error.
        app.Get<MainViewModel>().OpenDocumentationCommand.Execute(null);
        var vm = Assert.IsType<DocumentationViewModel>(app.Get<INavigationService>().CurrentView);
        Assert.True(vm.DocumentExists);
        Assert.Null(vm.LoadError);
        Assert.Contains("<html", File.ReadAllText(vm.DocumentPath), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The first row looks its company up in ARES and must end as a VAT-paying Sro with
    /// double-entry accounting. The second row has no IČO, gets a typed name and the
    /// identified-person flag, and must end as an Osvc keeping tax records with
    /// IdentifikovanaOsoba.
    /// </summary>
    [Theory]
    [InlineData("27182819", false, SubjektTyp.Sro, ZpusobUcetnictvi.PodvojneUcetnictvi, DphStatus.PlatceDph)]
    [InlineData("", true, SubjektTyp.Osvc, ZpusobUcetnictvi.DanovaEvidence, DphStatus.IdentifikovanaOsoba)]
    public async Task Welcome_wizard_creates_the_first_company(string ico, bool identifikovana, SubjektTyp typ, ZpusobUcetnictvi ucetnictvi, DphStatus dph)
    {
        using var app = new TestApp();
        var vm = app.Get<WelcomeWizardViewModel>();
        var finished = 0;
        // Counting the calls proves the finish callback runs exactly once.
        vm.OnFinishedAction = () => finished++;
        vm.Ico = ico;
        if (ico != "") await vm.LookupAresCommand.ExecuteAsync(null);
        else vm.Nazev = "Jan Novák";
        vm.JeIdentifikovanaOsoba = identifikovana;

        await vm.FinishCommand.ExecuteAsync(null);

        Assert.Equal(1, finished);
        var firma = Assert.Single(await app.Get<ICompanyService>().GetAllAsync());
        Assert.Equal((typ, ucetnictvi, dph), (firma.SubjektTyp, firma.ZpusobUcetnictvi, firma.DphStatus));
        // The VAT registration date is set to today only for a VAT payer and stays null for every
        // other status.
        Assert.Equal(dph == DphStatus.PlatceDph ? DateTime.Today : null, firma.DatumRegistraceDph);
    }
}
