using GalmeRel.Core.Enums;

namespace GalmeRel.Data.Services;

public partial class EfEetService
{
    /// <summary>
    /// Pořadí od nejhoršího: odmítnuto, nedoručeno, čeká, jen ověřeno, zaevidováno.
    /// </summary>
    private static readonly EetStav[] PoradiOdNejhorsiho =
    {
        EetStav.Odmitnuto, EetStav.Nedoruceno, EetStav.Ceka, EetStav.Overeno, EetStav.Evidovano, EetStav.Zruseno
    };

    /// <summary>Nejhorší stav mezi záznamy jednoho dokladu (pro odznak v přehledu).</summary>
    public static EetStav NejhorsiStav(IEnumerable<EetStav> stavy) =>
        stavy.MinBy(s => Array.IndexOf(PoradiOdNejhorsiho, s));
}
