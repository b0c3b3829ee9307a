/*
 * Carries the outcome of a licence check; Success and Failure set IsValid together with either the
 * licence or the error message.
 */
using GalmeRel.Core.Entities;

namespace GalmeRel.Core.Services;

public class LicenseValidationResult
{
    public bool IsValid { get; set; }
    public string? ErrorMessage { get; set; }
    public LicenseInfo? License { get; set; }
    /// <summary>
    /// True only for 1 to 7 days left; a null License makes both lifted comparisons false.
    /// </summary>
    public bool IsExpiringSoon => License?.DaysRemaining <= 7 && License?.DaysRemaining > 0;

    public static LicenseValidationResult Success(LicenseInfo license)
        => new() { IsValid = true, License = license };

    public static LicenseValidationResult Failure(string error)
        => new() { IsValid = false, ErrorMessage = error };
}
