/*
 * Legal forms of a business subject, numbered 0 to 10 without gaps, each carrying a Czech
 * Description label.
 */
using System.ComponentModel;

namespace GalmeRel.Core.Enums;

public enum SubjektTyp
{
    [Description("OSVČ (Živnostník)")]
    Osvc = 0,

    [Description("s.r.o.")]
    Sro = 1,

    [Description("a.s.")]
    As = 2,

    [Description("k.s.")]
    Ks = 3,

    [Description("v.o.s.")]
    Vos = 4,

    [Description("Spolek")]
    Spolek = 5,

    [Description("Družstvo")]
    Druzstvo = 6,

    [Description("Příspěvková organizace")]
    PrispevkovaOrganizace = 7,

    /// <summary>
    /// Obcan is the only value whose label marks a person without an IČO.
    /// </summary>
    [Description("Občan (fyzická osoba bez IČO)")]
    Obcan = 8,

    [Description("Nadace")]
    Nadace = 9,

    [Description("Nadační fond")]
    NadacniFond = 10
}
