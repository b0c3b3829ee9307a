using System.ComponentModel;

namespace GalmeRel.Core.Enums;

/// <summary>
/// Typ produktu - zda jde o zboží nebo službu.
/// </summary>
public enum ProduktTyp
{
    /// <summary>
    /// Splits catalogue items into goods and services.
    /// </summary>
    [Description("Zboží")]
    Zbozi = 0,

    [Description("Služba")]
    Sluzba = 1
}
