namespace GalmeRel.Core.Enums;

/// <summary>
/// Stav zaevidovani trzby v EET (evidence trzeb).
/// </summary>
public enum EetStav
{
    /// <summary>Ulozeno lokalne, ceka na odeslani.</summary>
    Ceka = 0,
    /// <summary>Odeslani se nezdarilo.</summary>
    Nedoruceno = 1,
    /// <summary>Zaevidovano.</summary>
    Evidovano = 2,
    /// <summary>Odmitnuto.</summary>
    Odmitnuto = 3,
    /// <summary>Overeno.</summary>
    Overeno = 4,
    /// <summary>Zruseno.</summary>
    Zruseno = 5
}
