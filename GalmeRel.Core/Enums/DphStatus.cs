/*
 * Enumerates VAT registration statuses, each paired with a Czech Description label that reflection
 * can read.
 */
using System.ComponentModel;

namespace GalmeRel.Core.Enums;

public enum DphStatus
{
    [Description("Neplátce DPH")]
    NePlatceDph = 0,

    [Description("Plátce DPH")]
    PlatceDph = 1,

    [Description("Identifikovaná osoba")]
    IdentifikovanaOsoba = 2
}
