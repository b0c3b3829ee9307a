/*
 * Holds one sidebar promo banner: texts, image and target URLs, Priority and Weight numbers, and
 * an optional StartsAt/EndsAt window where either end may stay null.
 */
using System;

namespace GalmeRel.Core.Entities;

/// <summary>
/// Promo banner, ktery se zobrazi v postrannim panelu.
/// </summary>
public class AdBanner
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string ImageUrl { get; set; } = string.Empty;
    public string TargetUrl { get; set; } = string.Empty;
    public int Priority { get; set; }
    public int Weight { get; set; } = 100;
    public DateTime? StartsAt { get; set; }
    public DateTime? EndsAt { get; set; }
}
