/*
 * Address-book entity with a required name and optional contact, tax and bank fields. It also has
 * a second name-and-address set and navigation collections to FakturaVydana and FakturaPrijata
 * records.
 */
using System.Collections.Generic;

namespace GalmeRel.Core.Entities;

public class Adresar
{
    public int Id { get; set; }
    public string Nazev { get; set; } = string.Empty;
    public string? Provozovna { get; set; }
    public string? Adresa { get; set; }
    public string? Mesto { get; set; }
    public string? Psc { get; set; }
    public string? Ico { get; set; }
    public string? Dic { get; set; }
    public string? Email { get; set; }
    public string? Telefon { get; set; }
    public string? Www { get; set; }
    public string? Banka { get; set; }
    public string? CisloUctu { get; set; }
    public string? KodBanky { get; set; }
    public string? Poznamka { get; set; }
    /// <summary>
    /// Nazev2 through Psc2 mirror Nazev, Adresa, Mesto and Psc as a second set in which every field
    /// is optional.
    /// </summary>
    public string? Nazev2 { get; set; }
    public string? Adresa2 { get; set; }
    public string? Mesto2 { get; set; }
    public string? Psc2 { get; set; }

    // Navigation
    public ICollection<FakturaVydana> FakturyVydane { get; set; } = new List<FakturaVydana>();
    /// <summary>
    /// Both collections start as empty lists, so a new instance never has them null.
    /// </summary>
    public ICollection<FakturaPrijata> FakturyPrijate { get; set; } = new List<FakturaPrijata>();
}
