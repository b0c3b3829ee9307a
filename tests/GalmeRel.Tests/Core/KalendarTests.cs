using GalmeRel.Core.Enums;
using GalmeRel.Core.Models;
using GalmeRel.Core.Services;

namespace GalmeRel.Tests.CoreTests;

/// <summary>Holidays and working days, VAT threshold, period filter, print pages, backup retention.</summary>
public class KalendarTests
{
    private static DateTime D(string s) => DateTime.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

    [Theory]
    [InlineData(2024, "2024-03-31")]
    public void Velikonocni_nedele(int rok, string den) => Assert.Equal(D(den), CeskeSvatky.VelikonocniNedele(rok));

    [Theory]
    [InlineData("2024-03-29 10:30", true, false)]  // Velký pátek
    [InlineData("2024-04-01", true, false)]        // Velikonoční pondělí
    [InlineData("2024-03-31", false, false)]       // Easter Sunday: weekend, no holiday of its own
    [InlineData("2024-07-05", true, false)]
    [InlineData("2024-07-08", false, true)]
    [InlineData("2024-07-13", false, false)]       // Saturday
    public void Svatky_a_pracovni_dny(string den, bool svatek, bool pracovni)
    {
        Assert.Equal(svatek, CeskeSvatky.JeSvatek(D(den)));
        Assert.Equal(pracovni, CeskeSvatky.JePracovniDen(D(den)));
    }

    [Theory]
    // From Friday 20 Dec 2024: 24–26 Dec and 1 Jan are holidays, weekends skipped.
    [InlineData("2024-12-20 16:00", 10, "2025-01-09")]
    [InlineData("2024-12-20 16:00", 0, "2024-12-20")]
    public void Pridani_pracovnich_dni(string od, int pocet, string vysledek) =>
        Assert.Equal(D(vysledek), VatMonitorResult.PridatPracovniDny(D(od), pocet));

    [Theory]
    [InlineData(1_599_999, null, null, false, false, false, null, null)]
    [InlineData(1_600_000, null, null, true, false, false, null, null)]
    [InlineData(2_000_000, null, null, true, true, false, null, null)]
    // Over the annual limit: payer from 1 Jan next year, application 10 working days after the date.
    [InlineData(2_000_001, "2025-12-20", null, true, true, true, "2026-01-01", "2026-01-08")]
    // Over the immediate limit: payer from the next day; its date wins for the deadline.
    [InlineData(2_536_501, "2025-06-02", "2025-07-03", true, true, true, "2025-07-04", "2025-07-17")]
    public void Hranice_registrace_k_dph(int obrat, string? rocni, string? okamzity, bool varovani80, bool varovani90,
        bool prekroceno, string? platcemOd, string? lhuta)
    {
        var r = new VatMonitorResult
        {
            Rok = 2025, Obrat = obrat,
            DatumPrekroceniRocniho = rocni is null ? null : D(rocni),
            DatumPrekroceniOkamziteho = okamzity is null ? null : D(okamzity),
        };
        Assert.Equal((varovani80, varovani90, prekroceno), (r.JeVarovani80, r.JeVarovani90, r.PrekrocenRocniLimit));
        Assert.Equal(platcemOd is null ? null : D(platcemOd), r.PlatcemOd);
        Assert.Equal(lhuta is null ? null : D(lhuta), r.LhutaPrihlasky);
        Assert.Equal(obrat > 2_536_500, r.PrekrocenOkamzityLimit);
    }

    [Theory]
    [InlineData(TimePeriod.Den, "2025-08-15 14:30", "2025-08-14")]
    [InlineData(TimePeriod.Tyden, "2025-08-15 14:30", "2025-08-08")]
    [InlineData(TimePeriod.Mesic, "2025-08-15 14:30", "2025-08-01")]
    [InlineData(TimePeriod.Pololeti, "2025-08-15 14:30", "2025-07-01")]
    [InlineData(TimePeriod.Pololeti, "2025-06-30", "2025-01-01")]
    [InlineData(TimePeriod.Rok, "2025-08-15 14:30", "2025-01-01")]
    [InlineData(TimePeriod.Vlastni, "2025-08-15 14:30", "2015-08-15")]
    public void Obdobi_filtru(TimePeriod obdobi, string dnes, string od)
    {
        var (dateFrom, dateTo) = new PeriodFilter().GetRange(obdobi, D(dnes));
        Assert.Equal((D(od), D(dnes).Date), (dateFrom, dateTo));
    }

    private static string Strany(IEnumerable<StranaDokladu> s) =>
        string.Join(" ", s.Select(x => FormattableString.Invariant($"{x.Od}-{x.Do}{(x.OpakovatZahlavi ? "z" : "")}")));

    [Theory]
    // Cut at the deepest safe point within the page; header (50–60) repeated on pages starting before the table end.
    [InlineData(500, new double[] { 100, 240, 255, 400, 499 }, 450, "0-255 255-400z 400-500z")]
    [InlineData(500, new double[] { 100, 240, 255, 400, 499 }, 300, "0-255 255-400z 400-500")]
    // No safe point within reach: cut at the page edge.
    [InlineData(600, new double[] { }, 0, "0-260 260-510 510-600")]
    // The last 0.5 mm fits on the page.
    [InlineData(260.4, new double[] { 100 }, 0, "0-260.4")]
    [InlineData(0, new double[] { }, 0, "0-0")]
    public void Strankovani_dokladu(double vyska, double[] mista, double tabulkaDo, string strany) =>
        Assert.Equal(strany, Strany(StrankovaniDokladu.Rozdel(vyska, 260, 250, mista, 50, 60, tabulkaDo)));

    [Fact]
    public void Strankovani_vysoke_zahlavi_a_neplatna_strana()
    {
        // The header repeats only on pages starting below it; taller than the page, it is ignored for the capacity.
        Assert.Equal("0-100 100-200 200-250z", Strany(StrankovaniDokladu.Rozdel(250, 100, 100, [], 0, 150, 1000)));
        Assert.Throws<ArgumentOutOfRangeException>(() => StrankovaniDokladu.Rozdel(100, 260, 0, []));
    }

    [Fact]
    public void Retence_zaloh()
    {
        var today = new DateTime(2025, 6, 15, 9, 0, 0);
        BackupInfo B(string kdy) => new() { FileName = kdy, CreatedAt = D(kdy) };
        var all = new[]
        {
            B("2025-06-15 08:00"), B("2025-06-15 20:00"),   // today: all
            B("2025-06-14 09:00"), B("2025-06-14 21:00"),   // daily: newest of the day
            B("2025-06-13 09:00"),
            B("2025-06-16 10:00"),                          // future: not today, not daily
            B("2025-06-10 10:00"), B("2025-06-09 10:00"),   // weekly −7: closest to 8 Jun
            B("2025-05-31 10:00"),                          // weekly −14: 1 Jun ±4
            B("2025-05-20 10:00"), B("2025-05-03 10:00"),   // weekly −30: 16 May ±6; May is month 1: no monthly
            B("2025-04-03 10:00"), B("2025-04-28 10:00"),   // month 2: newest
            B("2024-06-20 10:00"), B("2024-05-10 10:00"),   // month 12 kept, month 13 not
        };
        var keep = BackupRetentionPolicy.SelectKeep(all, today).Select(b => b.FileName).Order();
        Assert.Equal(new[]
        {
            "2024-06-20 10:00", "2025-04-28 10:00", "2025-05-20 10:00", "2025-05-31 10:00", "2025-06-09 10:00",
            "2025-06-13 09:00", "2025-06-14 21:00", "2025-06-15 08:00", "2025-06-15 20:00",
        }, keep);
        Assert.Empty(BackupRetentionPolicy.SelectKeep([], today));
    }
}
