/*
 * License tiers numbered 0 through 3 with Trial lowest, each carrying a Description text that
 * reflection can read.
 */
using System.ComponentModel;

namespace GalmeRel.Core.Enums;

/// <summary>
/// Typ licence.
/// </summary>
public enum LicenseType
{
    [Description("Trial (zkušební)")]
    Trial = 0,

    [Description("Standard")]
    Standard = 1,

    [Description("Professional")]
    Professional = 2,

    [Description("Enterprise")]
    Enterprise = 3
}
