/*
 * Application-wide defaults: 14 days to the due date, unit "ks", Dph1 of 21 and 50 records by
 * default.
 */
namespace GalmeRel.Core.Entities;

/// <summary>
/// Systémová nastavení aplikace.
/// </summary>
public class Nastaveni
{
    public int Id { get; set; }

    public int DnuSplatnosti { get; set; } = 14;
    public string MernaJednotka { get; set; } = "ks";
    public int Dph1 { get; set; } = 21;
    public int VychoziPocetZaznamu { get; set; } = 50;
}
