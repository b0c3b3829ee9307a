/*
 * Result of an online license activation: a Success flag, optional Error text and license details.
 * The text and expiry fields may be null, while MaxUsers and MaxCompanies default to zero.
 */
namespace GalmeRel.Core.Services;

/// <summary>
/// Výsledek online aktivace licence.
/// </summary>
public class OnlineActivationResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? LicenseKey { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerEmail { get; set; }
    public string? LicenseType { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public int MaxUsers { get; set; }
    public int MaxCompanies { get; set; }
}
