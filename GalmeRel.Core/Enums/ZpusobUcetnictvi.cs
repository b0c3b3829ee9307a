/*
 * Two accounting method choices, each with a Czech Description label.
 */
using System.ComponentModel;

namespace GalmeRel.Core.Enums;

public enum ZpusobUcetnictvi
{
    [Description("Daňová evidence")]
    DanovaEvidence = 0,

    [Description("Podvojné účetnictví")]
    PodvojneUcetnictvi = 1
}
