using System;

namespace GalmeRel.Core.Entities;

/// <summary>
/// Logovací záznam akce uživatele (vytvoření, úprava, smazání dokladu nebo matriky).
/// </summary>
public class AuditLog
{
    public int Id { get; set; }
    /// <summary>
    /// Datum uses local time, unlike the UTC times in the EET records.
    /// </summary>
    public DateTime Datum { get; set; } = DateTime.Now;
    public string? Firma { get; set; }

    /// <summary>
    /// Druh akce, např. "Vytvoření", "Aktualizace", "Smazání".
    /// </summary>
    public string Akce { get; set; } = string.Empty;

    /// <summary>
    /// Oblast, ke které se akce vztahuje, např. "FakturaVydana", "FakturaPrijata", "Adresar".
    /// </summary>
    public string Oblast { get; set; } = string.Empty;

    /// <summary>
    /// Volitelně ID dotčeného záznamu.
    /// </summary>
    public int? RelatedId { get; set; }

    /// <summary>
    /// Krátký popis akce.
    /// </summary>
    public string Popis { get; set; } = string.Empty;
}
