/*
 * Payment methods with explicit values 0, 1 and 2.
 */
namespace GalmeRel.Core.Enums;

public enum PaymentMethod
{
    Prevodem = 0,
    Hotove = 1,
    Kartou = 2
}
