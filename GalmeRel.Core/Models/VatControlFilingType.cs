namespace GalmeRel.Core.Models;

/// <summary>
/// Typ podání kontrolního hlášení k DPH.
/// </summary>
public enum VatControlFilingType
{
    /// <summary>Řádné podání.</summary>
    Radne = 0,

    /// <summary>Opravné podání.</summary>
    Opravne = 1,

    /// <summary>Následné podání.</summary>
    Nasledne = 2
}
