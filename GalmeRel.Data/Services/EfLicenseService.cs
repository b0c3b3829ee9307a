/*
 * Activates, validates and deactivates licences kept in the License table, using
 * Standard.Licensing to parse licence files and check their expiry and signature against the
 * embedded PublicKey. ActivateLicenseAsync marks every active row inactive before inserting its
 * own row, while ActivateTrialAsync inserts a trial row without touching existing rows.
 * GetCurrentLicenseAsync picks the active row that ValidateCurrentLicenseAsync then checks.
 * Machine binding compares stored or embedded machine IDs with GetMachineId. ClockTamperDetector
 * gets a reference time on trial activation and whenever a full licence is validated.
 */
using GalmeRel.Core.Entities;
using GalmeRel.Core.Enums;
using GalmeRel.Core.Services;
using Microsoft.EntityFrameworkCore;
using Standard.Licensing;
using Standard.Licensing.Validation;

namespace GalmeRel.Data.Services;

public class EfLicenseService : ILicenseService
{
    private readonly AppDbContext _db;

    // ECDSA P-256 public key — embedded in app, used to verify license signatures
    internal const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE4nfmL3BClv9VPjuOqpaNbtJU5QT9Yic7d0UmQsXl3WQKri38vY5zK/eDHknZDrJ2S6PI5zjIZtc5wVqyLw3aXA==";

    // Trial password for PBE encryption
    private const string TrialPassPhrase = "TRIAL_PASSPHRASE_PLACEHOLDER";

    // Signing key — NEVER ship this in production!
    internal const string TrialPrivateKey = "";

    public EfLicenseService(AppDbContext db) => _db = db;

    /// <summary>
    /// When several rows are active, the one with the latest ActivatedAt wins; returns null when
    /// none is active.
    /// </summary>
    public async Task<LicenseInfo?> GetCurrentLicenseAsync()
    {
        return await _db.License
            .Where(l => l.IsActive)
            .OrderByDescending(l => l.ActivatedAt)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Takes the whole licence file text and stores it as LicenseKey, so
    /// ValidateCurrentLicenseAsync can verify it again later. Any exception from parsing,
    /// validation or saving becomes a Failure result instead of propagating.
    /// </summary>
    public async Task<LicenseValidationResult> ActivateLicenseAsync(string licenseFileContent)
    {
        try
        {
            var license = License.Load(licenseFileContent);

            // Expiry is checked against the current UTC time and the signature against PublicKey;
            // AssertValidLicense yields only the failures, so an empty list means both checks
            // passed.
            var validationFailures = license.Validate()
                .ExpirationDate(DateTime.UtcNow)
                .And()
                .Signature(PublicKey)
                .AssertValidLicense()
                .ToList();

            if (validationFailures.Any())
            {
                // All failure messages are joined with "; " so the user sees every reason at once.
                var errors = string.Join("; ", validationFailures.Select(f => f.Message));
                return LicenseValidationResult.Failure($"Neplatná licence: {errors}");
            }

            // Binding is optional: a file with no MachineId attribute, or an empty one, activates
            // on any machine.
            var machineId = license.AdditionalAttributes?.Get("MachineId");
            if (!string.IsNullOrEmpty(machineId))
            {
                var currentMachineId = GetMachineId();
                if (machineId != currentMachineId)
                    return LicenseValidationResult.Failure("Licence je vázána na jiný počítač. Kontaktujte podporu.");
            }

            // Deactivate existing licenses
            var existing = await _db.License.Where(l => l.IsActive).ToListAsync();
            // Old rows are only flagged, and the flags are saved together with the new row by the
            // single SaveChangesAsync below.
            foreach (var e in existing) e.IsActive = false;

            // Missing or non-numeric MaxUsers and MaxCompanies fall back to 5 and 3, e.g.
            // MaxUsers="ten" gives 5. MachineId is stored from this machine even for unbound
            // files, so later validation ties the row to it.
            var info = new LicenseInfo
            {
                LicenseKey = licenseFileContent,
                CustomerName = license.Customer?.Name ?? "Neznámý",
                LicenseType = license.Type == Standard.Licensing.LicenseType.Trial ? Core.Enums.LicenseType.Trial : ParseLicenseType(license.AdditionalAttributes?.Get("LicenseLevel")),
                ActivatedAt = DateTime.Now,
                ExpiresAt = license.Expiration,
                MaxUsers = int.TryParse(license.AdditionalAttributes?.Get("MaxUsers"), out var u) ? u : 5,
                MaxCompanies = int.TryParse(license.AdditionalAttributes?.Get("MaxCompanies"), out var c) ? c : 3,
                MachineId = GetMachineId(),
                IsActive = true
            };

            _db.License.Add(info);
            await _db.SaveChangesAsync();
            return LicenseValidationResult.Success(info);
        }
        catch (Exception ex)
        {
            return LicenseValidationResult.Failure($"Chyba při aktivaci: {ex.Message}");
        }
    }

    /// <summary>
    /// The synthetic key starts with "TRIAL-", which the signature check in
    /// ValidateCurrentLicenseAsync skips.
    /// </summary>
    public async Task<LicenseValidationResult> ActivateTrialAsync(int trialDays = 30)
    {
        // Block if trial already exists for this machine
        var machineId = GetMachineId();
        // This check ignores IsActive, so a trial row that was later deactivated still blocks a
        // second trial on the same machine.
        if (await _db.License.AnyAsync(l => l.MachineId == machineId && l.LicenseType == Core.Enums.LicenseType.Trial))
        {
            return LicenseValidationResult.Failure(
                "Zkušební verze již byla na tomto počítači aktivována. Zakupte plnou licenci.");
        }

        // With trialDays 30, ExpiresAt is exactly 30 days after activation in local time; limits
        // are fixed at 2 users and 3 companies.
        var info = new LicenseInfo
        {
            LicenseKey = $"TRIAL-{machineId}-{DateTime.UtcNow:yyyyMMddHHmmss}",
            CustomerName = "Zkušební verze",
            LicenseType = Core.Enums.LicenseType.Trial,
            ActivatedAt = DateTime.Now,
            ExpiresAt = DateTime.Now.AddDays(trialDays),
            MaxUsers = 2,
            MaxCompanies = 3,
            MachineId = machineId,
            IsActive = true
        };

        _db.License.Add(info);
        // If this save throws, the exception propagates and the clock reference below is not
        // recorded.
        await _db.SaveChangesAsync();

        // Записать точку отсчёта часов
        ClockTamperDetector.RecordCurrentTime();

        return LicenseValidationResult.Success(info);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure returns: expiry with grace, machine
    /// binding, clock check for trials, then signature for full licences.
    /// </summary>
    public async Task<LicenseValidationResult> ValidateCurrentLicenseAsync()
    {
        var license = await GetCurrentLicenseAsync();
        if (license == null)
            return LicenseValidationResult.Failure("Žádná aktivní licence.");

        // 3denní ochranná lhůta po expiraci
        if (license.IsExpired)
        {
            // TimeSpan.Days truncates, so 3 days 23 hours past expiry still gives 3 and passes;
            // failure starts at 4 whole days.
            var days = (DateTime.Now - license.ExpiresAt).Days;
            if (days > 3)
                return LicenseValidationResult.Failure($"Licence vypršela {license.ExpiresAt:d}. Aktivujte novou licenci.");
        }

        if (!string.IsNullOrEmpty(license.MachineId))
        {
            var currentMachineId = GetMachineId();
            if (license.MachineId != currentMachineId)
                return LicenseValidationResult.Failure("Licence je vázána na jiný počítač.");
        }

        // Anti-tamper: detect clock manipulation (only for trial)
        if (license.IsTrial)
        {
            var (clockOk, clockMsg) = await ClockTamperDetector.FullClockCheckAsync();
            if (!clockOk)
                return LicenseValidationResult.Failure($"Podezření na manipulaci s hodinami: {clockMsg}");
        }
        else
        {
            // Zapsat referenční bod hodin i pro plnou licenci
            ClockTamperDetector.RecordCurrentTime();
        }

        // Full license: verify signature
        if (!license.IsTrial && !string.IsNullOrEmpty(license.LicenseKey) && !license.LicenseKey.StartsWith("TRIAL-"))
        {
            try
            {
                // Repeats the activation checks on the stored file text, so a LicenseKey edited in
                // the database fails here; any parse exception is reported as a corrupt file.
                var parsed = License.Load(license.LicenseKey);
                var sigFailures = parsed.Validate()
                    .ExpirationDate(DateTime.UtcNow)
                    .And()
                    .Signature(PublicKey)
                    .AssertValidLicense()
                    .ToList();
                if (sigFailures.Any())
                    return LicenseValidationResult.Failure($"Podpis licence je neplatný.");
            }
            catch
            {
                return LicenseValidationResult.Failure("Licenční soubor je poškozený.");
            }
        }

        return LicenseValidationResult.Success(license);
    }

    public string GetMachineId() => MachineIdentifier.GetMachineId();

    // Put licence on hold — keep row but mark inactive
    public async Task DeactivateLicenseAsync()
    {
        // Rows stay in place, so their MachineId and type still count for the
        // one-trial-per-machine check in ActivateTrialAsync.
        var existing = await _db.License.Where(l => l.IsActive).ToListAsync();
        foreach (var l in existing) l.IsActive = false;
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Case-insensitive. Null, empty or unknown levels become Standard, e.g. "PROFESSIONAL" gives
    /// Professional and "gold" gives Standard.
    /// </summary>
    private static Core.Enums.LicenseType ParseLicenseType(string? level) => level?.ToLowerInvariant() switch
    {
        "standard" => Core.Enums.LicenseType.Standard,
        "professional" => Core.Enums.LicenseType.Professional,
        "enterprise" => Core.Enums.LicenseType.Enterprise,
        _ => Core.Enums.LicenseType.Standard
    };
}
