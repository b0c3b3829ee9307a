namespace GalmeRel.Core.Enums;

/// <summary>
/// Members have no explicit values, so inserting a member in the middle shifts the number behind
/// every later one.
/// </summary>
public enum TimePeriod
{
    Den,
    Tyden,
    Mesic,
    Pololeti,
    Rok,
    Vlastni // Pro "Jiný časový rozsah"
}
