/*
 * Rate entry with an integer Sazba; new entries start active and not default.
 */
namespace GalmeRel.Core.Entities;

public class DphSazba
{
    public int Id { get; set; }
    public int Sazba { get; set; }
    public string? Popis { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsDefault { get; set; }
}
