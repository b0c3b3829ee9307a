/*
 * User roles with Description labels; SuperAdmin is 99, outside the contiguous 0–2 range.
 */
using System.ComponentModel;

namespace GalmeRel.Core.Enums;

public enum UserRole
{
    [Description("Čtení")]
    Cteni = 0,

    [Description("Účetní")]
    Ucetni = 1,

    [Description("Administrátor")]
    Admin = 2,

    [Description("SuperAdmin")]
    SuperAdmin = 99
}
