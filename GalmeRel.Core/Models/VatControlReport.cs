/*
 * Model for a control statement: a period, per-document lines in A1, A4, B1 and B2, summary lines
 * A5 and B3, and warnings. The period record turns a month or quarter into its first and last
 * calendar days. The report class derives line counts, totals and the output-minus-input tax
 * difference from its lists on every read, so they follow the current contents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalmeRel.Core.Enums;

namespace GalmeRel.Core.Models;

/// <summary>
/// Obdobi hlaseni DPH / KH — mesicni nebo ctvrtletni.
/// </summary>
public sealed record VatControlPeriod(
    int Rok,
    int? Mesic = null,
    int? Ctvrtleti = null)
{
    public bool IsMesicni => Mesic.HasValue;
    public bool IsCtvrtletni => Ctvrtleti.HasValue;

    /// <summary>
    /// Quarter takes precedence when both are set; with neither set, Mesic!.Value throws
    /// InvalidOperationException. For example, Ctvrtleti 3 gives month (3-1)*3+1 = 7, so 1 July.
    /// </summary>
    public DateTime DatumOd => IsCtvrtletni
        ? new DateTime(Rok, (Ctvrtleti!.Value - 1) * 3 + 1, 1)
        : new DateTime(Rok, Mesic!.Value, 1);

    /// <summary>
    /// The period ends on the last day of its final month: Ctvrtleti 3 gives month 9 and 30
    /// September, and Mesic 2 in 2024 gives 29 February.
    /// </summary>
    public DateTime DatumDo => IsCtvrtletni
        ? new DateTime(Rok, Ctvrtleti!.Value * 3, DateTime.DaysInMonth(Rok, Ctvrtleti.Value * 3))
        : new DateTime(Rok, Mesic!.Value, DateTime.DaysInMonth(Rok, Mesic.Value));
}

/// <summary>
/// Jeden radek kontrolniho hlaseni — predstavuje jednu fakturu / doklad.
/// </summary>
public class VatControlLineItem
{
    public int CRadku { get; set; }
    public DateTime Dppd { get; set; }
    public string DicProtistrany { get; set; } = string.Empty;
    public string CEvidDd { get; set; } = string.Empty;

    /// <summary>
    /// There are three base and tax pairs, one per rate slot, and CelkemSDph adds them all
    /// together.
    /// </summary>
    public decimal ZakladDane1 { get; set; }
    public decimal Dan1 { get; set; }
    public decimal ZakladDane2 { get; set; }
    public decimal Dan2 { get; set; }
    public decimal ZakladDane3 { get; set; }
    public decimal Dan3 { get; set; }

    public string Zdph44 { get; set; } = "N";
    /// <summary>
    /// Nullable, but starts at 0 rather than null.
    /// </summary>
    public int? KodRezimuPl { get; set; } = 0;
    /// <summary>
    /// Has no initializer, so it is null on a new instance despite its non-nullable type.
    /// </summary>
    public string KodPredmetuPlneni { get; set; }
    public string CenaBezZalohy { get; set; } = "N";
    public string Pomer { get; set; } = "N";

    public decimal CelkemSDph => ZakladDane1 + Dan1 + ZakladDane2 + Dan2 + ZakladDane3 + Dan3;
}

/// <summary>
/// Souhrnny radek (A5 — dodane plneni, B3 — prijate plneni).
/// </summary>
public class VatControlSummaryLine
{
    public decimal ZakladDane1 { get; set; }
    public decimal Dan1 { get; set; }
    public decimal ZakladDane2 { get; set; }
    public decimal Dan2 { get; set; }
    public decimal ZakladDane3 { get; set; }
    public decimal Dan3 { get; set; }

    public decimal CelkemSDph => ZakladDane1 + Dan1 + ZakladDane2 + Dan2 + ZakladDane3 + Dan3;
    /// <summary>
    /// True only when all six amounts are zero; CelkemSDph alone can be zero when positive and
    /// negative amounts cancel.
    /// </summary>
    public bool IsEmpty => ZakladDane1 == 0 && ZakladDane2 == 0 && ZakladDane3 == 0
                            && Dan1 == 0 && Dan2 == 0 && Dan3 == 0;
}

/// <summary>
/// Varovani generovaneho hlaseni (kod, zprava a volitelny kontext).
/// </summary>
public record VatControlWarning(
    string Kod,
    string Zprava,
    string? Kontext = null);

/// <summary>
/// Vysledek generovani kontrolniho hlaseni plus diagnosticka metadata.
/// </summary>
public class VatControlStatementReport
{
    public int FirmaInfoId { get; set; }
    public string NazevFirmy { get; set; } = string.Empty;
    public string Dic { get; set; } = string.Empty;
    public string TypDs { get; set; } = "P";
    public int? KodFinancnihoUradu { get; set; }
    /// <summary>
    /// Defaults to the current month, read when the instance is created.
    /// </summary>
    public VatControlPeriod Obdobi { get; set; } = new(DateTime.Today.Year, DateTime.Today.Month);
    public DateTime DatumZpracovani { get; set; } = DateTime.Today;
    public VatControlFilingType TypPodani { get; set; }

    public List<VatControlLineItem> A1 { get; set; } = new();
    public List<VatControlLineItem> B1 { get; set; } = new();
    public List<VatControlLineItem> A4 { get; set; } = new();
    public VatControlSummaryLine A5 { get; set; } = new();
    public List<VatControlLineItem> B2 { get; set; } = new();
    public VatControlSummaryLine B3 { get; set; } = new();
    public List<VatControlWarning> Warnings { get; set; } = new();

    public int PocetRadkuA1 => A1.Count;
    public int PocetRadkuB1 => B1.Count;
    public int PocetRadkuA4 => A4.Count;
    public int PocetRadkuB2 => B2.Count;

    /// <summary>
    /// Sums only the first base slot, whereas ZakladB1 adds all three.
    /// </summary>
    public decimal ZakladA1 => A1.Sum(l => l.ZakladDane1);
    public decimal ZakladB1 => B1.Sum(l => l.ZakladDane1 + l.ZakladDane2 + l.ZakladDane3);
    public decimal CelkemA4 => A4.Sum(l => l.CelkemSDph);
    public decimal CelkemB2 => B2.Sum(l => l.CelkemSDph);
    public decimal CelkemA5 => A5.CelkemSDph;
    public decimal CelkemB3 => B3.CelkemSDph;

    /// <summary>
    /// Output tax counts A4 lines plus the A5 summary, and input tax counts B2 lines plus B3; A1
    /// and B1 are left out. For example, A4 taxes of 210 and A5 Dan1 of 21 give 231, and with input
    /// tax of 100, RozdilDane is 131.
    /// </summary>
    public decimal DanNaVystupu => A4.Sum(l => l.Dan1 + l.Dan2 + l.Dan3) + A5.Dan1 + A5.Dan2 + A5.Dan3;
    public decimal DanNaVstupu => B2.Sum(l => l.Dan1 + l.Dan2 + l.Dan3) + B3.Dan1 + B3.Dan2 + B3.Dan3;
    public decimal RozdilDane => DanNaVystupu - DanNaVstupu;
}
