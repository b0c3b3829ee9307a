/*
 * Holds the two EET gateway addresses and picks one of them for a given environment.
 */
namespace GalmeRel.Core.Eet;

/// <summary>
/// Adresy bran EET — produkční a playground.
/// </summary>
public static class EetEndpointy
{
    public const string Produkce = "https://trzbyeet.gov.cz/eet/services/EETServiceSOAP/v4";
    public const string Playground = "https://pg.trzbyeet.gov.cz/eet/services/EETServiceSOAP/v4";

    /// <summary>
    /// Any value other than Produkce selects Playground, and the chosen string passes through
    /// ServerUrl.Resolve before it becomes a Uri.
    /// </summary>
    public static Uri Url(EetProstredi prostredi) => new(Services.ServerUrl.Resolve(prostredi == EetProstredi.Produkce ? Produkce : Playground));
}
