/*
 * Product category with a required name and an optional description.
 */
namespace GalmeRel.Core.Entities;

public class Kategorie
{
    public int Id { get; set; }
    public string Nazev { get; set; } = string.Empty;
    public string? Popis { get; set; }
}
