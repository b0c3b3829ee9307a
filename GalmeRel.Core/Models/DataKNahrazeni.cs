namespace GalmeRel.Core.Models;

/// <summary>
/// Stav dat v cílové databázi, která by se obnovením ze zálohy nahradila:
/// počty vydaných a přijatých faktur a adres.
/// </summary>
public sealed record DataKNahrazeni(int FakturyVydane, int FakturyPrijate, int Adresy)
{
    /// <summary>
    /// Addresses are not counted as documents.
    /// </summary>
    public int Doklady => FakturyVydane + FakturyPrijate;

    /// <summary>
    /// Prázdná databáze — žádné doklady ani adresy.
    /// </summary>
    public bool JePrazdna => Doklady == 0 && Adresy == 0;
}
