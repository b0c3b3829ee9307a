using System.Text;
using GalmeRel.Core.Eet;
using GalmeRel.Core.Entities;
using GalmeRel.Core.Services;
using GalmeRel.ViewModels;
using GalmeRel.ViewModels.Base;
using Microsoft.Extensions.DependencyInjection;

namespace GalmeRel.Tests.Data;

/// <summary>Reversible stand-in for the App's DPAPI protector; text it did not make gives null.</summary>
sealed class TestProtector : ISecretProtector
{
    public string Zasifrovat(string text) => "enc:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
    public string? Desifrovat(string sifra) =>
        sifra.StartsWith("enc:") ? Encoding.UTF8.GetString(Convert.FromBase64String(sifra[4..])) : null;
}

sealed class TestNavigation : INavigationService
{
    public ViewModelBase? CurrentView => null;
    public bool CanGoBack => false;
    public void NavigateTo<T>() where T : ViewModelBase { }
    public void NavigateTo<T>(Action<T> configure) where T : ViewModelBase { }
    public void GoBack() { }
    public event Action? CurrentViewChanged { add { } remove { } }
}

/// <summary>EET gateway stand-in: answers every message with the reply it is given and keeps what was sent.</summary>
sealed class TestEetTransport(string odpoved) : IEetTransport
{
    public List<string> Odeslane { get; } = new();
    public Task<EetHttpOdpoved> PoslatAsync(Uri url, string soapXml, CancellationToken ct)
    {
        Odeslane.Add(soapXml);
        return Task.FromResult(new EetHttpOdpoved(200, odpoved, "gtid-1"));
    }
}

static class Sestava
{
    /// <summary>The program's services plus the App-layer doubles the Data jobs need.</summary>
    public static TestApp App(Action<IServiceCollection>? dalsi = null) => new(s =>
    {
        s.AddSingleton<ISecretProtector, TestProtector>();
        s.AddSingleton<INavigationService, TestNavigation>();
        dalsi?.Invoke(s);
    });

    public static int Firma(TestApp app, string? ico = "12345678", string? pred = "FV", int cislo = 0)
    {
        using var db = app.NewDb();
        var f = new FirmaInfo
        {
            Nazev = "Firma " + ico, Ico = ico, Dic = "CZ" + ico, FakturaPred = pred, FakturaCislo = cislo,
            DphStatus = Core.Enums.DphStatus.PlatceDph, KodFinancnihoUradu = 451
        };
        db.FirmaInfo.Add(f);
        db.SaveChanges();
        return f.Id;
    }

    public static FakturaVydana Vydana(TestApp app, int firmaId, string cislo, decimal sDph,
        DateTime? datum = null, string stav = StavFaktury.Nezaplaceno, int? adresar = null,
        string? vs = null, string? platba = null, params SkladZbozi[] polozky)
    {
        using var db = app.NewDb();
        var f = new FakturaVydana
        {
            FirmaInfoId = firmaId, CisloFaktury = cislo, CenaCelSDph = sDph, Stav = stav,
            DatumVydani = datum ?? DateTime.Today, DatumUzdp = datum ?? DateTime.Today, KodAdresare = adresar,
            VariabilniSymbol = vs, Platba = platba, Polozky = polozky.ToList()
        };
        db.FakturyVydane.Add(f);
        db.SaveChanges();
        return f;
    }

    public static int Adresa(TestApp app, string nazev, string? dic = null)
    {
        using var db = app.NewDb();
        var a = new Adresar { Nazev = nazev, Dic = dic };
        db.Adresar.Add(a);
        db.SaveChanges();
        return a.Id;
    }

    /// <summary>An invoice line at one VAT rate: base and tax as the editor stores them.</summary>
    public static SkladZbozi Polozka(decimal bez, int sazba) => new()
    {
        NazevZbozi = "Zboží", MjMnozstvi = 1, MjCenaBez = bez, DphPr = sazba,
        CelkemBez = bez, CelkemDph = bez * sazba / 100m, CelkemS = bez + bez * sazba / 100m
    };
}
