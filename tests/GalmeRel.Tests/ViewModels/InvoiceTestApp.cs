using System.Text;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Services;
using GalmeRel.Data;
using GalmeRel.ViewModels;
using GalmeRel.ViewModels.Base;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GalmeRel.Tests.ViewModels.Faktury;

/// <summary>Navigation as the App's NavigationService does it, minus WPF; the test awaits InitializeAsync.</summary>
sealed class Navigace(IServiceProvider sp) : INavigationService
{
    public ViewModelBase? CurrentView { get; private set; }
    public bool CanGoBack => false;
    public event Action? CurrentViewChanged;
    public void NavigateTo<T>() where T : ViewModelBase => NavigateTo<T>(_ => { });
    public void NavigateTo<T>(Action<T> configure) where T : ViewModelBase
    {
        var vm = sp.GetRequiredService<T>();
        configure(vm);
        CurrentView = vm;
        CurrentViewChanged?.Invoke();
    }
    public void GoBack() { }
}

/// <summary>Licence-server stand-in: never a valid licence; counts the year as OnlineLicenseService does.</summary>
sealed class BezLicence(AppDbContext db) : IOnlineLicenseService
{
    public int FreeTierLimit => 25;
    public Task<bool> HasValidLicenseAsync() => Task.FromResult(false);
    public Task<int> GetIssuedInvoiceCountThisYearAsync()
    {
        var od = new DateTime(DateTime.Today.Year, 1, 1);
        return db.FakturyVydane.JenZdanitelnaPlneni().CountAsync(f => f.DatumVydani >= od);
    }
    public Task<OnlineActivationResult> ActivateOnlineAsync(string email, string machineId) =>
        Task.FromResult(new OnlineActivationResult { Error = "Aktivační server není dostupný." });
}

/// <summary>Keeps the text it was asked to encode and returns bytes of its own.</summary>
sealed class QrZaznam : IQrCodeService
{
    public string? Text;
    public byte[]? Png;
    public byte[] GenerateQrPng(string text, int pixelsPerModule = 10) => Png = Encoding.UTF8.GetBytes(Text = text);
}

sealed class Sifra : ISecretProtector
{
    public string Zasifrovat(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    public string? Desifrovat(string sifra) => Encoding.UTF8.GetString(Convert.FromBase64String(sifra));
}

static class Faktury
{
    public static TestApp Start(QrZaznam? qr = null) => new(s =>
    {
        s.AddSingleton<INavigationService>(sp => new Navigace(sp));
        s.AddTransient<IOnlineLicenseService, BezLicence>();
        s.AddSingleton<IQrCodeService>(qr ?? new QrZaznam());
        s.AddSingleton<ISecretProtector, Sifra>();
    });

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
        await ed.InitializeAsync();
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
