using System.Collections.Generic;

namespace GalmeRel.Core.Entities;

/// <summary>
/// Seznam banneru pro postranni panel plus odkazy a nastaveni reklamni sekce.
/// </summary>
public class AdsPayload
{
    public string StripeCheckoutUrl { get; set; } = string.Empty;
    public string ProductPageUrl { get; set; } = string.Empty;
    public List<AdBanner> Ads { get; set; } = new();
    /// <summary>
    /// GlobalEnabled starts as true, so the ad section is on unless the payload turns it off.
    /// </summary>
    public bool GlobalEnabled { get; set; } = true;
}
